namespace Postern.Core.Models;

// The MIME body of one message. Large part of the payload for a
// heavy newsletter mail. The client fetches this lazily - only when
// the mail opens - then the webview renders it.
//
// Rules:
// - HTML if any, else Text. Sanitized server-side before returning
//   (see the core-architecture doc for the sanitizer's shape).
// - Remote content - images, fonts, scripts - never fetched by the
//   core unless the user opts in per message or per sender. RemoteContent
//   says how much was left out.
// - Inline (cid:) images extract as separate Attachments; the HTML's
//   cid: references rewrite to the server's inline-image endpoint
//   (see the core wire API doc for shape).
public sealed record MessageBody
{
    public string MessageId { get; init; } = "";
    /// <summary>
    /// Html and Text can both be "", so an empty body is a valid result.
    /// </summary>
    public string Html { get; init; } = "";         // "" if none
    public string Text { get; init; } = "";         // "" if none
    /// <summary>
    /// A plain string, not an enum, so comparisons must match these exact lowercase values.
    /// </summary>
    public string RemoteContent { get; init; } = ""; // "" | "blocked" | "allowed"
    public int TrackersBlocked { get; init; }
}
