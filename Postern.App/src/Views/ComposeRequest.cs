using System.Text.Json.Nodes;
using Postern.Core.Compose;

namespace Postern.App.Views;

/// <summary>
/// What a compose window opens on. <paramref name="Mode"/> is "new", "reply", "replyAll" or
/// "forward" (of <paramref name="MessageId"/>), "draft" (the saved draft
/// <paramref name="DraftId"/>), "mailto" (a mailto: link's <paramref name="Mailto"/> parts) or
/// "restore" (a copy kept on this computer, <paramref name="Restored"/>).
/// <paramref name="IdentityId"/> asks for a sender; <paramref name="Thread"/> is the conversation
/// the message belongs to, when the opener knows it; <paramref name="FromInline"/> marks a reply
/// moved out of the reading pane into its own window.
/// </summary>
public sealed record ComposeRequest(
    string Mode,
    string? MessageId = null,
    string? DraftId = null,
    string? IdentityId = null,
    Addresses.MailtoParts? Mailto = null,
    string? Thread = null,
    JsonObject? Restored = null,
    bool FromInline = false)
{
    public string? ThreadId => Thread;
}
