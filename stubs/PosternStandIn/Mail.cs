// Part of PosternStandIn (see Program.cs): the engine's mail, in memory.
using MailAddress = System.Net.Mail.MailAddress;
using System.Text.Json;
using System.Text.RegularExpressions;
using Postern.Core.Api;
using Postern.Core.Commands;
using Postern.Core.Json;
using Postern.Core.Models;

namespace Postern.StandIn;

/// <summary>The message file, DATA-DIR/messages.json (README.md, "Message file").</summary>
public sealed record MessageFile
{
    public List<FileMessage> Messages { get; init; } = [];
    public List<FileSpace> Spaces { get; init; } = [];
}

public sealed record FileMessage
{
    public string? Id { get; init; }
    public string Mailbox { get; init; } = "";
    public string Folder { get; init; } = "inbox";
    public string From { get; init; } = "";
    public List<string> To { get; init; } = [];
    public List<string> Cc { get; init; } = [];
    public string Subject { get; init; } = "";
    public DateTimeOffset Date { get; init; }
    public string Text { get; init; } = "";
    public string Html { get; init; } = "";
    public bool Seen { get; init; }
    public bool Flagged { get; init; }
    public List<string> Tags { get; init; } = [];
    public string? MessageId { get; init; }
    public string? InReplyTo { get; init; }
    public List<FileAttachment> Attachments { get; init; } = [];
}

public sealed record FileAttachment(string Filename, string? ContentType, string? Content);

public sealed record FileSpace(string Name, List<string> Mailboxes);

/// <summary>
/// Mailboxes, folders, tags, spaces and messages, with messages grouped into threads by their
/// In-Reply-To chain, counted, changed by the commands, and every change written to a change log
/// whose position is the sync cursor.
/// </summary>
public sealed partial class MailStore : ICommandContext
{
    public static readonly string[] Views = ["inbox", "starred", "snoozed", "followups", "drafts", "sent", "archive", "spam", "trash", "all"];
    private static readonly string[] Roles = ["inbox", "archive", "sent", "drafts", "trash", "spam"];

    private readonly object _gate = new();
    private readonly List<Mailbox> _mailboxes = [];
    private readonly List<Folder> _folders = [];
    private readonly List<Space> _spaces = [];
    private readonly List<Tag> _tags = [];
    private readonly Dictionary<string, Message> _messages = [];
    private readonly Dictionary<string, MessageBody> _bodies = [];
    private readonly Dictionary<string, (Attachment Meta, byte[] Bytes)> _files = [];
    private readonly Dictionary<string, ThreadState> _state = [];
    private readonly List<Change> _log = [];
    private Dictionary<string, Folder> _folderCounts = [];

    private sealed record ThreadState(bool Pinned = false, bool Muted = false,
        DateTimeOffset? SnoozedUntil = null, DateTimeOffset? FollowUpAt = null);

    /// <summary>Raised with the new cursor after changes were logged.</summary>
    public event Action<long>? Changed;

    public long Cursor { get { lock (_gate) return _log.Count; } }

    public static MailStore Load(string path)
    {
        var store = new MailStore();
        var file = System.IO.File.Exists(path)
            ? JsonSerializer.Deserialize<MessageFile>(System.IO.File.ReadAllText(path), JsonSerializerOptions.Web) ?? new()
            : new MessageFile();
        store.Add(file);
        return store;
    }

