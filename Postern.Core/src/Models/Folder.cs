namespace Postern.Core.Models;

/// <summary>
/// One folder of one mailbox (the local mirror of a JMAP Mailbox). Named "Folder" to avoid
/// clashing with the JMAP wire model Mailbox; the Id is the literal JMAP mailbox id, so it is a
/// valid folderId for Email/query and folder-scoped Mailbox/set.
/// </summary>
public sealed record Folder
{
    /// <summary>Literal JMAP mailbox id.</summary>
    public string Id { get; init; } = "";
    /// <summary>Owning mailbox (account id).</summary>
    public string MailboxId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Full path under the account root, e.g. "Work/Projects" ("/"-joined).</summary>
    public string Path { get; init; } = "";
    /// <summary>Parent folder Id, null when top-level.</summary>
    public string? ParentId { get; init; }
    /// <summary>JMAP role: inbox/archive/drafts/sent/trash/spam, or null.</summary>
    public string? Role { get; init; }
    /// <summary>False for pure grouping folders that cannot hold mail.</summary>
    public bool Selectable { get; init; } = true;
    public int UnreadCount { get; init; }
    /// <summary>
    /// Counts mirror the server's values and are not recomputed from local message rows, so a
    /// Selectable-false grouping folder normally carries zero.
    /// </summary>
    public int TotalCount { get; init; }
    /// <summary>
    /// Favorite, Hidden and SortOrder are local display preferences, kept apart from the
    /// server-side Role and Path.
    /// </summary>
    public bool Favorite { get; init; }
    public bool Hidden { get; init; }
    public int SortOrder { get; init; }
}
