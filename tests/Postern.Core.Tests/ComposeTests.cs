/*
 * Tests the compose helpers as pure functions: address parsing and formatting, mailto links, send
 * checks, link normalization, body inspection, signatures and templates, and splitting a draft's
 * HTML into body, signature and quote. It also covers paste sanitizing and local draft copies kept
 * per user in memory or in a folder. Each test compares its result against exact expected text, so
 * the literals document the escaping and ordering rules.
 */
using System.Text.Json.Nodes;
using Postern.Core.Compose;
using Postern.Core.Models;

namespace Postern.Core.Tests;

public class ComposeTests
{
    [Fact]
    public void Addresses_parse_quoted_names_and_format_back_the_same()
    {
        // The literal holds a quoted name with an escaped backslash and escaped inner quotes.
        // Parsing unescapes them, and formatting must give back the typed string exactly.
        const string typed = "\"Doe \\\\ Co, \\\"JJ\\\"\" <j@x.com>";
        var a = Addresses.Parse(typed)!;
        Assert.Equal(("Doe \\ Co, \"JJ\"", "j@x.com"), (a.Name, a.Email));
        Assert.Equal(typed, Addresses.Format(a));
        // A plain name is formatted without quotes.
        Assert.Equal("Ann <a@x.com>", Addresses.Format(new Address("a@x.com", "Ann")));
        // The mailto prefix is accepted in any letter case.
        Assert.Equal("a@b.co", Addresses.Parse("MAILTO:a@b.co")!.Email);
        Assert.Null(Addresses.Parse("Ann <not-an-address>"));
    }

    [Fact]
    public void A_recipient_box_splits_outside_quotes_and_keeps_what_it_cannot_read()
    {
        // The semicolon inside quotes does not split the list. 'nobody' is returned as unreadable
        // text, and the empty piece between ',,' is skipped.
        var (addrs, bad) = Addresses.ParseList("\"Doe; J\" <j@x.com>; nobody,\n<K@x.com>,, k@x.com");
        Assert.Equal(["j@x.com", "K@x.com", "k@x.com"], addrs.Select(a => a.Email));
        Assert.Equal(["nobody"], bad);
        Assert.Equal(["j@x.com", "K@x.com"], Addresses.Dedupe(addrs).Select(a => a.Email));
    }

    [Fact]
    public void A_mailto_link_fills_every_field()
    {
        // '+' stays literal inside addresses, even in the cc value, but becomes a space in the
        // subject. Header names match in any case, and extra 'to' values are appended after the
        // path addresses. The CRLF in the body becomes a single newline.
        var m = Addresses.ParseMailto("mailto:a+tag@x.com,b@y.com?cc=c+1@z.com&Subject=Hi+there%21&body=L1%0D%0AL2&to=d@w.com&in-reply-to=%3Cm%40x%3E")!;
        Assert.Equal(["a+tag@x.com", "b@y.com", "d@w.com"], m.To.Select(a => a.Email));
        Assert.Equal("c+1@z.com", m.Cc.Single().Email);
        Assert.Equal(("Hi there!", "L1\nL2", "<m@x>"), (m.Subject, m.Body, m.InReplyTo));
        Assert.Null(Addresses.ParseMailto("https://x.com"));
    }

    /// <summary>
    /// Columns are to, cc, mode, whether quoting failed, and the field reported. No recipient flags
    /// 'to' and a bad cc flags 'cc'. A failed quote blocks a forward but not a reply, and a cc
    /// alone counts as a recipient.
    /// </summary>
    [Theory]
    [InlineData("", "", null, false, "to")]
    [InlineData("a@x.com", "nope", null, false, "cc")]
    [InlineData("a@x.com", "", "forward", true, "quote")]
    [InlineData("", "c@x.com", "forward", false, null)]
    [InlineData("", "c@x.com", "reply", true, null)]
    public void Sending_stops_at_the_first_problem(string to, string cc, string? mode, bool quoteFailed, string? field)
    {
        List<Address> L(string s) => s.Length == 0 ? [] : [new Address(s)];
        Assert.Equal(field, ComposeRules.Check(L(to), L(cc), [], mode, quoteFailed)?.Field);
    }

