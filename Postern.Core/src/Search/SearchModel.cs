/*
 * Turns a typed mail search query into lowercase terms for highlighting and splits text into
 * highlighted and plain runs. It also suggests operators for the token under the caret, merges
 * those with server suggestions, keeps a short recent-query list and prefixes a per-view scope to
 * a query. SearchTerms produces the list that HighlightParts matches, and HighlightRanges turns
 * those parts into offsets. CurrentToken locates the caret token for both ReplaceCurrentToken and
 * LocalSuggestions.
 */
namespace Postern.Core.Search;

using System.Text.RegularExpressions;

/// <summary>
/// Insert is the text put into the query, and Merge deduplicates on it; Kind "recent" is treated
/// specially by Completes.
/// </summary>
public sealed record SearchSuggestion(string Kind, string Label, string Insert)
{
    public override string ToString() => Label;
}

public static partial class SearchModel
{
    /// <summary>
    /// Drops negated tokens, empty values, keyed tokens whose key is not from/to/cc/subject, and
    /// bare and/or. It then strips parentheses at the ends and a leading @, discards results under
    /// two characters, and keeps the first copy of each lowercased value. Example: from:"Ann Lee"
    /// -spam (report) or x gives "ann lee" and "report".
    /// </summary>
    public static List<string> SearchTerms(string q)
    {
        if (string.IsNullOrEmpty(q)) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var terms = new List<string>();
        foreach (Match tok in TermToken().Matches(q))
        {
            bool negated = tok.Groups[1].Value == "-";
            string? key = tok.Groups[2].Success ? tok.Groups[2].Value.ToLowerInvariant() : null;
            // Group 3 is a quoted value and group 4 a bare run; exactly one of them matched.
            string value = (tok.Groups[3].Success ? tok.Groups[3].Value : tok.Groups[4].Value).Trim();
            if (negated || value.Length == 0) continue;
            if (key != null && !ValueOperators.Contains(key)) continue;
            if (key == null && AndOr().IsMatch(value)) continue;
            value = Parens().Replace(value, "");
            if (value.StartsWith('@')) value = value[1..];
            if (value.Length < 2) continue;
            string lower = value.ToLowerInvariant();
            if (seen.Add(lower)) terms.Add(lower);
        }
        // Longest first, so HighlightParts prefers the longer term when two terms start at the
        // same spot.
        return terms.OrderByDescending(t => t.Length).ToList();
    }

    /// <summary>
    /// Repeatedly takes the earliest match of any term at or after i, emits the plain gap before it
    /// and then the hit, and resumes after the hit, so hits never overlap. Example: "Report Q3"
    /// with ["report"] gives ("Report", hit) then (" Q3", plain).
    /// </summary>
    public static List<TextPart> HighlightParts(string text, IReadOnlyList<string> terms)
    {
        if (string.IsNullOrEmpty(text) || terms.Count == 0)
            return [new TextPart(text ?? "", false)];
        string lower = text.ToLowerInvariant();
        var parts = new List<TextPart>();
        int i = 0;
        while (i < text.Length)
        {
            int best = -1, blen = 0;
            foreach (string t in terms)
            {
                if (t.Length == 0) continue;
                int j = lower.IndexOf(t, i, StringComparison.Ordinal);
                // The strict less-than keeps the earlier term in the list when two terms tie on
                // position.
                if (j >= 0 && (best < 0 || j < best)) { best = j; blen = t.Length; }
            }
            if (best < 0) break;
            if (best > i) parts.Add(new TextPart(text[i..best], false));
            parts.Add(new TextPart(text.Substring(best, blen), true));
            i = best + blen;
        }
        if (i < text.Length) parts.Add(new TextPart(text[i..], false));
        return parts.Count > 0 ? parts : [new TextPart(text, false)];
    }