    private void Add(MessageFile file)
    {
        var now = DateTimeOffset.UtcNow;
        var loaded = new List<(Message Message, string? Parent)>();
        var byHeader = new Dictionary<string, string>();
        foreach (var (f, n) in file.Messages.Select((f, n) => (f, n + 1)))
        {
            var id = f.Id ?? "m" + n;
            var mailbox = _mailboxes.FirstOrDefault(m => m.Email.Equals(f.Mailbox, StringComparison.OrdinalIgnoreCase))
                          ?? AddMailbox(f.Mailbox, now);
            var folder = _folders.FirstOrDefault(x => x.MailboxId == mailbox.Id &&
                             (x.Role ?? x.Path).Equals(f.Folder, StringComparison.OrdinalIgnoreCase))
                         ?? AddFolder(mailbox.Id, f.Folder, null);
            var attachments = f.Attachments.Select((a, i) => new Attachment
            {
                Id = $"{id}.{i + 1}",
                Filename = a.Filename,
                ContentType = a.ContentType ?? "application/octet-stream",
                Size = System.Text.Encoding.UTF8.GetByteCount(a.Content ?? ""),
            }).ToList();
            var text = f.Text.Length > 0 ? f.Text : Tags().Replace(f.Html, " ");
            var header = f.MessageId ?? $"<{id}@standin.invalid>";
            byHeader[Norm(header)] = id;
            loaded.Add((new Message
            {
                Id = id,
                MailboxId = mailbox.Id,
                FolderIds = [folder.Id],
                From = Addr(f.From),
                To = [.. f.To.Select(Addr)],
                Cc = [.. f.Cc.Select(Addr)],
                Subject = f.Subject,
                Date = f.Date,
                Snippet = Snip(text),
                Seen = f.Seen,
                Flagged = f.Flagged,
                IsDraft = folder.Role == "drafts",
                TagIds = [.. f.Tags.Select(t => (_tags.FirstOrDefault(x => x.Name.Equals(t, StringComparison.OrdinalIgnoreCase)) ?? AddTag(t)).Id)],
                Attachments = attachments,
                Size = f.Text.Length + f.Html.Length + attachments.Sum(a => a.Size),
                MessageIdHeader = header,
                InReplyTo = f.InReplyTo ?? "",
            }, f.InReplyTo));
            _bodies[id] = new MessageBody { MessageId = id, Html = f.Html, Text = f.Text };
            foreach (var (a, i) in f.Attachments.Select((a, i) => (a, i)))
            {
                _files[attachments[i].Id] = (attachments[i], System.Text.Encoding.UTF8.GetBytes(a.Content ?? ""));
            }
        }

        // A thread is a root message and every message that replies to it, directly or not.
        var parent = loaded.ToDictionary(l => l.Message.Id,
            l => l.Parent is { } p && byHeader.TryGetValue(Norm(p), out var pid) && pid != l.Message.Id ? pid : null);
        foreach (var (m, _) in loaded)
        {
            var root = m.Id;
            var seen = new HashSet<string>();
            while (parent[root] is { } up && seen.Add(root))
            {
                root = up;
            }
            _messages[m.Id] = m with { ThreadId = "t_" + root };
        }

        foreach (var (s, n) in file.Spaces.Select((s, n) => (s, n)))
        {
            _spaces.Add(new Space
            {
                Id = "sp" + (n + 1),
                Name = s.Name,
                MailboxIds = [.. _mailboxes.Where(m => s.Mailboxes.Contains(m.Email, StringComparer.OrdinalIgnoreCase)).Select(m => m.Id)],
                SortOrder = n,
            });
        }
        _folderCounts = Counted().ToDictionary(f => f.Id);
    }

    private Mailbox AddMailbox(string email, DateTimeOffset now)
    {
        var mailbox = new Mailbox
        {
            Id = "mb" + (_mailboxes.Count + 1),
            Email = email,
            DisplayName = email,
            Status = "ok",
            LastSyncAt = now,
            Backfill = new BackfillState { Done = true, Progress = 1 },
            SortOrder = _mailboxes.Count,
            CreatedAt = now,
        };
        _mailboxes.Add(mailbox);
        foreach (var role in Roles)
        {
            AddFolder(mailbox.Id, char.ToUpperInvariant(role[0]) + role[1..], role);
        }
        return mailbox;
    }

    private Folder AddFolder(string mailboxId, string path, string? role)
    {
        var folder = new Folder
        {
            Id = mailboxId + ":" + path,
            MailboxId = mailboxId,
            Name = path.Split('/')[^1],
            Path = path,
            Role = role,
            SortOrder = _folders.Count,
        };
        _folders.Add(folder);
        return folder;
    }

    private Tag AddTag(string name)
    {
        var tag = new Tag { Id = "tag:" + name, Name = name, SortOrder = _tags.Count };
        _tags.Add(tag);
        return tag;
    }

    // ---- Reads ----

    public (List<Mailbox> Mailboxes, List<Folder> Folders, List<Space> Spaces, List<Tag> Tags) Navigation()
    {
        lock (_gate) return ([.. _mailboxes], Counted(), [.. _spaces], [.. _tags]);
    }

