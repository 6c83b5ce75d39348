namespace Postern.Core.Compose;

using System.Text.RegularExpressions;
using Postern.Core.Models;

/// <summary>
/// Parse, validate and format email addresses, plus the list-field splitter and the
/// mailto: link decoder — all pure, so both the draft editor and tests can use them.
/// </summary>
public static partial class Addresses
{
    /// <summary>
    /// Requires one "@" and a dot after it, with no whitespace, brackets, quotes or separators in
    /// either part.
    /// </summary>
    [GeneratedRegex(@"^[^\s@<>(),;:""\[\]]+@[^\s@<>(),;:""\[\]]+\.[^\s@<>(),;:""\[\]]+$")]
    private static partial Regex EmailRe();

    /// <summary>
    /// Greedy first group makes the match take the last angle-bracket pair; Singleline lets a name
    /// span lines.
    /// </summary>
    [GeneratedRegex(@"^(.*)<([^<>]+)>\s*$", RegexOptions.Singleline)]
    private static partial Regex Angle();

    [GeneratedRegex(@"[\"",;:<>@()\[\]\\]")]
    private static partial Regex NeedsQuotes();

    public static bool IsValidEmail(string email) => EmailRe().IsMatch(email.Trim());

    /// <summary>'Name &lt;email@x&gt;', or just the email when there's no usable name.</summary>
    public static string Format(Address a)
    {
        // A name equal to the email adds nothing, so the bare email is used.
        if (string.IsNullOrEmpty(a.Name) || a.Name == a.Email) return a.Email;
        // Backslashes are escaped before quotes so the added quote escapes are not doubled.
        var name = NeedsQuotes().IsMatch(a.Name)
            ? "\"" + a.Name.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal) + "\""
            : a.Name;
        return name + " <" + a.Email + ">";
    }

    /// <summary>
    /// Parse one 'Name &lt;email&gt;' or bare entry. Null when there is no valid email in the
    /// input.
    /// </summary>
    public static Address? Parse(string input)
    {
        var text = input.Trim();
        if (text.Length == 0) return null;
        var m = Angle().Match(text);
        if (m.Success)
        {
            var email = m.Groups[2].Value.Trim();
            if (!IsValidEmail(email)) return null;
            var name = m.Groups[1].Value.Trim();
            // Only a name wrapped in quotes is unescaped; \" and \\ become " and \.
            if (name.Length >= 2 && name[0] == '"' && name[^1] == '"')
                name = Regex.Replace(name[1..^1], @"\\([""\\])", "$1");
            return name.Length > 0 ? new Address { Name = name, Email = email } : new Address { Email = email };
        }
        // Accepts a pasted "mailto:" prefix on a bare entry.
        var bare = text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            ? text[7..]
            : text;
        return IsValidEmail(bare) ? new Address { Email = bare } : null;
    }

    /// <summary>Split a 'To'/'Cc'/'Bcc' box into raw entries — quote-aware.</summary>
    public static List<string> SplitList(string input)
    {
        List<string> entries = [];
        var cur = new System.Text.StringBuilder();
        bool inQuotes = false;
        int angleDepth = 0;
        for (int i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            // A quote directly after a backslash is literal and does not toggle quoting.
            if (ch == '"' && !(i > 0 && input[i - 1] == '\\'))
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes)
            {
                if (ch == '<') angleDepth++;
                else if (ch == '>') angleDepth = Math.Max(0, angleDepth - 1);
            }
            if (!inQuotes && angleDepth == 0 && ch is '\n' or ',' or ';')
            {
                // Blank entries from doubled separators are dropped.
                if (cur.ToString().Trim().Length > 0) entries.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else cur.Append(ch);
        }
        if (cur.ToString().Trim().Length > 0) entries.Add(cur.ToString().Trim());
        return entries;
    }

    public static (List<Address> addrs, List<string> bad) ParseList(string input)
    {
        List<Address> addrs = [];
        List<string> bad = [];
        foreach (var e in SplitList(input))
        {
            var p = Parse(e);
            // Unparseable entries are returned so the editor can flag them rather than lose them.
            if (p is not null) addrs.Add(p);
            else bad.Add(e);
        }
        return (addrs, bad);
    }

    /// <summary>Dedupe by email, case-insensitively, first occurrence wins.</summary>
    public static List<Address> Dedupe(IEnumerable<Address> list)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for a repeat, so later duplicates are filtered in order.
        return list.Where(a => seen.Add(a.Email)).ToList();
    }

    // ---- mailto: ----

    /// <summary>Percent-decode. Keeps a literal '+' unless <paramref name="plusIsSpace"/> is set.</summary>
    private static string Decode(string s, bool plusIsSpace = false)
    {
        try
        {
            // '+' is turned into %20 before unescaping so it decodes as a space.
            return Uri.UnescapeDataString(plusIsSpace ? s.Replace("+", "%20", StringComparison.Ordinal) : s);
        }
        catch (UriFormatException)
        {
            // Malformed escapes leave the text undecoded rather than failing the whole link.
            return s;
        }
    }

    public sealed record MailtoParts(
        List<Address> To,
        List<Address> Cc,
        List<Address> Bcc,
        string Subject,
        string Body,
        string? InReplyTo);

    /// <summary>
    /// Parse a mailto: URL: the path is a to list, query parameters add to the same
    /// fields, '+' reads as a space in 'subject' and 'body', and 'body' line breaks become '\n'.
    /// </summary>
    public static MailtoParts? ParseMailto(string url)
    {
        var u = url.Trim();
        if (!u.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = u[7..];
        var q = rest.IndexOf('?');
        var path = q >= 0 ? rest[..q] : rest;
        var query = q >= 0 ? rest[(q + 1)..] : "";
        List<Address> to = [], cc = [], bcc = [];
        var subject = "";
        var body = "";
        string? inReplyTo = null;
        // Path recipients are percent-decoded as a whole list; invalid entries are dropped.
        if (path.Length > 0 && ParseList(Decode(path)) is { addrs: var pathAddrs }) to.AddRange(pathAddrs);
        foreach (var pair in query.Split('&'))
        {
            if (pair.Length == 0) continue;
            var eq = pair.IndexOf('=');
            // Keys compare case-insensitively; a pair without '=' gets an empty value.
            var key = Decode(eq >= 0 ? pair[..eq] : pair).ToLowerInvariant();
            var val = Decode(eq >= 0 ? pair[(eq + 1)..] : "", key is "subject" or "body");
            switch (key)
            {
                case "to":
                    // Repeated "to", "cc" or "bcc" parameters append, while "subject", "body" and
                    // "in-reply-to" keep the last.
                    to.AddRange(ParseList(val).addrs);
                    break;
                case "cc":
                    cc.AddRange(ParseList(val).addrs);
                    break;
                case "bcc":
                    bcc.AddRange(ParseList(val).addrs);
                    break;
                case "subject":
                    subject = val;
                    break;
                case "body":
                    body = val.Replace("\r\n", "\n", StringComparison.Ordinal);
                    break;
                case "in-reply-to":
                    inReplyTo = val;
                    break;
            }
        }
        return new MailtoParts(to, cc, bcc, subject, body, inReplyTo);
    }
}