    /// <summary>
    /// Bare hosts get https, a bare address gets mailto and tel passes through. Both 'javascript:'
    /// and the short 'a.b' give null.
    /// </summary>
    [Theory]
    [InlineData("example.com/a", "https://example.com/a")]
    [InlineData("example.com:8080", "https://example.com:8080")]
    [InlineData("ann@example.com", "mailto:ann@example.com")]
    [InlineData("tel:+123", "tel:+123")]
    [InlineData("javascript:x.com", null)]
    [InlineData("a.b", null)]
    public void Links_to_insert_are_real_schemes_or_hosts(string typed, string? href)
    {
        Assert.Equal(href, ComposeRules.NormalizeLink(typed));
    }

    [Fact]
    public void Body_checks_read_the_text_outside_quotes()
    {
        Assert.True(ComposeRules.MentionsAttachment("<p>See the <b>attached</b> file.</p>"));
        // A word inside a blockquote does not count as mentioning an attachment.
        Assert.False(ComposeRules.MentionsAttachment("<p>Thanks</p><blockquote>attached</blockquote>"));
        // Whitespace and a non-breaking space entity are not content, but an image alone is,
        // whatever the tag's case.
        Assert.False(ComposeRules.BodyHasContent("<p> &nbsp;</p>"));
        Assert.True(ComposeRules.BodyHasContent("<p><IMG src=\"cid:1\"></p>"));
        // A blank subject falls back to the mode's title, and the forward mode wins over isReply.
        Assert.Equal("Forward", ComposeRules.Title("  ", "forward", isReply: true));
    }

    [Fact]
    public void Switching_signature_replaces_only_an_untouched_one()
    {
        // The signature is swapped only while the current text still equals the old default, so an
        // edited one is kept.
        Assert.Equal("<p>B</p>", ComposeRules.SignatureAfterSwitch("<p>A</p>", false, "<p>A</p>", "<p>B</p>"));
        Assert.Equal("<p>A, edited</p>", ComposeRules.SignatureAfterSwitch("<p>A, edited</p>", false, "<p>A</p>", "<p>B</p>"));
        // With nothing before and nothing new, the result is null. With the flag set, an empty
        // signature stays empty even though a new one exists.
        Assert.Null(ComposeRules.SignatureAfterSwitch("", false, "<p>A</p>", ""));
        Assert.Equal("", ComposeRules.SignatureAfterSwitch("", true, null, "<p>B</p>"));
    }

    [Fact]
    public void Templates_parse_tolerantly_and_never_overwrite_a_typed_subject()
    {
        // Entries without an id and entries that are not objects are skipped, and the result is
        // ordered by sortOrder. An empty shortcut gives no menu hint.
        var list = ComposeTemplates.Parse(JsonNode.Parse("""
            {"templates":[{"id":"b","name":"B","html":"<p>b</p>","shortcut":"","sortOrder":2},{"name":"no id"},
                          {"id":"a","name":"A","subject":"Hi","shortcut":"ty","sortOrder":1},"junk"]}
            """));
        Assert.Equal(["a", "b"], list.Select(t => t.Id));
        Assert.Equal((";ty", null), (ComposeTemplates.MenuHint(list[0]), ComposeTemplates.MenuHint(list[1])));
        // A template's subject fills only an empty subject line.
        Assert.Equal(("Hi", "Typed"), (ComposeTemplates.SubjectAfter("", list[0]), ComposeTemplates.SubjectAfter("Typed", list[0])));
        Assert.Empty(ComposeTemplates.Parse(JsonNode.Parse("{}")));
    }

    [Fact]
    public void A_draft_splits_into_body_signature_and_quote_and_joins_back()
    {
        // The '>' inside the quoted attribute must not end the tag early, and the split must join
        // back to exactly the same HTML.
        var html = "<p title=\"a>b\">Hello</p>" + DraftHtml.SigOpen + "<p>-- Ann</p></div><div data-quote=\"1\"><p>old</p></div>";

        var parts = DraftHtml.Split(html);

        Assert.Equal(new DraftParts("<p title=\"a>b\">Hello</p>", "<p>-- Ann</p>", "<div data-quote=\"1\"><p>old</p></div>"), parts);
        Assert.Equal(html, DraftHtml.Join(parts));
    }

