/*
 * Immutable records for sign-in results, mailboxes and spaces, which callers build with object
 * initializers and copy with with-expressions because every property is init-only. Non-nullable
 * strings and nested records default to empty values, so an unset one reads as "" or a fresh
 * instance rather than null.
 */
namespace Postern.Core.Models;

public sealed record AuthResult
{
    public User User { get; init; } = new();
    public Device Device { get; init; } = new();
    public string? Token { get; init; }
    public Dictionary<string, string>? EdgeHeaders { get; init; }
}

public sealed record Mailbox
{
    public string Id { get; init; } = "";
    public string Email { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Provider { get; init; } = "";
    public string ProviderLabel { get; init; } = "";
    public string Color { get; init; } = "";
    public string Status { get; init; } = "";
    public string? StatusMessage { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    /// <summary>
    /// Defaults to a new BackfillState, so Done is false and Progress is 0 until a value is set.
    /// </summary>
    public BackfillState Backfill { get; init; } = new();
    public string Notify { get; init; } = "";
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public ServerConfig? Imap { get; init; }
    public ServerConfig? Smtp { get; init; }
    public string? Username { get; init; }
}

public sealed record ServerConfig
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Security { get; init; } = "";
    public bool? InsecureSkipVerify { get; init; }
}

public sealed record BackfillState
{
    public bool Done { get; init; }
    public double Progress { get; init; }
}

public sealed record Space
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "";
    public string? Icon { get; init; }
    /// <summary>
    /// Links to mailboxes only by their Id strings, and record equality compares this list by
    /// reference rather than by its contents.
    /// </summary>
    public List<string> MailboxIds { get; init; } = [];
    public int SortOrder { get; init; }
}
