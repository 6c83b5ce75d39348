using Postern.Core.Json;
using Postern.Core.Models;

namespace Postern.Core.State;

/// <summary>
/// The in-memory state the client mirrors: who you are, and the folders in each
/// mailbox, kept in step with the server's change log.
/// </summary>
public sealed class MailState
{
    private readonly Dictionary<string, Mailbox> _mailboxes = new();
    private readonly Dictionary<string, Folder> _folders = new();
    private readonly Dictionary<string, Space> _spaces = new();
    private readonly Dictionary<string, Tag> _tags = new();

    /// <summary>
    /// Only ever moves forward; see the check at the end of Apply.
    /// </summary>
    public long Cursor { get; private set; }
    public HubInfo? Hub { get; private set; }
    public User? User { get; private set; }
    public string? DeviceId { get; private set; }

    /// <summary>
    /// Each read builds a fresh sorted list, so callers can hold it while the dictionary changes.
    /// Mailboxes tied on SortOrder fall back to email, ignoring case.
    /// </summary>
    public IReadOnlyList<Mailbox> Mailboxes =>
        [.. _mailboxes.Values.OrderBy(m => m.SortOrder).ThenBy(m => m.Email, StringComparer.OrdinalIgnoreCase)];
    public IReadOnlyList<Space> Spaces =>
        [.. _spaces.Values.OrderBy(s => s.SortOrder).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)];
    public IReadOnlyList<Tag> Tags =>
        [.. _tags.Values.OrderBy(t => t.SortOrder).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)];

    public Mailbox? Mailbox(string id) => _mailboxes.GetValueOrDefault(id);
    public Folder? Folder(string id) => _folders.GetValueOrDefault(id);

    /// <summary>All folders, whichever mailbox owns them.</summary>
    public IEnumerable<Folder> AllFolders => _folders.Values;

    public Tag? Tag(string id) => _tags.GetValueOrDefault(id);
    public Space? Space(string id) => _spaces.GetValueOrDefault(id);

    public void SetUser(User user) => User = user;

    public void SetHub(HubInfo hub) => Hub = hub;

    /// <summary>
    /// A mailbox's folders in the order the sidebar shows them: the system folders
    /// in their usual order, then the rest by their position, then by name. Hidden
    /// ones are out of sight -- but still here, because the same change log carries
    /// the preference that hides them, and putting them back is only tapping again.
    /// </summary>
    public IReadOnlyList<Folder> FoldersOf(string mailboxId)
    {
        return [.. _folders.Values
            .Where(f => f.MailboxId == mailboxId && !f.Hidden)
            .OrderBy(f => RoleOrder(f.Role))
            .ThenBy(f => f.SortOrder)
            .ThenBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase)];
    }


    /// <summary>The first colour any of these mailboxes gives itself, if one does.</summary>
    public string? ColorFor(IReadOnlyList<string> mailboxIds) =>
        mailboxIds
            .Select(id => _mailboxes.GetValueOrDefault(id)?.Color)
            .FirstOrDefault(c => !string.IsNullOrEmpty(c));

    /// <summary>
    /// Null or unknown roles get 9, so user folders always follow every system folder and are then
    /// ordered by SortOrder and Path.
    /// </summary>
    public static int RoleOrder(string? role) => role switch
    {
        "inbox" => 0,
        "starred" => 1,
        "important" => 2,
        "drafts" => 3,
        "sent" => 4,
        "archive" => 5,
        "all" => 6,
        "spam" => 7,
        "trash" => 8,
        _ => 9,
    };

    /// <summary>Start from a bootstrap -- everything, and a cursor to stand on.</summary>
    public void ApplyBootstrap(Bootstrap b)
    {
        Cursor = b.Cursor;
        Hub = b.Hub;
        User = b.User;
        DeviceId = b.Device.Id;
        Replace(_mailboxes, b.Mailboxes, m => m.Id);
        Replace(_folders, b.Folders, f => f.Id);
        Replace(_spaces, b.Spaces, s => s.Id);
        Replace(_tags, b.Tags, t => t.Id);
    }

    private static void Replace<T>(Dictionary<string, T> into, IEnumerable<T> items, Func<T, string> id)
    {
        // A bootstrap is the whole truth: anything it leaves out is dropped. When ids repeat, the
        // last item wins.
        into.Clear();

        foreach (var item in items)
        {
            into[id(item)] = item;
        }
    }

    /// <summary>
    /// Apply a page of the change log. Returns what changed, in terms a client
    /// of this can act on, and advances the cursor even though most change rows
    /// don't carry an entity worth patching.
    /// </summary>
    public ChangeSummary Apply(ChangesPage page)
    {
        // Flags only ever turn on across the page, so one summary covers every change in it.
        var folders = false;
        var threads = false;
        var counts = false;
        var signedOut = false;
        var splits = false;
        var settings = false;
        var threadIds = new HashSet<string>();
        var ctx = PosternJsonContext.Default;

        foreach (var change in page.Changes)
        {
            // Any op other than "delete" is treated as an insert or update.
            var delete = change.Op == "delete";

            switch (change.Entity)
            {
                case "mailbox":
                    // Counts are flagged even when the payload can't be decoded and nothing is
                    // stored.
                    folders |= Upsert(_mailboxes, change, delete, ctx.Mailbox);
                    counts = true; break;

                case "folder":
                    folders |= Upsert(_folders, change, delete, ctx.Folder);
                    counts = true; break;

                // Spaces and tags change nothing but navigation, so unread counts are left alone.
                case "space":
                    folders |= Upsert(_spaces, change, delete, ctx.Space);
                    break;

                case "tag":
                    folders |= Upsert(_tags, change, delete, ctx.Tag);
                    break;

                case "thread":
                    threads = counts = true;
                    threadIds.Add(change.Id);
                    break;

                case "message":
                    // Messages move unread counts; threads on screen carry their own aggregates.
                    threads = counts = true;

                    // A deleted message carries no payload to read a thread id from, so only the
                    // general threads flag reports it.
                    if (!delete)
                    {
                        var m = Decode(change, ctx.Message);
                        if (m is not null)
                        {
                            threadIds.Add(m.ThreadId);
                        }
                    }

                    break;

                case "sender":
                case "mark":
                    threads = counts = true; break;
                // The preference itself isn't stored here; flagging navigation makes the sidebar
                // re-run FoldersOf.
                case "folderPref":
                    folders = true; break;
                case "split":
                    splits = counts = true; break;
                case "invalidate":
                    // The server has deleted threads -- say so, or they would stay on screen.
                    if (change.Id == "threads")
                    {
                        threads = true;
                    }
                    counts = true; break;

                case "device":
                    // Only removing this device signs out; removing any other device is ignored.
                    if (delete && change.Id == DeviceId)
                    {
                        signedOut = true;
                    }
                    break;

                case "settings":
                    settings = true; break;
            }
        }

        // A page older than the current cursor, such as a replayed one, never moves it back.
        // Unknown entities are skipped but still count towards the cursor.
        if (page.Cursor > Cursor)
        {
            Cursor = page.Cursor;
        }

        return new ChangeSummary
        {
            Navigation = folders,
            Threads = threads,
            Counts = counts,
            ThreadIds = threadIds,
            SignedOut = signedOut,
            Splits = splits,
            Settings = settings,
        };
    }


    /// <summary>
    /// Decodes a change's payload, or null when it carries none or can't be parsed:
    /// a payload too old to parse is a change this client is skipping.
    /// </summary>
    private static T? Decode<T>(Change c, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        // Null, arrays, scalars and a missing payload all count as no payload.
        if (c.Data is not { ValueKind: System.Text.Json.JsonValueKind.Object })
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize(c.Data.Value, type);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Upserts or removes; returns whether anything changed.</summary>
    private static bool Upsert<T>(
        Dictionary<string, T> into,
        Change c,
        bool delete,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        if (delete)
        {
            // Deleting an id that isn't held reports no change.
            return into.Remove(c.Id);
        }

        var value = Decode(c, type);

        // An unreadable payload keeps the old entry and reports no change.
        if (value is null)
        {
            return false;
        }

        into[c.Id] = value;
        // True even when the new value equals the old one.
        return true;
    }
}