    public ThreadPage List(ThreadListQuery q)
    {
        lock (_gate)
        {
            // ViewMembership decides the views; the search words and operators are matched here.
            var rows = Scoped(q.Space, q.Mailbox, q.View)
                .Where(t => Search(q.Q, t.Summary, t.Messages))
                .Select(t => t.Summary)
                .OrderByDescending(t => t.Pinned).ThenByDescending(t => t.SortKey).ThenBy(t => t.Id)
                .ToList();
            var start = int.TryParse(q.Cursor, out var c) ? Math.Max(0, c) : 0;
            var limit = Math.Clamp(q.Limit ?? 50, 1, 200);
            return new ThreadPage
            {
                Threads = [.. rows.Skip(start).Take(limit)],
                NextCursor = start + limit < rows.Count ? (start + limit).ToString() : "",
            };
        }
    }

    public Counts Count(string? space, string? mailbox)
    {
        lock (_gate)
        {
            CountPair Pair(IEnumerable<ThreadSummary> ts) =>
                new() { Total = ts.Count(), Unread = ts.Count(t => t.UnreadCount > 0) };
            return new Counts
            {
                Views = Views.ToDictionary(v => v, v => Pair(Scoped(space, mailbox, v).Select(t => t.Summary))),
                Splits = [],
                Tags = _tags.ToDictionary(tag => tag.Id, tag => Pair(Scoped(space, mailbox, "tag:" + tag.Id).Select(t => t.Summary))),
                Mailboxes = _mailboxes.ToDictionary(m => m.Id, m => new MailboxCount
                {
                    InboxUnread = Scoped(space, m.Id, "inbox").Count(t => t.Summary.UnreadCount > 0),
                }),
            };
        }
    }

    public ThreadDetail? Detail(string threadId)
    {
        lock (_gate)
        {
            var ms = MessagesOf(threadId);
            return ms.Count == 0 ? null : new ThreadDetail
            {
                Thread = Summary(threadId, ms),
                Messages = ms,
                NewestBody = _bodies[ms[^1].Id],
            };
        }
    }

    public MessageBody? Body(string messageId)
    {
        lock (_gate) return _bodies.GetValueOrDefault(messageId);
    }

    public (Attachment Meta, byte[] Bytes)? File(string attachmentId)
    {
        lock (_gate) return _files.TryGetValue(attachmentId, out var f) ? f : null;
    }

    public ThreadLookup? Lookup(string messageIdHeader)
    {
        lock (_gate)
        {
            var m = _messages.Values.FirstOrDefault(x => Norm(x.MessageIdHeader) == Norm(messageIdHeader));
            return m is null ? null : new ThreadLookup { ThreadId = m.ThreadId, MessageId = m.Id };
        }
    }

    /// <summary>People and tags whose name or address holds the typed text.</summary>
    public List<(string Kind, string Label, string Insert)> Suggest(string q)
    {
        var text = q.Trim();
        if (text.Length == 0)
        {
            return [];
        }
        lock (_gate)
        {
            var people = _messages.Values.SelectMany(m => m.To.Concat(m.Cc).Prepend(m.From))
                .DistinctBy(a => a.Email.ToLowerInvariant())
                .Where(a => Has(a.Email, text) || Has(a.Name, text))
                .Take(5)
                .Select(a => ("contact", a.Name.Length > 0 ? $"{a.Name} <{a.Email}>" : a.Email, "from:" + a.Email));
            var tags = _tags.Where(t => Has(t.Name, text)).Select(t => ("tag", t.Name, "tag:" + t.Name));
            return [.. people.Concat(tags)];
        }
    }

    // ---- ICommandContext, for ViewMembership ----

    public ThreadSummary? Thread(string id)
    {
        var ms = MessagesOf(id);
        return ms.Count == 0 ? null : Summary(id, ms);
    }

    public Message? Message(string id) => _messages.GetValueOrDefault(id);

    public Folder? Folder(string id) => _folders.FirstOrDefault(f => f.Id == id);

    public IEnumerable<Folder> Folders => _folders;

    // ---- Writes ----

    /// <summary>
    /// Applies each command to the mail, logs what it changed, and answers per command; a command
    /// of a type this engine doesn't run, or naming nothing it holds, is refused alone.
    /// </summary>
    public CommandBatchResult Run(IEnumerable<MailCommand> commands)
    {
        long? cursor = null;
        var results = new List<CommandResult>();
        var logged = false;
        lock (_gate)
        {
            var before = _log.Count;
            foreach (var c in commands)
            {
                var messages = new HashSet<string>();
                var threads = new HashSet<string>();
                var error = Apply(c, messages, threads);
                results.Add(new CommandResult { Id = c.Id, Ok = error is null, Error = error });
                if (error is null)
                {
                    Log(messages, threads);
                    cursor = _log.Count;
                }
            }
            logged = _log.Count > before;
        }
        if (logged)
        {
            Changed?.Invoke(cursor!.Value);
        }
        return new CommandBatchResult { Results = results, Cursor = cursor };
    }

