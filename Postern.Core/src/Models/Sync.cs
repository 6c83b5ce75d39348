using System.Text.Json;

namespace Postern.Core.Models;

/// <summary>
/// <c>GET /api/v1/sync/bootstrap</c>: everything the client mirrors, and the change-log cursor it
/// stands on.
/// </summary>
public sealed record Bootstrap
{
    public long Cursor { get; init; }
    public DateTimeOffset ServerTime { get; init; }
    public HubInfo Hub { get; init; } = new();
    public User User { get; init; } = new();
    public Device Device { get; init; } = new();
    public List<Mailbox> Mailboxes { get; init; } = [];
    public List<Folder> Folders { get; init; } = [];
    public List<Space> Spaces { get; init; } = [];
    public List<Tag> Tags { get; init; } = [];
}

/// <summary><c>GET /api/v1/sync/changes</c>: one page of the change log.</summary>
public sealed record ChangesPage
{
    public List<Change> Changes { get; init; } = [];
    public long Cursor { get; init; }
    public bool HasMore { get; init; }
}

/// <summary>
/// One change-log row. Op is "delete" or anything else for an upsert; Data carries the entity
/// when there is one to patch.
/// </summary>
public sealed record Change
{
    public string Entity { get; init; } = "";
    public string Op { get; init; } = "";
    public string Id { get; init; } = "";
    public JsonElement? Data { get; init; }
}

/// <summary><c>GET /api/v1/counts</c>: totals and unread counts, keyed by view, split, tag and mailbox.</summary>
public sealed record Counts
{
    public Dictionary<string, CountPair> Views { get; init; } = [];
    public Dictionary<string, CountPair> Splits { get; init; } = [];
    public Dictionary<string, MailboxCount> Mailboxes { get; init; } = [];
    public Dictionary<string, CountPair> Tags { get; init; } = [];
}

public sealed record CountPair
{
    public int Total { get; init; }
    public int Unread { get; init; }
}

public sealed record MailboxCount
{
    public int InboxUnread { get; init; }
}

/// <summary><c>POST /api/v1/mailboxes/check</c>: the check was queued.</summary>
public sealed record CheckMailResult
{
    public bool Ok { get; init; }
}
