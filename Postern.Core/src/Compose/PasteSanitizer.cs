using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Postern.Core.Compose;

/// <summary>
/// Allow-list <see href="https://mdn.io/HTML/Element">HTML5</see> sanitizer for
/// rich-text paste in compose: the one element+attribute set the editors accept,
/// everything else normalized down to it.
/// </summary>
public static partial class PasteSanitizer
{
	private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
	{
		"p", "br", "div", "span",
		"b", "strong", "i", "em", "u", "s", "strike", "del", "sub", "sup",
		"ul", "ol", "li", "blockquote", "pre", "code",
		"h1", "h2", "h3", "h4", "h5", "h6", "hr",
		"a", "img",
		"table", "thead", "tbody", "tfoot", "tr", "td", "th",
	};

	// Content is dropped entirely (not kept unwrapped) for these elements — an
	// element's whole subtree can be code, and unwrapping would leak its source as
	// text, which a paste could later mail.
	private static readonly HashSet<string> DropWithContent = new(StringComparer.Ordinal)
	{
		"script", "style", "head", "title", "iframe", "frame", "frameset",
		"object", "embed", "applet", "template", "noscript",
		"svg", "math", "xml",
		"form", "button", "select", "textarea", "input",
		"canvas", "audio", "video", "meta", "link", "base",
	};

	private static readonly Dictionary<string, string[]> Attributes =
		new(StringComparer.Ordinal)
		{
			["a"] = ["href"],
			["img"] = ["src", "alt", "width", "height"],
			["td"] = ["colspan", "rowspan"],
			["th"] = ["colspan", "rowspan"],
			["ol"] = ["start"],
		};

	// Void elements never get a close tag, no matter what rewritten input claims.
	private static readonly HashSet<string> Void =
		new(StringComparer.Ordinal) { "br", "hr", "img" };

	/// <summary>
	/// Comments, CDATA, doctype-like declarations and processing instructions are removed first. An
	/// unclosed comment runs to the end of the input, so nothing after it survives.
	/// </summary>
	[GeneratedRegex(@"<!--[\s\S]*?(-->|$)|<!\[CDATA\[[\s\S]*?\]\]>|<![^>]*>|<\?[^>]*>")]
	private static partial Regex Comments();

	// Tags: optional "/", the name, and the raw attribute text up to the first ">"
	// that is not inside a quoted value. An unterminated tag is not matched and
	// stays escaped text.
	[GeneratedRegex("<(/?)([a-zA-Z][a-zA-Z0-9:_-]*)((?:[^>\"']|\"[^\"]*\"|'[^']*')*)>")]
	private static partial Regex Tag();

	// One attribute: name, optional value (double-, single-, or un-quoted). Entities
	// are decoded and the value re-encoded on output, so what survives the trip is
	// what the browser parsed — never the source's spelling.
	[GeneratedRegex("([a-zA-Z_:][-a-zA-Z0-9_:.]*)(?:\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s\"'>]+)))?")]
	private static partial Regex Attr();

	[GeneratedRegex(@"^\d{1,4}$")]
	private static partial Regex Number();

