using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Postern.Core.Compose;

/// <summary>
/// Splitting a draft into its three editable regions (body, signature and
/// quote), and joining it back.
/// </summary>
public static partial class DraftHtml
{
	/// <summary>Elements that never have content or a raw body.</summary>
	private static readonly HashSet<string> Void = new()
	{
		"area", "base", "br", "col", "embed", "hr", "img", "input",
		"link", "meta", "param", "source", "track", "wbr",
	};

	/// <summary>Elements whose content is raw text: markup inside is not markup.</summary>
	private static readonly HashSet<string> RawText = new() { "script", "style", "textarea", "title" };

	/// <summary>Body of an empty draft: one paragraph, so the editor has a line to write in.</summary>
	public const string EmptyBody = "<p></p>";

	/// <summary>Markup written around the regions when they are joined.</summary>
	public const string SigOpen = "<div class=\"mc-signature\" data-mc-signature=\"1\" data-signature=\"1\">";
	public const string SigRemoved = "<span data-mc-signature=\"none\"></span>";
	public const string QuoteOpen = "<div data-quote=\"1\">";

	/// <summary>
	/// Index one past the `>` ending the tag that starts at `from` (a `<`).
	/// Quoted attribute values are skipped, so a `>` inside one does not end the
	/// tag. Returns the string's end when no `>` follows.
	/// </summary>
	private static int TagEnd(string html, int from)
	{
		// Holds the quote character while inside a quoted value, or '\0' outside one; an unclosed
		// quote runs to the string's end.
		char quote = '\0';
		for (int i = from + 1; i < html.Length; i++)
		{
			char c = html[i];
			// Inside a quoted value only the same quote character ends it, so a `'` within "..."
			// is kept as text.
			if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
			if (c == '"' || c == '\'') { quote = c; continue; }
			if (c == '>') return i + 1;
		}
		return html.Length;
	}

	/// <summary>
	/// A `<` begins markup, not text, only before a letter, `/`, `!` or `?`. So
	/// "1 < 3" and a stray "<" in a message are text, not tags.
	/// </summary>
	private static bool StartsTag(string html, int i) =>
		i < html.Length && (char.IsAsciiLetter(html[i]) || html[i] is '/' or '!' or '?');

	[GeneratedRegex(@"^<([a-zA-Z][^\s/>]*)")]
	private static partial Regex TagName();

	[GeneratedRegex(@"/>$")]
	private static partial Regex SelfClosing();

	/// <summary>
	/// One top-level node of a piece of HTML: where it starts, where it ends
	/// (-1 while only its opening tag has been read), its lowercased tag name
	/// (null for text and comments) and its opening tag.
	/// </summary>
	private record struct TopNode(int Start, int End, string? Tag, string Open);

