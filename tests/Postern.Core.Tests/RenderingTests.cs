/*
 * Checks MailDocument, which builds self-contained HTML pages from message bodies and
 * conversations, along with its checks for which resources may load in the reader and which links
 * open outside. The tests search each built page for fixed snippets of content policy, rewritten
 * URLs and escaped text.
 */
using Postern.Core.Models;
using Postern.Core.Rendering;

namespace Postern.Core.Tests;

public class RenderingTests
{
    /// <summary>
    /// The path plays no part: rewritten URLs and the content policy use only scheme, host and
    /// port.
    /// </summary>
    static readonly Uri Engine = new("http://127.0.0.1:4100/some/path");

    [Fact]
    public void An_html_body_is_locked_down_and_its_api_urls_point_at_the_engine()
    {
        // Covers a relative api src, a CSS url(), a data-src that must stay as written, an
        // absolute api URL on another port, and prose that mentions /api/.
        var page = MailDocument.Build(new MessageBody
        {
            Html = "<img src=\"/api/v1/attachments/a1/content\"><div style=\"background:url('/api/v1/proxy/image?u=1')\"></div>" +
                   "<img data-src=\"/api/x\"><img src=\"http://localhost:9999/api/v1/attachments/a2\"><p>see /api/ docs</p>",
        }, Engine, dark: true)!;

        Assert.Contains("content=\"default-src 'none'; img-src data: http://127.0.0.1:4100; style-src 'unsafe-inline';", page);
        Assert.Contains("script-src 'none'; connect-src 'none'", page);
        Assert.Contains("src=\"http://127.0.0.1:4100/api/v1/attachments/a1/content\"", page);
        Assert.Contains("url('http://127.0.0.1:4100/api/v1/proxy/image?u=1')", page);
        Assert.Contains("data-src=\"/api/x\"", page);
        Assert.Contains("src=\"http://127.0.0.1:4100/api/v1/attachments/a2\"", page);
        Assert.Contains("see /api/ docs", page);
        // Although dark is true, the HTML page declares the light scheme and a white background.
        Assert.Contains("content=\"light\"", page);
        Assert.Contains("background:#ffffff", page);
        Assert.Contains("<input type=\"checkbox\" id=\"mc-q\"", page);
        // The reader lets in exactly the images the document points at the engine.
        var images = System.Text.RegularExpressions.Regex.Matches(page, "(?:src=\"|url\\(')(http[^\"']+)");
        // The three matches are the a1 src, the proxy url() and the rebased a2. data-src="/api/x"
        // is not followed by http, so it does not match.
        Assert.Equal(3, images.Count);
        Assert.All(images, m => Assert.True(MailDocument.IsAllowedResource(m.Groups[1].Value, Engine)));
    }

    [Fact]
    public void A_text_body_is_escaped_linked_and_follows_the_dark_theme()
    {
        var page = MailDocument.Build(new MessageBody { Text = "<b>hi</b> see https://e.com/a?x=1&y=2." }, null, dark: true)!;

        // Markup is escaped, the URL becomes a link with & written as &amp;, and the trailing
        // period stays outside the link.
        Assert.Contains("<pre class=\"mc-text\">&lt;b&gt;hi&lt;/b&gt; see <a href=\"https://e.com/a?x=1&amp;y=2\">https://e.com/a?x=1&amp;y=2</a>.</pre>", page);
        // With no engine, images are limited to data: URIs.
        Assert.Contains("img-src data:;", page);
        Assert.Contains("content=\"dark\"", page);
        Assert.DoesNotContain("mc-q", page);
        // A text body of MaxDocumentChars characters is too large, so Build returns null.
        Assert.Null(MailDocument.Build(new MessageBody { Text = new string('x', MailDocument.MaxDocumentChars) }, null));
    }

    [Fact]
    public void A_conversation_escapes_its_headers_and_notes_missing_bodies()
    {
        // The blank subject becomes "(no subject)". The first message's HTML is empty, so its text
        // is shown and its empty Cc is left out; the second message has no body.
        var page = MailDocument.BuildConversation(" ", [
            new("Ann <a@x.com>", "Bob", "", "Mon", new MessageBody { Html = "", Text = "plain" }, ["a.pdf", "<b>.png"]),
            new("Bob", "Ann", "Cy", "Tue", null, []),
        ], Engine)!;

        Assert.Contains("<h1 class=\"mc-subject\">(no subject)</h1>", page);
        Assert.Contains("<b>Ann &lt;a@x.com&gt;</b><br>To: Bob<div class=\"mc-att\">Attachments: a.pdf, &lt;b&gt;.png</div>", page);
        Assert.Contains("<pre class=\"mc-text\">plain</pre>", page);
        Assert.Contains("<br>Cc: Cy", page);
        Assert.Contains("This message's text isn't available on this computer.", page);
        Assert.True(page.IndexOf("Mon") < page.IndexOf("Tue"));
    }

    [Fact]
    public void An_oversized_conversation_falls_back_to_text()
    {
        var huge = new MessageBody { Html = "<p>" + new string('x', MailDocument.MaxDocumentChars) + "</p>", Text = "short" };
        // The HTML exceeds MaxDocumentChars, so the page falls back to the message's text.
        var page = MailDocument.BuildConversation("S", [new("A", "", "", "Mon", huge, [])], null)!;
        Assert.Contains("<pre class=\"mc-text\">short</pre>", page);
    }

    [Theory]
    [InlineData("data:image/png;base64,AA==", true)]
    [InlineData("data:text/html,<b>", false)]
    [InlineData("http://127.0.0.1:4100/api/v1/proxy/image?u=https%3A%2F%2Fe", true)]
    [InlineData("http://127.0.0.1:4100/api/v1/proxy/image/x", false)]
    [InlineData("http://127.0.0.1:4101/api/v1/attachments/a1/content", false)]
    [InlineData("https://127.0.0.1:4100/api/v1/attachments/a1/content", false)]
    [InlineData("http://127.0.0.1:4100/api/v1/attachments/a1/content", true)]
    public void The_reader_loads_in_place_only_engine_images_and_inline_parts(string uri, bool allowed)
    {
        // Allowed: a data: image, a proxy-image URL with a query, and an attachment URL on the
        // engine's origin. Refused: a data: page, a proxy path without the query, another port,
        // and https.
        Assert.Equal(allowed, MailDocument.IsAllowedResource(uri, Engine));
    }

    [Fact]
    public void Only_web_and_mail_links_open_outside()
    {
        Assert.True(MailDocument.IsExternalLink("mailto:a@x.com"));
        Assert.True(MailDocument.IsExternalLink("https://e.com"));
        Assert.False(MailDocument.IsExternalLink("javascript:alert(1)"));
        Assert.False(MailDocument.IsExternalLink("/relative"));
    }
}