	public static string Sanitize(string? html)
	{
		if (string.IsNullOrEmpty(html))
			return "";
		// Removing these first stops a tag hidden inside a comment from matching as markup.
		var source = Comments().Replace(html, "");
		var o = new StringBuilder(source.Length);
		var cursor = 0;
		string? skipped = null; // the tag whose subtree is being dropped
		var skipDepth = 0;
		// Text between tags is escaped; tags are rebuilt from allow-listed parts only.
		foreach (Match m in Tag().Matches(source))
		{
			// Inside a dropped subtree, the text is discarded as well.
			if (skipped is null)
				AppendText(o, source[cursor..m.Index]);
			cursor = m.Index + m.Length;

			var close = m.Groups[1].Value == "/";
			var name = m.Groups[2].Value.ToLowerInvariant();
			// A prefixed name ("img:foo", "svg:image") is not HTML-namespace
			// markup; its tag is dropped.
			if (name.Contains(':'))
				name = "";
			// Only tags with the same name as the skipped root change the depth. For example, in
			// <svg><svg></svg></svg>, skipping ends at the second close.
			if (skipped is not null)
			{
				// Nesting is counted; a self-closed tag opens nothing.
				if (name == skipped)
				{
					if (close)
					{
						skipDepth--;
					}
					else if (!m.Value.EndsWith("/>", StringComparison.Ordinal))
					{
						skipDepth++;
					}
					if (skipDepth == 0)
						skipped = null;
				}
			}
			else if (DropWithContent.Contains(name))
			{
				// A void element is dropped on its own and opens no subtree.
				var open = !close && !m.Value.EndsWith("/>", StringComparison.Ordinal);
				// Without this, a void tag like <meta> would open a subtree that never closes and
				// swallow the rest of the paste.
				if (open && name is "meta" or "link" or "base" or "input")
					open = false; // void, never an open tag
				if (open)
				{
					skipped = name;
					skipDepth = 1;
				}
			}
			else if (Allowed.Contains(name))
			{
				if (close)
				{
					// Close tags for void elements are discarded rather than emitted.
					if (!Void.Contains(name))
						o.Append("</").Append(name).Append('>');
				}
				else
				{
					var attrs = new StringBuilder();
					// Elements with no attribute list come out bare, with every attribute dropped.
					var keptNames = Attributes.TryGetValue(name, out var keep)
						? AppendAttributes(attrs, m.Groups[3].Value, keep)
						: [];
					// An image with no safe source is not a blank image: bare <img>
					// means src defaults to the current document's URL, which would
					// both leak and later load against whatever that page is.
					if (name == "img" && !keptNames.Contains("src"))
						continue;
					o.Append('<').Append(name).Append(attrs).Append('>');
				}
			}
			// Everything else — unknown and phrasing elements alike — is dropped as a
			// tag; nobody needs an office document's custom tags in compose HTML.
		}
		// When a dropped subtree is still open at the end, its trailing text is discarded too.
		if (skipped is null)
			AppendText(o, source[cursor..]);
		// Trimming removes whitespace left behind by dropped tags at either end.
		return o.ToString().Trim();
	}

	private static void AppendText(StringBuilder o, string text) =>
		o.Append(text.Replace("<", "&lt;", StringComparison.Ordinal));

	// Re-emit only named, known-safe attributes, in source order, names
	// lowercased (attributes are case-insensitive; output must not differ from
	// an equivalent allowed input merely by spelling), URL values vetted, all
	// other values encoded. Returns the names actually kept.
	private static HashSet<string> AppendAttributes(
		StringBuilder o, string raw, string[] keep)
	{
		var kept = new HashSet<string>(StringComparer.Ordinal);
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (Match m in Attr().Matches(raw))
		{
			var attr = m.Groups[1].Value.ToLowerInvariant();
			// The first occurrence wins. A repeated attribute is ignored, whatever its case.
			if (!keep.Contains(attr) || !names.Add(attr))
				continue; // unlisted, or a second spelling of one already seen
			// The value is decoded before vetting, so an entity-spelled scheme is checked in its
			// real form.
			var value = WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value
				: m.Groups[3].Success ? m.Groups[3].Value
				: m.Groups[4].Value).Trim();
			switch (attr)
			{
				case "href" when !IsSafeLink(value):
				case "src" when !IsSafeImage(value):
				// Numeric attributes accept one to four digits, so 0 through 9999.
				case "width" or "height" or "colspan" or "rowspan" or "start"
					when !Number().IsMatch(value):
					continue;
			}
			// The value is re-encoded here, so quotes in it cannot end the attribute.
			o.Append(' ').Append(attr).Append("=\"").Append(WebUtility.HtmlEncode(value)).Append('"');
			kept.Add(attr);
		}
		return kept;
	}

	/// <summary>A link target worth offering: web, mail, or a call.</summary>
	public static bool IsSafeLink(string href)
	{
		var trimmed = href.Trim();
		return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			|| trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
			|| trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
			|| trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase);
	}

	public static bool IsSafeImage(string src)
	{
		var trimmed = src.Trim();
		// SVG data URLs are excluded because SVG can carry script. Other data:image types are
		// allowed.
		return trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
			|| trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			|| (trimmed.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
				&& !trimmed.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase));
	}
}
