using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Postern.Core.Rendering;
/// <summary>Builds the document any UI loads into its WebView for a message body: one
/// self-contained HTML page with a CSP that blocks every outbound connection, and a local origin
/// for resources that are already fetched (<c>/api/v1/attachments/{id}/content</c> for inline
/// parts, <c>/api/v1/proxy/image</c> for remote images the user approved). Nothing here decides
/// *whether* to show an image — that's the <c>render</c> op plus a user choice.</summary>
public static partial class MailDocument
{
    /// <summary>Largest document, in characters, that is handed to the WebView.</summary>
    public const int MaxDocumentChars = 1_900_000;

    // The quote fold: quoted blocks ([data-quote], .gmail_quote, blockquote[type=cite]) after the
    // first child collapse behind the invisible checkbox's sibling ("…").
    private const string QuoteFold =
        "#mc-root :is([data-quote],.gmail_quote,blockquote[type=cite]):not(:first-child)";
    /// <summary>
    /// The fold needs no script: the hidden checkbox must precede #mc-root and the label must
    /// follow it, because the ~ sibling selector only matches later siblings. The label shows only
    /// when body:has() finds a foldable quote.
    /// </summary>
    private const string QuoteFoldCss =
        "#mc-q{position:absolute;opacity:0;pointer-events:none;width:0;height:0;margin:0;}" +
        "#mc-q:not(:checked)~#mc-root " + QuoteFold + "{display:none!important;}" +
        ".mc-qt{display:none;cursor:pointer;user-select:none;margin:4px 0 0;padding:0 8px 2px;border-radius:4px;" +
        "background:#ececec;color:#444;font-size:13px;line-height:16px;letter-spacing:1px;}" +
        ".mc-qt:hover{background:#dedede;}" +
        "body:has(" + QuoteFold + ") .mc-qt{display:inline-block;}" +
        "#mc-q:checked~.mc-qt{background:#dbe4ff;}";

    /// <summary>The CSP is the load-bearing security control: <c>script-src 'none'</c> backs up
    /// the sanitizer's <c>&lt;script&gt;</c> strip as defense in depth.
    /// <paramref name="engineOrigin"/> null = no local origin, only <c>data:</c> images.</summary>
    public static string ContentSecurityPolicy(Uri? engineOrigin)
    {
        // The origin is reduced to scheme, host and port, so a path on engineOrigin never narrows
        // or widens img-src.
        var img = engineOrigin is null ? "data:" : $"data: {Origin(engineOrigin)}";
        return string.Join("; ",
            "default-src 'none'",
            $"img-src {img}",
            "style-src 'unsafe-inline'",
            "font-src data:",
            "script-src 'none'",
            "connect-src 'none'",
            "media-src 'none'",
            "object-src 'none'",
            "form-action 'none'",
            "frame-src 'none'",
            "base-uri 'none'");
    }