    /// <summary>
    /// Offsets are running sums of part lengths; for the example above this yields a single range
    /// (0, 6).
    /// </summary>
    public static List<(int Start, int Length)> HighlightRanges(string text, IReadOnlyList<string> terms)
    {
        var r = new List<(int, int)>();
        int pos = 0;
        foreach (var p in HighlightParts(text, terms))
        {
            if (p.Hit) r.Add((pos, p.Text.Length));
            pos += p.Text.Length;
        }
        return r;
    }

    /// <summary>
    /// Group 1 is an optional minus, group 2 an optional key before the colon, then either a quoted
    /// or a whitespace-free value.
    /// </summary>
    [GeneratedRegex(@"(-?)(?:([a-z_]+):)?(?:""([^""]*)""|(\S+))", RegexOptions.IgnoreCase)]
    private static partial Regex TermToken();
    [GeneratedRegex(@"^(or|and)$", RegexOptions.IgnoreCase)] private static partial Regex AndOr();
    [GeneratedRegex(@"^[()]+|[()]+$")] private static partial Regex Parens();

    // ---- Local suggestions (never wait on the server) ----
    private static readonly HashSet<string> ValueOperators =
        ["from", "to", "cc", "subject"];
    /// <summary>
    /// Order matters, because LocalSuggestions offers only the first four keys that match the
    /// prefix.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Example, string Hint)> Operators =
    [
        ("from:", "from:alice", "Sender name or address"),
        ("to:", "to:me@example.com", "Recipient"),
        ("cc:", "cc:bob", "Copied recipient"),
        ("subject:", "subject:invoice", "Words in the subject"),
        ("has:attachment", "has:attachment", "Has attachments"),
        ("has:invite", "has:invite", "Calendar invitations"),
        ("has:link", "has:link", "Contains links"),
        ("filename:", "filename:pdf", "Attachment name or type"),
        ("is:unread", "is:unread", "Unread conversations"),
        ("is:starred", "is:starred", "Starred conversations"),
        ("is:vip", "is:vip", "From VIPs"),
        ("is:snoozed", "is:snoozed", "Snoozed conversations"),
        ("is:pinned", "is:pinned", "Pinned conversations"),
        ("in:", "in:archive", "inbox, sent, archive, trash, spam, drafts, all or a folder"),
        ("mailbox:", "mailbox:me@work.com", "One mailbox"),
        ("space:", "space:Work", "One space"),
        ("tag:", "tag:Clients", "Tagged conversations"),
        ("category:", "category:newsletters", "people, notifications or newsletters"),
        ("after:", "after:2026-01-01", "Sent after a date"),
        ("before:", "before:2026-01-31", "Sent before a date"),
        ("newer_than:", "newer_than:7d", "Within a period (d, w, m, y)"),
        ("older_than:", "older_than:1y", "Older than a period"),
        ("larger:", "larger:5M", "Bigger than a size"),
        ("smaller:", "smaller:100K", "Smaller than a size"),
        ("list:", "list:news.example.com", "Mailing list"),
    ];

    /// <summary>The whitespace-delimited chunk the caret sits in - quoted runs
    /// count as one, so "Quarterly report caf" is a single token.</summary>
    public static (int Start, string Text) CurrentToken(string q, int? caret = null)
    {
        // The first loop counts quotes before the caret to learn whether it sits inside a quoted
        // run. Walking back, a space ends the token only outside quotes. For from:"Quarterly rep
        // with the caret at the end, the walk reaches index 0.
        int pos = Math.Clamp(caret ?? q.Length, 0, q.Length);
        int start = pos, i = 0;
        bool quoted = false;
        for (; i < pos; i++) if (q[i] == '"') quoted = !quoted;
        for (; start > 0; start--)
        {
            char prev = q[start - 1];
            if (!quoted && char.IsWhiteSpace(prev)) break;
            if (prev == '"') quoted = !quoted;
        }
        return (start, q[start..pos]);
    }

