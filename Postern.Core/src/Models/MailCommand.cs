/*
 * Builds the commands the client sends to the commands endpoint and turns each into its JSON body.
 * Private helpers fill the shape one family shares (thread ids, message ids, or a sender's
 * address, with an optional flag). Public factories pick the type string and, through `with`, add
 * any extra field such as folder, tag or time. ToJson then writes only what is set, so one record
 * shape serves every command type.
 */
using System.Text.Json.Nodes;

namespace Postern.Core.Models;

/// <summary>
/// One wire command of <c>POST /api/v1/commands</c>. Id is the client's own, so each result can be
/// matched back to the command it answers. Built through the factories below.
/// </summary>
public sealed record MailCommand
{
    /// <summary>
    /// Each command gets a fresh id unless one is set; the "N" format gives 32 hex digits with no
    /// hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Every factory here sets Type; a record built by hand without it goes out with an empty type.
    /// </summary>
    public string Type { get; init; } = "";
    public List<string> ThreadIds { get; init; } = [];
    public List<string> MessageIds { get; init; } = [];
    /// <summary>
    /// Null means no "value" key on the wire: Archive sends none, while MarkRead(ids, false) sends
    /// "value": false.
    /// </summary>
    public bool? Value { get; init; }
    public string? FolderId { get; init; }
    public string? TagId { get; init; }
    public string? Email { get; init; }
    /// <summary>
    /// The offset is kept as given; ToJson converts it to UTC in round-trip form, so 09:00 at
    /// +02:00 goes out as 07:00:00.0000000+00:00.
    /// </summary>
    public DateTimeOffset? When { get; init; }
    /// <summary>A screening decision ("allow", "block", "undo") or an invite answer.</summary>
    public string? Decision { get; init; }

    /// <summary>The command as it goes on the wire; empty lists and unset values are left out.</summary>
    public JsonObject ToJson()
    {
        // The id and the type are always written, even when empty.
        var o = new JsonObject { ["id"] = Id, ["type"] = Type };
        // An empty list leaves the key out rather than sending [].
        if (ThreadIds.Count > 0) o["threadIds"] = new JsonArray([.. ThreadIds.Select(x => JsonValue.Create(x))]);
        if (MessageIds.Count > 0) o["messageIds"] = new JsonArray([.. MessageIds.Select(x => JsonValue.Create(x))]);
        if (Value is { } v) o["value"] = v;
        if (FolderId is not null) o["folderId"] = FolderId;
        if (TagId is not null) o["tagId"] = TagId;
        if (Email is not null) o["email"] = Email;
        // A snooze or follow-up with no time is sent as an explicit null: it clears the time.
        if (When is { } w) o["when"] = w.ToUniversalTime().ToString("O");
        else if (Type is "thread.snooze" or "thread.followUp") o["when"] = null;
        if (Decision is not null) o["decision"] = Decision;
        return o;
    }

    /// <summary>
    /// The ids are copied into a new list here, so later changes to the caller's sequence do not
    /// reach the command.
    /// </summary>
    private static MailCommand Threads(string type, IEnumerable<string> ids, bool? value = null) =>
        new() { Type = type, ThreadIds = [.. ids], Value = value };

    private static MailCommand Messages(string type, IEnumerable<string> ids, bool value) =>
        new() { Type = type, MessageIds = [.. ids], Value = value };

    private static MailCommand Sender(string type, string email, bool? value, string? decision = null) =>
        new() { Type = type, Email = email, Value = value, Decision = decision };

    public static MailCommand MarkRead(IEnumerable<string> ids, bool read) => Threads("thread.markRead", ids, read);
    public static MailCommand Flag(IEnumerable<string> ids, bool flagged) => Threads("thread.flag", ids, flagged);
    public static MailCommand Archive(IEnumerable<string> ids) => Threads("thread.archive", ids);
    public static MailCommand MoveToInbox(IEnumerable<string> ids) => Threads("thread.moveToInbox", ids);
    public static MailCommand Trash(IEnumerable<string> ids) => Threads("thread.trash", ids);
    public static MailCommand DeleteForever(IEnumerable<string> ids) => Threads("thread.delete", ids);
    public static MailCommand Spam(IEnumerable<string> ids, bool spam) => Threads("thread.spam", ids, spam);
    public static MailCommand Pin(IEnumerable<string> ids, bool pinned) => Threads("thread.pin", ids, pinned);
    public static MailCommand Mute(IEnumerable<string> ids, bool muted) => Threads("thread.mute", ids, muted);
    /// <summary>
    /// `with` copies the record Threads built, Id included, and sets only the folder.
    /// </summary>
    public static MailCommand Move(IEnumerable<string> ids, string folderId) =>
        Threads("thread.move", ids) with { FolderId = folderId };
    public static MailCommand Tag(IEnumerable<string> ids, string tagId, bool apply) =>
        Threads("thread.tag", ids, apply) with { TagId = tagId };
    /// <summary>Null wakes the threads now.</summary>
    public static MailCommand Snooze(IEnumerable<string> ids, DateTimeOffset? until) =>
        Threads("thread.snooze", ids) with { When = until };
    /// <summary>Null clears the follow-up.</summary>
    public static MailCommand FollowUp(IEnumerable<string> ids, DateTimeOffset? at) =>
        Threads("thread.followUp", ids) with { When = at };
    /// <summary>
    /// The single thread id goes out as a one-item list.
    /// </summary>
    public static MailCommand Unsubscribe(string threadId) => Threads("thread.unsubscribe", [threadId]);

    public static MailCommand MarkMessagesRead(IEnumerable<string> ids, bool read) => Messages("message.markRead", ids, read);
    public static MailCommand FlagMessages(IEnumerable<string> ids, bool flagged) => Messages("message.flag", ids, flagged);
    /// <summary>
    /// Built directly because Messages requires a flag; this command carries no "value".
    /// </summary>
    public static MailCommand TrashMessages(IEnumerable<string> ids) =>
        new() { Type = "message.trash", MessageIds = [.. ids] };
    /// <summary>
    /// The answer travels in Decision, with no flag.
    /// </summary>
    public static MailCommand RespondToInvite(string messageId, string response) =>
        new() { Type = "message.rsvp", MessageIds = [messageId], Decision = response };

    public static MailCommand Vip(string email, bool on) => Sender("sender.vip", email, on);
    public static MailCommand Block(string email, bool on) => Sender("sender.block", email, on);
    public static MailCommand AllowImages(string email, bool on) => Sender("sender.allowImages", email, on);
    /// <summary>
    /// Value is null here, so the body carries only the email and the decision.
    /// </summary>
    public static MailCommand Screen(string email, string decision) => Sender("sender.screen", email, null, decision);
}