    /// <summary>Render one message body. HTML bodies (already sanitized by the op) get a neutral
    /// light base and the quote fold; text bodies become escaped text in a <c>&lt;pre&gt;</c>,
    /// with URLs made clickable, and follow the dark theme. Returns null when the result would
    /// exceed <see cref="MaxDocumentChars"/>.</summary>
    public static string? Build(Models.MessageBody body, Uri? engineOrigin, bool dark = false)
    {
        // Only non-empty HTML counts as HTML; an empty string falls through to the text path, and
        // a null Text renders as an empty block.
        var content = body.Html is { Length: > 0 }
            ? (engineOrigin is null ? body.Html : AbsolutizeApiUrls(body.Html, engineOrigin))
            : TextAsHtml(body.Text ?? "");
        var csp = ContentSecurityPolicy(engineOrigin);
        // HTML bodies carry their own colors, so they always get the light base; only text bodies
        // follow dark.
        bool withImages = body.Html is { Length: > 0 };
        string baseColors = !withImages && dark
            ? "html,body{background:#202020;color:#e6e6e6;}a{color:#8ab4ff;}"
            : "html,body{background:#ffffff;color:#1b1b1b;}a{color:#2f5fe8;}";

        // The extra capacity roughly covers the fixed head and styles, so most builds avoid
        // regrowing the buffer.
        var sb = new StringBuilder(content.Length + 1600);
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
        // The CSP goes in a meta tag ahead of the body so it is in force before any message markup
        // is parsed.
        sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(csp).Append("\">");
        sb.Append("<meta name=\"referrer\" content=\"no-referrer\">");
        sb.Append("<meta name=\"color-scheme\" content=\"")
          .Append(!withImages && dark ? "dark" : "light").Append("\">");
        sb.Append("<style>");
        sb.Append(baseColors);
        // Chrome-less column: the pane provides the horizontal inset (16/20).
        sb.Append("html,body{margin:0;padding:0;}");
        sb.Append("body{font-family:'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif;font-size:14px;");
        sb.Append("line-height:1.5;word-wrap:break-word;overflow-wrap:anywhere;padding:16px 20px;}");
        sb.Append("img{max-width:100%!important;height:auto!important;}table{max-width:100%!important;}");
        sb.Append("pre,code{white-space:pre-wrap;}blockquote{margin:0 0 0 .6em;padding-left:.8em;");
        sb.Append("border-left:3px solid #d0d0d0;}");
        sb.Append(".mc-text{font:inherit;margin:0;white-space:pre-wrap;}");
        if (withImages)
            sb.Append(QuoteFoldCss);
        sb.Append("</style></head><body>");
        if (withImages)
            sb.Append("<input type=\"checkbox\" id=\"mc-q\" aria-hidden=\"true\">");
        sb.Append("<div id=\"mc-root\">").Append(content).Append("</div>");
        if (withImages)
            sb.Append("<label for=\"mc-q\" class=\"mc-qt\" title=\"Show quoted text\" aria-label=\"Show quoted text\">&#8230;</label>");
        sb.Append("</body></html>");
        // The limit applies to the whole page, head included, so content just under the limit can
        // still return null.
        return sb.Length <= MaxDocumentChars ? sb.ToString() : null;
    }

    /// <summary>One conversation message rendering (see <see cref="BuildConversation"/>).</summary>
    public sealed record ConversationPart(
        string From, string To, string Cc, string Date,
        Models.MessageBody? Body, IReadOnlyList<string> Attachments);