    /// <summary>A mail check: the mailbox (or every one) is synced now, which the log records.</summary>
    public bool Check(string? mailboxId)
    {
        long cursor;
        lock (_gate)
        {
            // A check here fetches no new mail. It only stamps each target mailbox's LastSyncAt
            // with the current time and logs it as a mailbox upsert, whereas a real mail check
            // would ask the server for new messages.
            var targets = _mailboxes.Where(m => mailboxId is null || m.Id == mailboxId).ToList();
            if (targets.Count == 0)
            {
                return false;
            }
            foreach (var m in targets)
            {
                var synced = m with { LastSyncAt = DateTimeOffset.UtcNow };
                _mailboxes[_mailboxes.IndexOf(m)] = synced;
                _log.Add(Row("mailbox", "upsert", m.Id, JsonSerializer.SerializeToElement(synced, PosternJsonContext.Default.Mailbox)));
            }
            cursor = _log.Count;
        }
        Changed?.Invoke(cursor);
        return true;
    }

    /// <summary>One page of the log after the cursor; null when the cursor is past its end.</summary>
    public ChangesPage? Changes(long cursor, int limit)
    {
        lock (_gate)
        {
            if (cursor < 0 || cursor > _log.Count)
            {
                return null;
            }
            var page = _log.Skip((int)cursor).Take(Math.Clamp(limit, 1, 1000)).ToList();
            var end = cursor + page.Count;
            return new ChangesPage { Changes = page, Cursor = end, HasMore = end < _log.Count };
        }
    }

    private ApiError? Apply(MailCommand c, HashSet<string> messages, HashSet<string> threads)
    {
        if (c.Type is "message.markRead" or "message.flag")
        {
            var found = c.MessageIds.Where(_messages.ContainsKey).ToList();
            if (found.Count == 0)
            {
                return Refuse("not_found", "No such message.");
            }
            foreach (var m in found.Select(id => _messages[id]))
            {
                Put(m, c.Type == "message.flag" ? m with { Flagged = c.Value == true } : m with { Seen = c.Value == true }, messages);
            }
            return null;
        }
        if (c.Type == "thread.move" && Folder(c.FolderId ?? "") is null)
        {
            return Refuse("not_found", "No such folder.");
        }
        if (c.Type == "thread.tag" && _tags.All(t => t.Id != c.TagId))
        {
            return Refuse("not_found", "No such tag.");
        }
        var ids = c.ThreadIds.Distinct().Where(id => MessagesOf(id).Count > 0).ToList();
        if (ids.Count == 0 && c.Type.StartsWith("thread.", StringComparison.Ordinal))
        {
            return Refuse("not_found", "No such conversation.");
        }

        foreach (var id in ids)
        {
            var st = _state.GetValueOrDefault(id) ?? new ThreadState();
            foreach (var m in MessagesOf(id))
            {
                var role = Folder(m.FolderIds[0])?.Role;
                Message? next = c.Type switch
                {
                    "thread.markRead" => m with { Seen = c.Value == true },
                    "thread.flag" => m with { Flagged = c.Value == true },
                    "thread.archive" when role == "inbox" => MoveTo(m, "archive"),
                    "thread.moveToInbox" when role is "archive" or "trash" or "spam" => MoveTo(m, "inbox"),
                    "thread.trash" => MoveTo(m, "trash"),
                    "thread.spam" when c.Value == true => MoveTo(m, "spam"),
                    "thread.spam" when role == "spam" => MoveTo(m, "inbox"),
                    "thread.move" when Folder(c.FolderId!)!.MailboxId == m.MailboxId => m with { FolderIds = [c.FolderId!] },
                    "thread.tag" => m with { TagIds = c.Value == true ? [.. m.TagIds.Append(c.TagId!).Distinct()] : [.. m.TagIds.Where(t => t != c.TagId)] },
                    "thread.delete" => null,
                    _ => m,
                };
                if (next is null)
                {
                    _messages.Remove(m.Id);
                    messages.Add(m.Id);
                    threads.Add(id);
                }
                else
                {
                    Put(m, next, messages);
                }
            }
            var state = c.Type switch
            {
                "thread.pin" => st with { Pinned = c.Value == true },
                "thread.mute" => st with { Muted = c.Value == true },
                "thread.snooze" => st with { SnoozedUntil = c.When },
                "thread.followUp" => st with { FollowUpAt = c.When },
                "thread.trash" or "thread.spam" when c.Value != false => st with { Pinned = false },
                "thread.markRead" or "thread.flag" or "thread.archive" or "thread.moveToInbox" or "thread.move"
                    or "thread.tag" or "thread.delete" or "thread.spam" => st,
                _ => null,
            };
            if (state is null)
            {
                return Refuse("unknown_command", $"This engine doesn't run \"{c.Type}\".");
            }
            if (state != st)
            {
                _state[id] = state;
                threads.Add(id);
            }
        }
        return ids.Count > 0 ? null : Refuse("unknown_command", $"This engine doesn't run \"{c.Type}\".");
    }

