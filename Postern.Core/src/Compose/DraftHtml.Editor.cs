using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Postern.Core.Compose;

public static partial class DraftHtml
{
	/// <summary>
	/// The body of <paramref name="outer"/>: everything between its opening
	/// tag and its last closing tag.
	/// </summary>
	private static string InnerOf(string outer)
	{
		// For a void or self-closing element the last `</` comes before the opening tag's end,
		// which yields the empty string.
		int open = TagEnd(outer, 0);
		int close = outer.LastIndexOf("</", StringComparison.Ordinal);
		return close < open ? "" : outer[open..close];
	}

	private static string CleanBody(string html)
	{
		string t = html.Trim();
		// An empty or whitespace body and `<p><br></p>` in any spacing all become EmptyBody, so an
		// untouched editor reads as empty.
		return t.Length == 0 || t == EmptyBody || EmptyParagraph().IsMatch(t) ? EmptyBody : t;
	}

	/// <summary>
	/// Divide <paramref name="html"/> into the composer's editable regions:
	/// body, signature and quote. A draft with no marker is all body. In a
	/// reply, a blockquote after an attribution line ("... wrote:") starts
	/// the quote too.
	/// </summary>
	public static DraftParts Split(string html, bool reply = false)
	{
		if (string.IsNullOrWhiteSpace(html))

			return new(EmptyBody, null, "");
		// With no marker the region walk is skipped entirely.
		if (!AnyMarker().IsMatch(html)) return new(CleanBody(html), null, "");

		int bodyEnd = html.Length;
		string? signature = null;
		bool signatureRemoved = false;
		int sigEnd = -1, quoteStart = -1;
		TopNode? prev = null;
		int attributed = -1;

		EachTopNode(html, node =>
		{
			if (node.Tag is null)
			{
				// Only non-blank text is remembered as the block before a blockquote, so
				// whitespace between them does not hide the attribution.
				if (node.End >= 0 && html[node.Start..node.End].Trim().Length > 0) prev = node;
				return null;           // text or a comment: not an element
			}

			if (node.End < 0)
			{
				// Opening tag only: a quote region runs to the end of the
				// document, so the walk stops there.
				if (IsQuoteTag(node.Open)) { quoteStart = node.Start; return false; }
				return null;
			}

			// Only the first signature element counts; a later one stays in the text after it.
			if (sigEnd < 0 && IsSignatureTag(node.Open))
			{
				string inner = InnerOf(html[node.Start..node.End]).Trim();
				// An empty signature element marks a removed signature.
				if (inner.Length > 0) signature = inner; else signatureRemoved = true;
				bodyEnd = node.Start;
				sigEnd = node.End;
				return null;
			}

			// The attribution only counts before any signature and only for the first matching
			// blockquote; the quote then begins at the attribution block, not at the blockquote.
			if (reply && sigEnd < 0 && attributed < 0 && node.Tag == "blockquote"
				&& prev is { End: >= 0 } p && Attribution().IsMatch(Tags().Replace(html[p.Start..p.End], " ")))
				attributed = p.Start;

			prev = node;
			return null;
		});

		string quote = "";
		if (quoteStart >= 0)
		{
			quote = html[quoteStart..].Trim();
			// Without a signature the body ends where the quote begins.
			if (sigEnd < 0)
				bodyEnd = quoteStart;
			else
			{
				// Content between the signature and the quote is kept at the front of the quote,
				// so Join puts it back in the same place.
				string between = html[sigEnd..quoteStart].Trim();
				if (between.Length > 0) quote = between + quote;
			}
		}
		else if (sigEnd >= 0)
		{
			string trailing = html[sigEnd..].Trim();
			// Trailing content after a signature with no marked quote is wrapped in QuoteOpen, so
			// the next Split finds it by its data-quote attribute.
			if (trailing.Length > 0) quote = QuoteOpen + trailing + "</div>";
		}
		else if (attributed >= 0)
		{
			bodyEnd = attributed;
			quote = QuoteOpen + html[attributed..].Trim() + "</div>";
		}

		return new(CleanBody(html[..bodyEnd]), signature, quote, signatureRemoved);
	}

