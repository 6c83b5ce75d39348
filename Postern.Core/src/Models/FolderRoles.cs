/*
 * Folder role names as the plain lowercase strings compared against the role values in folder
 * data.
 */
namespace Postern.Core.Models;

/// <summary>
/// The documented folder roles (`GET /api/v1/folders`).
/// </summary>
public static class FolderRoles
{
    public const string Inbox = "inbox";

    public const string Sent = "sent";

    public const string Drafts = "drafts";

    public const string Archive = "archive";

    public const string Trash = "trash";

    public const string Spam = "spam";

    public const string All = "all";

    public const string Important = "important";

    public const string Starred = "starred";

    /// <summary>
    /// The role for folders that have none of the named roles above.
    /// </summary>
    public const string Custom = "custom";
}