	/// <summary>
	/// Walk the top-level nodes. An element is visited first with its opening
	/// tag only and then, unless that visit returned true, again with its end.
	/// `visit` may return false to stop walking early. A void element and a
	/// self-closing one have no content and no end tag.
	/// </summary>
	private static void EachTopNode(string html, Func<TopNode, bool?> visit)
	{
		int i = 0;
		while (i < html.Length)
		{
			// A `<` at the last index is text too, since StartsTag is false past the end.
			if (html[i] != '<' || !StartsTag(html, i + 1))
			{
				// Text: up to the next `<` that starts markup (a stray `<` is
				// text, so it stays in here).
				int t = html.IndexOf('<', i + 1);
				while (t >= 0 && !StartsTag(html, t + 1)) t = html.IndexOf('<', t + 1);
				int end = t < 0 ? html.Length : t;
				if (visit(new TopNode(i, end, null, "")) == false) return;
				i = end; continue;
			}

			// A comment is checked before the `!` branch below, so `<!--` ends at `-->` and not at
			// the first `>`, which may sit inside the comment.
			if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
			{
				int close = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
				int end = close < 0 ? html.Length : close + 3;
				if (visit(new TopNode(i, end, null, "")) == false) return;
				i = end; continue;
			}

			// Checking html[i + 1] is in range here, because StartsTag already proved a character
			// follows.
			if (html[i + 1] is '!' or '/' or '?')
			{
				// A bang declaration, an orphan end tag, or a processing
				// instruction: skipped up to the next `>`.
				i = TagEnd(html, i); continue;
			}

			int start = i;
			int openEnd = TagEnd(html, i);
			string open = html[i..openEnd];
			var m = TagName().Match(open);
			// A tag whose name fails the pattern gets the empty name, which is neither void nor
			// raw text, so its content is depth-counted.
			string tag = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
			bool? keep = visit(new TopNode(start, -1, tag, open));
			if (keep == false) return;

			int after = openEnd;
			// The second visit for a void or self-closing element spans only its opening tag.
			if (!Void.Contains(tag) && !SelfClosing().IsMatch(open))
			{
				// Depth-count to this node's close. Inside raw text the only
				// `</` that ends the node is its own element's.
				int depth = 1;
				int t = openEnd;
				string rawClose = RawText.Contains(tag) ? tag : "";
				// ToLowerInvariant keeps the length of the string, so an index found in the
				// lowercased copy is valid in the original.
				string lower = html.ToLowerInvariant();
				while (t < html.Length && depth > 0)
				{
					if (rawClose.Length > 0)
					{
						// Only this element's own close can end its raw body;
						// compare lowercased so `</STYLE>` ends a style. An
						// ordinal search of the lowercased copy, not a char
						// walk with a lowercase call per character.
						int close = lower.IndexOf("</" + rawClose, t, StringComparison.Ordinal);
						// An unclosed raw-text element runs to the end of the document.
						if (close < 0) { t = html.Length; break; }
						t = TagEnd(html, close);
						// Clearing rawClose returns to normal depth counting for any tags after
						// the raw body.
						depth--; rawClose = "";
						continue;
					}

					int lt = html.IndexOf('<', t);
					if (lt < 0) { t = html.Length; break; }
					if (string.CompareOrdinal(html, lt, "<!--", 0, 4) == 0)
					{
						int close = html.IndexOf("-->", lt + 4, StringComparison.Ordinal);
						t = close < 0 ? html.Length : close + 3;
						continue;
					}

					char next = lt + 1 < html.Length ? html[lt + 1] : '\0';
					// End tags are not matched by name: any `</` lowers depth, so a stray end tag
					// inside closes the node early.
					if (next == '/') { depth--; t = TagEnd(html, lt); continue; }
					// After a `<!` or `<?` inside content, scanning goes on one character later
					// and the construct counts as text.
					if (!char.IsAsciiLetter(next)) { t = lt + 1; continue; }  // a stray `<`: text

					int childEnd = TagEnd(html, lt);
					string childOpen = html[lt..childEnd];
					var cm = TagName().Match(childOpen);
					string childTag = cm.Success ? cm.Groups[1].Value.ToLowerInvariant() : "";
					t = childEnd;
					if (!Void.Contains(childTag) && !SelfClosing().IsMatch(childOpen))
					{
						depth++;
						if (RawText.Contains(childTag)) rawClose = childTag;
					}
				}
				i = t;
			}
			else i = after;

			// The end visit is skipped when the opening visit returned true; its result can still
			// stop the walk.
			if (keep != true && visit(new TopNode(start, i, tag, html[start..i])) == false) return;
		}
	}

	/// <summary>
	/// A `data-mc-signature` or `data-signature` attribute on an opening tag.
	/// The match stops at a name boundary so a longer attribute
	/// (`data-signature-id`) does not count.
	/// </summary>
	[GeneratedRegex(@"\sdata-(?:mc-)?signature(?=[\s=>/])", RegexOptions.IgnoreCase)]
	private static partial Regex SignatureAttr();

	/// <summary>
	/// A `data-quote` or `data-mc-tail` attribute on an opening tag, marking a
	/// reply or forward tail.
	/// </summary>
	[GeneratedRegex(@"\sdata-(?:quote|mc-tail)(?=[\s=>/])", RegexOptions.IgnoreCase)]
	private static partial Regex QuoteAttr();

	/// <summary>
	/// A quote marked by class, with no attribute: `mc-quote`, `mc-forward`, or
	/// a Gmail quote (`gmail_quote`). Only the exact class token counts.
	/// </summary>
	[GeneratedRegex(@"\sclass\s*=\s*([""'])(?:(?!\1).)*\b(?:mc-quote|mc-forward|gmail_quote)\b", RegexOptions.IgnoreCase)]
	private static partial Regex QuoteClass();

	/// <summary>
	/// "wrote:" and "forwarded message", the English attribution line that
	/// introduces an untagged quote. Case-insensitive, matched on the
	/// tag-stripped text of the block before the blockquote.
	/// </summary>
	[GeneratedRegex("wrote:|forwarded message", RegexOptions.IgnoreCase)]
	private static partial Regex Attribution();

	/// <summary>
	/// Whether this document holds any signature or quote marker. Without one
	/// the region walk is skipped and the whole document is body.
	/// </summary>
	[GeneratedRegex(@"data-(?:mc-)?signature|data-quote|data-mc-tail|mc-quote|mc-forward|gmail_quote|<blockquote", RegexOptions.IgnoreCase)]
	private static partial Regex AnyMarker();

}