    [Fact]
    public void A_reply_quote_starts_at_its_attribution_and_a_removed_signature_stays_removed()
    {
        const string html = "<p>Hi</p><p>On Mon, Ann wrote:</p><blockquote><p>q</p></blockquote>";
        var reply = DraftHtml.Split(html, reply: true);
        // In reply mode, the attribution line starts the quote, which is wrapped in QuoteOpen and
        // a closing div. Without reply mode, all the text stays in the body.
        Assert.Equal(("<p>Hi</p>", DraftHtml.QuoteOpen + "<p>On Mon, Ann wrote:</p><blockquote><p>q</p></blockquote></div>"), (reply.Body, reply.Quote));
        Assert.Equal((html, ""), (DraftHtml.Split(html).Body, DraftHtml.Split(html).Quote));
        // A bare data-signature attribute marks the signature block, even next to a single-quoted
        // attribute that contains '>'.
        Assert.Equal("<p>Sig</p>", DraftHtml.Split("<p>Hi</p><div title='a>b' data-signature><p>Sig</p></div>").Signature);

        // With an empty paragraph and a blank signature block, the body becomes EmptyBody and the
        // signature null with the removed flag set. Join writes SigRemoved so the removal survives
        // a round trip.
        var removed = DraftHtml.Split("<p><br></p><div data-mc-signature=\"1\"> </div><p>tail</p>");
        Assert.Equal(new DraftParts(DraftHtml.EmptyBody, null, DraftHtml.QuoteOpen + "<p>tail</p></div>", true), removed);
        Assert.Contains(DraftHtml.SigRemoved, DraftHtml.Join(removed));
    }

    [Fact]
    public void Drafts_convert_to_and_from_plain_text()
    {
        // Style content is dropped, '&amp;lt;' decodes one level to '&lt;', two breaks make a
        // blank line and list items get a bullet.
        Assert.Equal("a &lt; b\n\n• one", DraftHtml.ToText("<style>p{}</style><p>a &amp;lt; b</p><br><br><ul><li>one</li></ul>"));
        // A blank line separates paragraphs, a single newline becomes <br>, and '<' is escaped.
        Assert.Equal("<p>a&lt;b</p><p>c<br>d</p>", DraftHtml.FromText("a<b\r\n\r\nc\nd"));
        // The src value is entity-decoded before the lookup, so '&amp;' matches the key's '&'. The
        // other attributes are left as they are.
        Assert.Equal("<img alt=x src=\"https://e/1\">",
            DraftHtml.MapImageSources("<img alt=x src=\"blob:1&amp;q\">", new Dictionary<string, string> { ["blob:1&q"] = "https://e/1" }));
    }

    [Fact]
    public void Pasted_html_keeps_only_the_allowed_markup()
    {
        // The expected output drops event handlers, class, width, meta, scripts, svg content and
        // comments. A javascript href is removed but the link text is kept, and cid images go.
        // Attribute values are re-quoted and escaped, the o:p tag is unwrapped to its text, and a
        // stray </br> is dropped.
        var clean = PasteSanitizer.Sanitize(
            "<meta charset=utf-8><p onclick=\"x\" CLASS=a>1 < 2<script>alert(1)</script></p>" +
            "<a href=\"javascript:alert(1)\">l</a><a href='https://e.com/?a=1&amp;b=2'>m</a>" +
            "<img src=\"cid:x\"><IMG SRC=https://e.com/i.png alt='q\"t' width=\"100%\">" +
            "<svg><svg></svg><text>leak</text></svg><!-- <b>no</b> --><o:p>kept</o:p><b>bold</b><br></br>");
        Assert.Equal("<p>1 &lt; 2</p><a>l</a><a href=\"https://e.com/?a=1&amp;b=2\">m</a>" +
                     "<img src=\"https://e.com/i.png\" alt=\"q&quot;t\">kept<b>bold</b><br>", clean);
        // An unclosed comment swallows everything after it.
        Assert.Equal("<b>x</b>", PasteSanitizer.Sanitize("<b>x</b><!-- never closed <i>y</i>"));
    }