    private Message MoveTo(Message m, string role) =>
        m with { FolderIds = [_folders.First(f => f.MailboxId == m.MailboxId && f.Role == role).Id] };

    private void Put(Message before, Message after, HashSet<string> changed)
    {
        if (before.Seen != after.Seen || before.Flagged != after.Flagged ||
            !before.FolderIds.SequenceEqual(after.FolderIds) || !before.TagIds.SequenceEqual(after.TagIds))
        {
            _messages[after.Id] = after;
            changed.Add(after.Id);
        }
    }

    /// <summary>Logs the messages and threads a command changed, and the folders whose counts moved.</summary>
    private void Log(HashSet<string> messages, HashSet<string> threads)
    {
        var ctx = PosternJsonContext.Default;
        foreach (var id in messages)
        {
            _log.Add(_messages.TryGetValue(id, out var m)
                ? Row("message", "upsert", id, JsonSerializer.SerializeToElement(m, ctx.Message))
                : Row("message", "delete", id, null));
        }
        foreach (var id in threads.Union(messages.Select(id => _messages.GetValueOrDefault(id)?.ThreadId ?? "")).Where(t => t.Length > 0))
        {
            _log.Add(Thread(id) is { } t
                ? Row("thread", "upsert", id, JsonSerializer.SerializeToElement(t, ctx.ThreadSummary))
                : Row("thread", "delete", id, null));
        }
        foreach (var f in Counted().Where(f => _folderCounts.GetValueOrDefault(f.Id) != f))
        {
            _log.Add(Row("folder", "upsert", f.Id, JsonSerializer.SerializeToElement(f, ctx.Folder)));
            _folderCounts[f.Id] = f;
        }
    }

    private static Change Row(string entity, string op, string id, JsonElement? data) =>
        new() { Entity = entity, Op = op, Id = id, Data = data };

    private static ApiError Refuse(string code, string message) => new() { Code = code, Message = message };

    // ---- Threads ----

    private List<Message> MessagesOf(string threadId) =>
        [.. _messages.Values.Where(m => m.ThreadId == threadId).OrderBy(m => m.Date)];

    private IEnumerable<(ThreadSummary Summary, List<Message> Messages)> Scoped(string? space, string? mailbox, string view)
    {
        var now = DateTimeOffset.UtcNow;
        var spaceMailboxes = string.IsNullOrEmpty(space) ? null : _spaces.FirstOrDefault(s => s.Id == space)?.MailboxIds ?? [];
        var query = new ThreadListQuery { View = view, Mailbox = mailbox };
        // A search runs over every view; a split is a rule this engine has none of.
        return _messages.Values.GroupBy(m => m.ThreadId)
            .Select(g => g.OrderBy(m => m.Date).ToList())
            .Select(ms => (Summary: Summary(ms[0].ThreadId, ms), Messages: ms))
            .Where(t => ViewMembership.Matches(t.Summary, query, this, spaceMailboxes, now) ?? view == "search")
            .ToList();
    }

