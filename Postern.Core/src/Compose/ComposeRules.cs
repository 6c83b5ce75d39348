using System.Text.RegularExpressions;
using Postern.Core.Models;

namespace Postern.Core.Compose;

/// <summary>
/// What the composer checks before it will send: recipients and their
/// addresses, and the forward quote being missing.
/// </summary>
public sealed record SendProblem(
    string Field,
    string Message);

public static partial class ComposeRules
{
    // A link the composer offers to insert must be a real scheme or a plain
    // email address. A bare host ("example.com") is ambiguous: it would become
    // relative under the current path, so it is normalised to https://.
    // Anything else is refused.

    [GeneratedRegex(@"^(https?://|mailto:|tel:)\S+", RegexOptions.IgnoreCase)]
    private static partial Regex KnownScheme();

    [GeneratedRegex(@"^[^\s@/:]+@[^\s@/:]+\.[^\s@/:]+$")]
    private static partial Regex BareEmail();

    [GeneratedRegex(@"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase)]
    private static partial Regex AnyScheme();

    [GeneratedRegex(@"^[^/:]+\.[^/:]+:\d+")]
    private static partial Regex HostWithPort();

    /// <summary>
    /// The last label needs two or more characters with no dot: "example.com" passes, "a.b" does
    /// not.
    /// </summary>
    [GeneratedRegex(@"^[^\s/]+\.[^\s/.]{2,}")]
    private static partial Regex LooksLikeHost();

    [GeneratedRegex(@"^localhost\b", RegexOptions.IgnoreCase)]
    private static partial Regex Localhost();

    [GeneratedRegex(@"\s")]
    private static partial Regex Space();

    /// <summary>The href to insert for what the user typed, or null if there is
    /// nothing to insert.</summary>
    public static string? NormalizeLink(string? input)
    {
        var value = (input ?? "").Trim();
        // Any whitespace inside refuses the whole value rather than guessing where the link ends.
        if (value.Length == 0 || Space().IsMatch(value)) return null;

        // This runs before BareEmail so an explicit "mailto:" or "https:" value is returned
        // unchanged.
        if (KnownScheme().IsMatch(value)) return value;
        if (BareEmail().IsMatch(value)) return "mailto:" + value;
        // Only schemes not already accepted reach this point, so "javascript:" and "data:" are
        // refused here.
        if (AnyScheme().IsMatch(value) && !HostWithPort().IsMatch(value)) return null; // ftp:, javascript:, data:, unknown scheme
        if (!LooksLikeHost().IsMatch(value) && !Localhost().IsMatch(value)) return null; // not a bare host either

        return "https://" + value;
    }

    /// <summary>An attached-file phrase in the body, ignoring quoted copies of
    /// earlier messages.</summary>
    [GeneratedRegex(@"<blockquote[\s\S]*?</blockquote>", RegexOptions.IgnoreCase)]
    private static partial Regex Blockquote();
    /// <summary>
    /// The text is lowercased before matching, so these need no IgnoreCase. The \b boundaries stop
    /// words like "attachable" from matching.
    /// </summary>
    [GeneratedRegex(@"\b(attach(ed|ment|ments|ing)?|enclosed|see the file|i've included the file|anbei|im anhang|ci-joint|pièce jointe|adjunto)\b")]
    private static partial Regex AttachmentWords();

    public static bool MentionsAttachment(string html)
    {
        // Quoted blocks are stripped first, so a word in a reply's quoted original does not count.
        var text = DraftHtml.ToText(Blockquote().Replace(html, "")).ToLowerInvariant();
        return AttachmentWords().IsMatch(text);
    }

    // The first reason a send must not go out, or null when there is none.
    public static SendProblem? Check(
        IReadOnlyList<Address> to,
        IReadOnlyList<Address> cc,
        IReadOnlyList<Address> bcc,
        string? replyMode = null,
        bool quoteFailed = false)
    {
        // One recipient in any of the three lists is enough.
        if (to.Count == 0 && cc.Count == 0 && bcc.Count == 0) return new SendProblem("to", "Add at least one recipient.");

        var fields = new[]
        {
            ("to", to),
            ("cc", cc),
            ("bcc", bcc),
        };
        // Lists are checked in the order to, cc, bcc. Only the first invalid address is reported,
        // tagged with its field.
        foreach (var (field, list) in fields)
        {
            var bad = list.FirstOrDefault(address => !Addresses.IsValidEmail(address.Email));
            if (bad is not null) return new SendProblem(field, $"“{bad.Email}” is not an email address. Fix or remove it.");
        }

        // Sending with the forward bar still showing would deliver the caption but
        // not the message.
        if (replyMode == "forward" && quoteFailed)
        {
            return new SendProblem("quote", "The message you are forwarding has not loaded. Load it first.");
        }
        return null;
    }

    // A body counts as written when it has text or an image.
    [GeneratedRegex(@"<img\b", RegexOptions.IgnoreCase)]
    private static partial Regex Img();

    public static bool BodyHasContent(string html)
    {
        // Whitespace-only text does not count, but a body holding only an image does.
        if (DraftHtml.ToText(html).Trim().Length > 0) return true;
        return Img().IsMatch(html);
    }

    // Switching signatures replaces only an empty signature or the previous one.
    // A removed signature, or one the person has edited, is left alone.
    public static string? SignatureAfterSwitch(string current, bool removed, string? previousSignature, string? nextSignature)
    {
        // A removed signature stays removed whatever the new choice is.
        if (removed) return current;
        // An empty signature, or one equal to the previous one, is replaced. An empty next
        // signature gives null, meaning no signature.
        if (string.IsNullOrEmpty(current) || current == previousSignature)
            return string.IsNullOrEmpty(nextSignature) ? null : nextSignature;
        return current;
    }

    public static string Title(string subject, string? replyMode, bool isReply)
    {
        // A whitespace-only subject falls back to a generic title. Forward takes precedence over
        // isReply.
        if (subject.Trim().Length > 0) return subject.Trim();
        return replyMode == "forward" ? "Forward" : isReply ? "Reply" : "New message";
    }

    // AI drafting is offered only when it is on AND the server's reported
    // capabilities include "ai" AND there is a thread to reply to.
    public static bool AiDraftAvailable(
        IEnumerable<string>? capabilities,
        bool aiEnabled,
        string? threadId)
        => aiEnabled && !string.IsNullOrEmpty(threadId)
        && capabilities is not null && System.Linq.Enumerable.Contains(capabilities, "ai");
}