    /// <summary>
    /// Builds a minimal version-1 local draft copy for a given id and owner.
    /// </summary>
    static JsonObject Copy(string id, string user, string quote = "") => new()
    {
        ["v"] = 1, ["id"] = id, ["userId"] = user, ["fields"] = new JsonObject(), ["body"] = "<p>x</p>", ["quote"] = quote,
    };

    [Fact]
    public void Local_drafts_belong_to_their_user_and_give_up_the_quote_when_full()
    {
        // The limit of 200 is smaller than the 300-character quote, which forces the quote to be
        // dropped on write.
        var store = new MemoryDraftCopyStore { Limit = 200 };
        var drafts = new LocalDrafts(store);

        Assert.True(drafts.Write(Copy("d1", "u1", new string('q', 300))));
        // A copy with an empty id is refused.
        Assert.False(drafts.Write(Copy("", "u1")));

        var saved = drafts.Get("d1", "u1")!;
        Assert.Equal(("", true), ((string?)saved["quote"], (bool?)saved["quoteDropped"]));
        // Another user asking for the same id gets null.
        Assert.Null(drafts.Get("d1", "u2"));
    }

    [Fact]
    public void Listing_drops_expired_copies_and_clearing_can_keep_one_user()
    {
        var store = new MemoryDraftCopyStore();
        var now = DateTimeOffset.UnixEpoch.AddDays(100);
        // Time comes from the injected clock so expiry can be tested. 'old' is written 31 days
        // before the other copies.
        var drafts = new LocalDrafts(store, () => now);
        drafts.Write(Copy("old", "u1"));
        now = now.AddDays(31);
        drafts.Write(Copy("new2", "u1"));
        now = now.AddMinutes(-1);
        drafts.Write(Copy("new1", "u1"));
        drafts.Write(Copy("theirs", "u2"));
        store.Set(LocalDrafts.Prefix + "junk", "{not json");

        // The expired copy, the unreadable 'junk' entry and the other user's copy are all left
        // out.
        Assert.Equal(["new1", "new2"], drafts.List("u1").Select(c => (string?)c["id"]));
        // Clearing with keepUserId removes every other entry, including the unreadable one, and
        // leaves only u2's copy.
        drafts.Clear(keepUserId: "u2");
        Assert.Equal([LocalDrafts.Prefix + "theirs"], store.Keys());
    }

    [Fact]
    public void Folder_copies_keep_each_key_inside_the_folder()
    {
        // A unique temporary folder per run, deleted in the finally block.
        var dir = Path.Combine(Path.GetTempPath(), "postern-drafts-" + Guid.NewGuid().ToString("N"));
        try
        {
            var drafts = new LocalDrafts(new FolderDraftCopyStore(dir));
            // The id contains '../' segments, yet the key must map to a file inside the folder,
            // and Keys must give back the original key.
            Assert.True(drafts.Write(Copy("../../x", "u1")));
            // A leftover .tmp file is not listed as a key.
            File.WriteAllText(Path.Combine(dir, "left.json.tmp"), "");
            Assert.Equal([LocalDrafts.Prefix + "../../x"], new FolderDraftCopyStore(dir).Keys());

            Assert.Equal("../../x", (string?)drafts.Get("../../x", "u1")!["id"]);
            // The two files are the stored copy and the leftover .tmp file.
            Assert.Equal(2, Directory.GetFiles(dir).Length);
            drafts.Remove("../../x");
            Assert.Empty(drafts.List("u1"));
            // Listing keys in a folder that does not exist yields none instead of failing.
            Assert.Empty(new FolderDraftCopyStore(Path.Combine(dir, "none")).Keys());
        }
        finally { Directory.Delete(dir, true); }
    }
}