    /// <summary>Replaces the token the caret is in (and anything after it up to
    /// the next space) with the chosen insert, leaving the caret at its end.</summary>
    public static string ReplaceCurrentToken(string q, string insert, int? caret = null)
    {
        int pos = Math.Clamp(caret ?? q.Length, 0, q.Length);
        int start = CurrentToken(q, pos).Start;
        string head = q[..start];
        // Also removes the rest of the word to the right of the caret, so replacing mid-word does
        // not leave a fragment behind.
        string tail = NonSpacePrefix().Replace(q[pos..], "", 1);
        // A key ending in a colon gets no trailing space, so the user can type its value at once,
        // as in "sub" becoming "subject:".
        string sep = insert.EndsWith(':') ? "" : " ";
        return head + insert + sep + tail.TrimStart();
    }

    public static List<SearchSuggestion> LocalSuggestions(string value)
    {
        string word = CurrentToken(value).Text;
        // A token that already has a colon is taking a value, so no operator is suggested for it.
        if (word.Length == 0 || word.Contains(':')) return [];
        string lower = word.ToLowerInvariant();
        // An exact match is excluded, because suggesting what was already typed adds nothing.
        return Operators.Where(o => o.Key.StartsWith(lower, StringComparison.Ordinal) && o.Key != lower)
            .Take(4)
            .Select(o => new SearchSuggestion("operator", o.Key + "  " + o.Hint, o.Key))
            .ToList();
    }

    /// <summary>Local hits first; server hits fill the gaps, deduplicated.</summary>
    public static List<SearchSuggestion> Merge(IReadOnlyList<SearchSuggestion> local, IEnumerable<SearchSuggestion> server)
    {
        var seen = local.Select(l => l.Insert).ToHashSet(StringComparer.Ordinal);
        // The set starts with the local inserts, and Add returns false for repeats. This drops
        // server items that duplicate local ones or each other, and the result is capped at eight.
        return local.Concat(server.Where(s => seen.Add(s.Insert))).Take(8).ToList();
    }

    /// <summary>An operator waits for its value; everything else is a complete search.</summary>
    public static bool Completes(SearchSuggestion s) =>
        s.Kind == "recent" || !s.Insert.TrimEnd().EndsWith(':');

    /// <summary>
    /// Moves q to the front, removes its older copies by exact comparison and keeps six entries.
    /// </summary>
    public static List<string> Remember(IEnumerable<string> recent, string q) =>
        new[] { q }.Concat(recent.Where(x => x != q)).Take(6).ToList();

    // ---- Per-view scopes ----
    public static string SearchScope(string view) => view switch
    {
        "sent" or "spam" or "archive" or "trash" => "in:" + view,
        "drafts" => "in:drafts",
        "starred" => "is:starred",
        "snoozed" => "is:snoozed",
        _ when view.StartsWith("folder:", StringComparison.Ordinal) => "in:" + Quote(view["folder:".Length..]),
        _ when view.StartsWith("tag:", StringComparison.Ordinal) => "tag:" + Quote(view["tag:".Length..]),
        _ => "",
    };

    /// <summary>
    /// The "search" view never gets a scope. Example: "invoice" in view folder:My Stuff becomes
    /// in:"My Stuff" invoice.
    /// </summary>
    public static string ScopedQuery(string typed, string view, string? scopeOverride = null)
    {
        string q = typed.Trim();
        string scope = view == "search" ? "" : (scopeOverride ?? SearchScope(view));
        // The scope is skipped when the query already names a place, such as in:, is:, tag:,
        // mailbox: or space:, even when negated.
        return q.Length == 0 || scope.Length == 0 || PlaceOperator().IsMatch(q) ? q : scope + " " + q;
    }

    /// <summary>Quotes a value for a filter or search, backslash-escaping the quote.</summary>
    public static string Quote(string v) =>
        v.Any(c => char.IsWhiteSpace(c) || c == '"') ? "\"" + v.Replace("\"", "\\\"") + "\"" : v;

    [GeneratedRegex(@"^\S*")] private static partial Regex NonSpacePrefix();
    [GeneratedRegex(@"(^|\s)-?(in|is|tag|mailbox|space):\S", RegexOptions.IgnoreCase)]
    private static partial Regex PlaceOperator();
}