    /// <summary>Render a whole conversation as ONE document for the conversation reader's
    /// WebView. <paramref name="parts"/> oldest→newest; API URLs absolutized by the same rules as
    /// <see cref="Build"/>. Falls back to every-part-as-text (URLs linkified) when the rich
    /// rendering would exceed <see cref="MaxDocumentChars"/>; null only when even the text pass
    /// overflows.</summary>
    public static string? BuildConversation(
        string subject, IReadOnlyList<ConversationPart> parts, Uri? engineOrigin, bool dark = false)
    {
        // The rich pass is tried first; the text pass drops every part's HTML, which removes
        // markup and usually shrinks the page enough to fit.
        var rich = ConversationHtml(textOnly: false);
        if (rich.Length <= MaxDocumentChars)
            return rich;
        var text = ConversationHtml(textOnly: true);
        return text.Length <= MaxDocumentChars ? text : null;

        string ConversationHtml(bool textOnly)
        {
            string PartBody(Models.MessageBody? b)
            {
                if (b is null)
                    return "<p class=\"mc-missing\">This message's text isn't available on this computer.</p>";
                // A null body is distinct from an empty one: null shows the "not available" note,
                // while empty HTML falls back to the part's text.
                if (!textOnly && !string.IsNullOrEmpty(b.Html))
                    return engineOrigin is null ? b.Html! : AbsolutizeApiUrls(b.Html!, engineOrigin);
                return TextAsHtml(b.Text ?? "");
            }

            var sb = new StringBuilder(4096);
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
            sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
              .Append(ContentSecurityPolicy(engineOrigin)).Append("\">");
            sb.Append("<meta name=\"referrer\" content=\"no-referrer\">");
            // Unlike Build, the conversation follows dark for the pane even with HTML parts,
            // because each body sits on its own white sheet.
            sb.Append("<meta name=\"color-scheme\" content=\"").Append(dark ? "dark" : "light").Append("\">");
            // The title keeps the raw subject, escaped; only the visible heading substitutes "(no
            // subject)" for blank input.
            sb.Append("<title>").Append(Escape(subject)).Append("</title><style>");
            sb.Append(dark
                ? "html,body{background:#202020;color:#e6e6e6;} .mc-head{color:#c8c8c8;} .mc-head b{color:#ffffff;} .mc-sep{border-color:#3a3a3a;}"
                : "html,body{background:#f7f7f7;color:#1b1b1b;} .mc-head{color:#5c5c5c;} .mc-head b{color:#1b1b1b;} .mc-sep{border-color:#e3e3e3;}");
            sb.Append("html,body{margin:0;padding:0;}");
            sb.Append("body{font-family:'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif;font-size:14px;");
            sb.Append("line-height:1.5;word-wrap:break-word;overflow-wrap:anywhere;padding:20px 24px 32px;}");
            sb.Append("h1.mc-subject{font-family:'Segoe UI Variable Display','Segoe UI',sans-serif;font-size:22px;font-weight:600;margin:0 0 16px;}");
            sb.Append(".mc-msg{margin:0 0 18px;}");
            // The message header: sender bold 14 left, date top-right 13 muted, To/Cc 13 below.
            sb.Append(".mc-head{font-size:13px;line-height:1.45;margin:0 0 8px;} .mc-head b{font-size:14px;font-weight:600;} .mc-date{float:right;margin-left:12px;}");
            // The sheet is white in both themes, with its own radius-8 border and 16/20 inset —
            // message content reads as paper; only the pane behind is themed.
            sb.Append(".mc-sheet{background:#ffffff;color:#1b1b1b;border-radius:8px;padding:16px 20px;");
            sb.Append("box-shadow:0 0 0 1px rgba(0,0,0,.08);}");
            sb.Append(".mc-sheet a{color:#2f5fe8;} .mc-att{margin-top:4px;} .mc-missing{color:#6b6b6b;font-style:italic;}");
            sb.Append("img{max-width:100%!important;height:auto!important;}table{max-width:100%!important;}");
            sb.Append("pre,code{white-space:pre-wrap;}blockquote{margin:0 0 0 .6em;padding-left:.8em;");
            sb.Append("border-left:3px solid #d0d0d0;}");
            sb.Append(".mc-text{font:inherit;margin:0;white-space:pre-wrap;}");
            // Print = messages laid out on white paper, subject header first.
            sb.Append("@media print{html,body{background:#fff!important;color:#000!important;padding:0;} .mc-head,.mc-head b{color:#000!important;}");
            sb.Append(" .mc-sheet{box-shadow:none;border-radius:0;padding:8px 0 0;border-top:1px solid #999;} .mc-msg{margin-bottom:24px;}}");
            sb.Append("</style></head><body><h1 class=\"mc-subject\">")
              .Append(Escape(string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject)).Append("</h1>");
            // Parts are written in the given order, so the caller's oldest-to-newest order is the
            // reading order.
            foreach (var p in parts)
            {
                // The date span comes before the sender because a float:right element must precede
                // the inline text it sits beside.
                sb.Append("<section class=\"mc-msg\"><div class=\"mc-head\"><span class=\"mc-date\">").Append(Escape(p.Date)).Append("</span>");
                sb.Append("<b>").Append(Escape(p.From)).Append("</b>");
                if (!string.IsNullOrEmpty(p.To)) sb.Append("<br>To: ").Append(Escape(p.To));
                if (!string.IsNullOrEmpty(p.Cc)) sb.Append("<br>Cc: ").Append(Escape(p.Cc));
                if (p.Attachments.Count > 0)
                    sb.Append("<div class=\"mc-att\">Attachments: ")
                      .Append(Escape(string.Join(", ", p.Attachments))).Append("</div>");
                sb.Append("</div><div class=\"mc-sheet\">")
                  .Append(PartBody(p.Body)).Append("</div></section>");
            }
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Every header field and the subject pass through here; they are plain text and must never be
    /// appended as markup.
    /// </summary>
    private static string Escape(string s) => WebUtility.HtmlEncode(s);

    /// <summary>Escape plain text and wrap it in a preformatted block, making URLs links.</summary>
    public static string TextAsHtml(string text)
    {
        // Escaping happens before linking, so the URL pattern sees &amp; rather than &. For
        // example "a?x=1&y=2" becomes "a?x=1&amp;y=2" inside both href and the link text, which
        // the browser decodes back.
        var escaped = WebUtility.HtmlEncode(text);
        var linked = UrlInText().Replace(escaped, m => $"<a href=\"{m.Value}\">{m.Value}</a>");
        return $"<pre class=\"mc-text\">{linked}</pre>";
    }

    /// <summary>The op writes root-relative API URLs (<c>src="/api/v1/..."</c>); absolutize them
    /// against the local origin. A loopback URL (<c>http://127.0.0.1:PORT/api/...</c>) is
    /// re-pointed at the current origin too.</summary>
    public static string AbsolutizeApiUrls(string html, Uri engineOrigin)
    {
        var origin = Origin(engineOrigin);
        // Only attribute and CSS url() values that start with /api/ are rewritten; prose
        // mentioning /api/ is left alone. Group 1 keeps the original quote and attribute name.
        var absolutized = SrcApi().Replace(html,
            m => m.Groups[1].Value + origin + "/api/");
        absolutized = CssUrlApi().Replace(absolutized,
            m => m.Groups[1].Value + origin + "/api/");
        // This runs last, so URLs already absolutized against the current origin are never matched
        // again unless that origin is itself loopback, and then they are rewritten to the same
        // value.
        return LoopbackApi().Replace(absolutized, origin + "/api/");
    }

    /// <summary>Shell guard for <c>NavigationStarting</c>: proxy images and inline attachment
    /// parts are the only in-place navigations allowed; everything else opens the OS browser.</summary>
    public static bool IsAllowedResource(string uri, Uri engineOrigin)
    {
        // Only image data URIs pass; other data: types fall through and fail the scheme check.
        if (uri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u))
            return false;
        // The scheme and authority must both match, so another port on the same host is refused.
        if (!string.Equals(u.Scheme, engineOrigin.Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(u.Authority, engineOrigin.Authority, StringComparison.OrdinalIgnoreCase))
            return false;
        var path = u.AbsolutePath;
        // The proxy path must match exactly, while attachments allow any subpath; the query string
        // is not checked.
        return path == "/api/v1/proxy/image"
            || path.StartsWith("/api/v1/attachments/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Anything that is not an absolute http, https or mailto URI is not treated as external, so
    /// the caller must handle it separately.
    /// </summary>
    public static bool IsExternalLink(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
        (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto");

    private static string Origin(Uri u) => u.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// Leading whitespace is required, so names like data-src do not match.
    /// </summary>
    [GeneratedRegex(@"((?:\ssrc|\sbackground|\sposter)\s*=\s*[""'])/api/", RegexOptions.IgnoreCase)]
    private static partial Regex SrcApi();

    [GeneratedRegex(@"(url\(\s*[""']?)/api/", RegexOptions.IgnoreCase)]
    private static partial Regex CssUrlApi();

    [GeneratedRegex(@"https?://(?:127\.0\.0\.1|localhost|\[::1\]):\d+/api/", RegexOptions.IgnoreCase)]
    private static partial Regex LoopbackApi();

    [GeneratedRegex(@"\bhttps?://[^\s<>""']*[^\s<>""'.,;:!?)\]]")]
    private static partial Regex UrlInText();
}