    private ThreadSummary Summary(string id, List<Message> ms)
    {
        var st = _state.GetValueOrDefault(id) ?? new ThreadState();
        var last = ms[^1];
        return new ThreadSummary
        {
            Id = id,
            Subject = ms[0].Subject,
            Snippet = last.Snippet,
            Participants = [.. ms.AsEnumerable().Reverse().Select(m => m.From).DistinctBy(a => a.Email.ToLowerInvariant())],
            LastFrom = last.From,
            MessageCount = ms.Count,
            UnreadCount = ms.Count(m => !m.Seen),
            LastMessageAt = last.Date,
            MailboxIds = [.. ms.Select(m => m.MailboxId).Distinct()],
            FolderIds = [.. ms.Where(m => !m.IsDraft).SelectMany(m => m.FolderIds).Distinct()],
            TagIds = [.. ms.SelectMany(m => m.TagIds).Distinct()],
            Flagged = ms.Any(m => m.Flagged),
            HasAttachments = ms.Any(m => m.Attachments.Count > 0),
            DraftCount = ms.Count(m => m.IsDraft),
            InInbox = ms.Any(m => !m.IsDraft && m.FolderIds.Any(f => Folder(f)?.Role == "inbox")),
            Pinned = st.Pinned,
            Muted = st.Muted,
            SnoozedUntil = st.SnoozedUntil,
            FollowUpAt = st.FollowUpAt,
            SortKey = st.SnoozedUntil > DateTimeOffset.UtcNow ? st.SnoozedUntil : last.Date,
        };
    }

    private List<Folder> Counted() =>
        [.. _folders.Select(f => f with
        {
            TotalCount = _messages.Values.Count(m => m.FolderIds.Contains(f.Id)),
            UnreadCount = _messages.Values.Count(m => m.FolderIds.Contains(f.Id) && !m.Seen),
        })];

    /// <summary>
    /// Words must all appear in a message (subject, addresses, text); from:, to:, cc:, subject:,
    /// is:unread|starred|pinned|snoozed, has:attachment, in:VIEW-or-folder, tag: and mailbox: narrow;
    /// a leading '-' negates; any other operator matches nothing.
    /// </summary>
    private bool Search(string? q, ThreadSummary t, List<Message> ms)
    {
        foreach (Match token in Token().Matches(q ?? ""))
        {
            var key = token.Groups[2].Value.ToLowerInvariant();
            var v = token.Groups[3].Success ? token.Groups[3].Value : token.Groups[4].Value;
            var hit = key switch
            {
                "" => ms.Any(m => Has(m.Subject, v) || Has(_bodies[m.Id].Text, v) || Has(m.Snippet, v) ||
                                  m.To.Concat(m.Cc).Append(m.From).Any(a => Has(a.Email, v) || Has(a.Name, v))),
                "from" => ms.Any(m => Has(m.From.Email, v) || Has(m.From.Name, v)),
                "to" => ms.Any(m => m.To.Any(a => Has(a.Email, v) || Has(a.Name, v))),
                "cc" => ms.Any(m => m.Cc.Any(a => Has(a.Email, v) || Has(a.Name, v))),
                "subject" => Has(t.Subject, v),
                "is" => v.ToLowerInvariant() switch
                {
                    "unread" => t.UnreadCount > 0,
                    "starred" => t.Flagged,
                    "pinned" => t.Pinned,
                    "snoozed" => t.SnoozedUntil > DateTimeOffset.UtcNow,
                    _ => false,
                },
                "has" => v.Equals("attachment", StringComparison.OrdinalIgnoreCase) && t.HasAttachments,
                "in" => ViewMembership.Matches(t, new ThreadListQuery { View = Views.Contains(v) ? v : "folder:" + v },
                            this, null, DateTimeOffset.UtcNow) == true,
                "tag" => _tags.Any(x => (x.Id == v || x.Name.Equals(v, StringComparison.OrdinalIgnoreCase)) && t.TagIds.Contains(x.Id)),
                "mailbox" => _mailboxes.Any(x => (x.Id == v || x.Email.Equals(v, StringComparison.OrdinalIgnoreCase)) && t.MailboxIds.Contains(x.Id)),
                _ => false,
            };
            if (hit == (token.Groups[1].Value == "-"))
            {
                return false;
            }
        }
        return true;
    }

    private static string Snip(string text)
    {
        var plain = Spaces().Replace(text, " ").Trim();
        return plain.Length > 120 ? plain[..120] : plain;
    }

    private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);

    private static string Norm(string header) => header.Trim().TrimStart('<').TrimEnd('>').Trim().ToLowerInvariant();

    private static Address Addr(string text)
    {
        try
        {
            var a = new MailAddress(text);
            return new Address(a.Address, a.DisplayName);
        }
        catch (FormatException)
        {
            return new Address(text);
        }
    }

    [GeneratedRegex(@"(-?)(?:([a-z_]+):)?(?:""([^""]*)""|(\S+))", RegexOptions.IgnoreCase)]
    private static partial Regex Token();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