	/// <summary>Inverse of <see cref="Split"/>.</summary>
	public static string Join(DraftParts p) =>
		p.Body + (p.SignatureRemoved ? SigRemoved : p.Signature is { Length: > 0 } s ? SigOpen + s + "</div>" : "") + p.Quote;

	/// <summary>
	/// Whether an opening tag marks a quote region, by attribute or by class.
	/// </summary>
	public static bool IsQuoteTag(string open) =>
		QuoteAttr().IsMatch(open) || QuoteClass().IsMatch(open);

	[GeneratedRegex(@"^<p>\s*<br\s*/?>\s*</p>$", RegexOptions.IgnoreCase)]
	private static partial Regex EmptyParagraph();

	[GeneratedRegex("<[^>]*>")]
	private static partial Regex Tags();

	private static bool IsSignatureTag(string open) => SignatureAttr().IsMatch(open);

	[GeneratedRegex(@"(<img[^>]*?\ssrc="")([^""]+)("")")]
	private static partial Regex ImgSrc();

	/// <summary>
	/// Swap each image's source for the address the map gives it, matched
	/// exactly or with <c>&amp;amp;</c> decoded. An empty map leaves the HTML
	/// as it is and the scan is skipped outright.
	/// </summary>
	public static string MapImageSources(string html, IReadOnlyDictionary<string, string> map)
	{
		if (map.Count == 0) return html;
		return ImgSrc().Replace(html, m =>
		{
			string src = m.Groups[2].Value;
			return map.TryGetValue(src, out string? addr)
				|| map.TryGetValue(src.Replace("&amp;", "&", StringComparison.Ordinal), out addr)
				? m.Groups[1].Value + addr + m.Groups[3].Value : m.Value;
		});
	}

	[GeneratedRegex(@"<(script|style)[^>]*>[\s\S]*?</\1>", RegexOptions.IgnoreCase)]
	private static partial Regex ScriptStyle();

	[GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
	private static partial Regex Br();

	[GeneratedRegex(@"</(p|div|li|h[1-6]|blockquote|tr)>", RegexOptions.IgnoreCase)]
	private static partial Regex BlockEnd();

	[GeneratedRegex(@"<li[^>]*>", RegexOptions.IgnoreCase)]
	private static partial Regex LiOpen();

	[GeneratedRegex(@"\n{3,}")]
	private static partial Regex ManyNewlines();

	/// <summary>
	/// Markup left to plain text: scripts and styles go, block ends and
	/// <c>&lt;br&gt;</c> become newlines, list items get a bullet, the rest of
	/// the tags go, and the common entities decode.
	/// </summary>
	public static string ToText(string html)
	{
		string t = ScriptStyle().Replace(html, "");
		t = Br().Replace(t, "\n");
		t = BlockEnd().Replace(t, "\n");
		t = LiOpen().Replace(t, "• ");
		t = Tags().Replace(t, "");
		// `&amp;` is decoded last, so "&amp;lt;" becomes the literal "&lt;" and not "<".
		t = t.Replace("&nbsp;", " ", StringComparison.Ordinal).Replace("&lt;", "<", StringComparison.Ordinal)
			.Replace("&gt;", ">", StringComparison.Ordinal).Replace("&quot;", "\"", StringComparison.Ordinal)
			.Replace("&#39;", "'", StringComparison.Ordinal).Replace("&amp;", "&", StringComparison.Ordinal);
		// Runs of three or more newlines collapse to one blank line, so stacked block ends give at
		// most one empty line.
		return ManyNewlines().Replace(t, "\n\n").Trim();
	}

	/// <summary>
	/// Plain text into the HTML a draft stores: escaped, each paragraph in its
	/// own <c>&lt;p&gt;</c>, lines within one joined by <c>&lt;br&gt;</c>.
	/// </summary>
	public static string FromText(string text) =>
		string.Concat(Regex.Split(text.Replace("\r\n", "\n", StringComparison.Ordinal), @"\n{2,}")
			.Select(p => "<p>" + Esc(p).Replace("\n", "<br>", StringComparison.Ordinal) + "</p>"));

	/// <summary>
	/// `&amp;` is escaped first; escaping it after `&lt;` would turn "&amp;lt;" into
	/// "&amp;amp;lt;".
	/// </summary>
	internal static string Esc(string s) =>
		s.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal)
			.Replace(">", "&gt;", StringComparison.Ordinal);
}
