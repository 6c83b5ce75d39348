/*
 * Helpers that turn list, mailbox and count data into what the shell shows: empty-state kinds,
 * selection ranges, position text, mailbox labels and weights, folded conversations, thumbnail
 * sizes and preview checks. The class keeps no mutable state; each method works only from its
 * arguments. Several methods share the private IndexOf lookup, the Count tally and the
 * reply-prefix pattern, and PositionOf builds the tuple that PositionText formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Postern.Core.Models;
namespace Postern.Core.State;

public static class ListModel
{
    /// <summary>
    /// Counts only the leading run of pinned rows and stops at the first unpinned one, so a pinned
    /// row later in the list is not counted.
    /// </summary>
    public static int PinnedPrefix<T>(IEnumerable<T> rows, Func<T, bool> isPinned)
    {
        int n = 0;
        foreach (var x in rows) {
            if (!isPinned(x)) break;
            n++;
        }
        return n;
    }

    public static List<(int Index, string Label)> SectionHeaders(int rowCount, int pinned)
    {
        var r = new List<(int, string)>();
        if (pinned <= 0 || rowCount <= 0) return r;
        r.Add((0, "pinned"));
        if (pinned < rowCount) r.Add((pinned + 1, "rest"));
        return r;
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, a list that is not ready is
    /// Loading in any view, and a non-inbox view is Plain before any mailbox status is looked at.
    /// NoMailboxes applies only when no filter is active.
    /// </summary>
    public static EmptyKind EmptyKindFor(string view, string? split, bool ready,
        IReadOnlyList<string> mailboxStatuses, bool filtered)
    {
        if (!ready) return EmptyKind.Loading;
        if (view != "inbox") return EmptyKind.Plain;
        if (mailboxStatuses.Count == 0 && !filtered) return EmptyKind.NoMailboxes;
        if (mailboxStatuses.Any(s => s is "connecting" or "backfilling")) return EmptyKind.Syncing;
        // The Count check keeps All from matching an empty list, so Reconnect needs at least one
        // mailbox, and every mailbox must be in auth_error.
        if (mailboxStatuses.Count > 0 && mailboxStatuses.All(s => s == "auth_error")) return EmptyKind.Reconnect;
        if (!string.IsNullOrEmpty(split)) return EmptyKind.Split;
        if (filtered) return EmptyKind.Filtered;
        return EmptyKind.Zero;
    }

    /// Whole-number percent, rounded half-away-from-zero.
    public static int SyncPercent(IReadOnlyList<Mailbox> mailboxes)
    {
        var live = mailboxes.Where(m => m.Status is "connecting" or "backfilling").ToList();
        if (live.Count == 0) return 0;
        return (int)Math.Round(live.Sum(m => m.Backfill.Progress) / live.Count * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Adds the inclusive range between the anchor and id to a copy of the selection. For example,
    /// with the list [a,b,c,d], anchor d and id b, the range adds b, c and d. If either is not in
    /// the list, only id is added.
    /// </summary>
    public static HashSet<string> ExtendSelection(IReadOnlyList<string> listIds,
        IEnumerable<string> selection, string? anchor, string id)
    {
        var outSet = new HashSet<string>(selection, StringComparer.Ordinal);
        int a = anchor is null ? -1 : IndexOf(listIds, anchor);
        int b = IndexOf(listIds, id);
        if (a < 0 || b < 0) { outSet.Add(id); return outSet; }
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        for (int i = lo; i <= hi; i++) outSet.Add(listIds[i]);
        return outSet;
    }

    /// <summary>
    /// Ordinal equality; returns the first match, or -1.
    /// </summary>
    static int IndexOf(IReadOnlyList<string> list, string id)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] == id) return i;
        return -1;
    }

    /// <summary>
    /// Strips any chain of leading reply or forward markers, such as "Re: Fwd: ", regardless of
    /// case.
    /// </summary>
    static readonly Regex ReplyPrefix = new(@"^\s*((re|fwd?|aw|wg|sv|antw)\s*:\s*)+", RegexOptions.IgnoreCase);

    /// <summary>Domain, else local part, else print the whole.</summary>
    public static Dictionary<string, string> SpectrumNames(IReadOnlyList<Mailbox> mailboxes)
    {
        // Lowercased copies are used for counting, but labels are cut from the original address,
        // so they keep its casing.
        var names = mailboxes.Select(m => m.Email.ToLowerInvariant()).ToList();
        // The domain and local-part tallies count each distinct address once, so the same address
        // added twice does not stop its domain from being unique.
        var byDomain = Count(names.Distinct(StringComparer.Ordinal).Select(Domain));
        var byLocal = Count(names.Distinct(StringComparer.Ordinal).Select(Local));
        var byEmail = Count(names);
        var outMap = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < mailboxes.Count; i++) {
            var n = mailboxes[i].Email;
            string d = byDomain.GetValueOrDefault(Domain(names[i])) == 1 ? Domain(n)
                : byLocal.GetValueOrDefault(Local(names[i])) == 1 ? Local(n)
                : n;
            // The same address on more than one mailbox gets its provider label appended to tell
            // the entries apart.
            if (byEmail.GetValueOrDefault(names[i]) > 1) d = d + " · " + mailboxes[i].ProviderLabel;
            outMap[mailboxes[i].Id] = d;
        }
        return outMap;
    }

    static Dictionary<string, int> Count(IEnumerable<string> keys)
    {
        var m = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var k in keys) m[k] = m.GetValueOrDefault(k) + 1;
        return m;
    }

    /// <summary>
    /// Text with no '@' is its own domain.
    /// </summary>
    static string Domain(string s) => s.Split('@') is { Length: > 1 } p ? p[1] : s;
    static string Local(string s) => s.Split('@')[0];

    /// <summary>Max(unread, total × 0.04) — so the quiet mailbox still gets a legible sliver.</summary>
    public static double SpectrumWeight(int unread, int total)
        => total <= 0 ? 1 : Math.Max(unread, total * 0.04);

    /// <summary>
    /// Returns the next id first, then the previous one; it is empty for an empty id or an id not
    /// in the list.
    /// </summary>
    public static List<string> Neighbours(IReadOnlyList<string> listIds, string id)
    {
        if (string.IsNullOrEmpty(id)) return new List<string>();
        int i = IndexOf(listIds, id);
        if (i < 0) return new List<string>();
        var r = new List<string>();
        if (i + 1 < listIds.Count) r.Add(listIds[i + 1]);
        if (i > 0) r.Add(listIds[i - 1]);
        return r;
    }

    public static int? ViewTotal(string view, string split, string mailbox, Counts? counts, int loaded, bool complete)
    {
        // Once the list is complete, the loaded count is exact, so counts are not consulted.
        if (complete) return loaded;
        // Counts cover whole views, so a single-mailbox filter has no known total.
        if (counts is null || !string.IsNullOrEmpty(mailbox)) return null;
        if (view == "inbox" && !string.IsNullOrEmpty(split)) return counts.Splits.GetValueOrDefault(split)?.Total;
        // "tag:work" looks up the tag "work".
        if (view.StartsWith("tag:", StringComparison.Ordinal)) return counts.Tags.GetValueOrDefault(view[4..])?.Total;
        return counts.Views.GetValueOrDefault(view)?.Total;
    }

    /// <summary>(index+1, total, more), or null when the list is empty or the index is negative.</summary>
    public static (int Index, int Total, bool More)? PositionOf(int index, int loaded, int? total, bool complete)
    {
        if (index < 0 || loaded <= 0) return null;
        // A known total of at least the loaded count wins. For total 120, loaded 50 and index 0,
        // the result is (1, 120, false). Without a total, an incomplete list gives (1, 50, true),
        // which PositionText renders as "1 of 50+".
        if (total is int t && t >= loaded) return (index + 1, t, false);
        return (index + 1, loaded, !complete);
    }

    public static string PositionText((int Index, int Total, bool More) p, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        return p.Index.ToString("N0", culture) + " of " + p.Total.ToString("N0", culture) + (p.More ? "+" : "");
    }

    static string BareSubject(string? s) => ReplyPrefix.Replace(s ?? "", "").Trim().ToLowerInvariant();

    /// <summary>
    /// A known draft decides by thread id alone. Otherwise the bare subjects must match, so "Re:
    /// Hello" belongs to "hello", and empty subjects never match.
    /// </summary>
    public static bool ReplyBelongsTo(string? outboxSubject, bool draftKnown, string? draftThreadId, string threadId, string? threadSubject)
    {
        if (draftKnown) return draftThreadId == threadId;
        var s = BareSubject(outboxSubject);
        return s.Length > 0 && s == BareSubject(threadSubject);
    }

    public readonly record struct FoldEntry(int Index, int More)
    {
        public bool IsMore => More > 0;
    }

    /// <summary>A run of three or more consecutive collapsed rows keeps its first row and folds the rest into one "N earlier messages" entry. The last row is always shown. <paramref name="showAll"/> returns every index.</summary>
    public static List<FoldEntry> Fold(IReadOnlyList<bool> collapsed, bool showAll)
    {
        var o = new List<FoldEntry>();
        var run = new List<int>();
        // Closes the current run of collapsed indices. For the rows [T,T,T,T,F], the run 0–3
        // becomes (0,0) and (-1,3), followed by (4,0). A run of one or two rows, or any run with
        // showAll set, emits every index.
        void Flush()
        {
            if (run.Count >= 3 && !showAll) {
                o.Add(new FoldEntry(run[0], 0));
                o.Add(new FoldEntry(-1, run.Count - 1));
            } else {
                o.AddRange(run.Select(i => new FoldEntry(i, 0)));
            }
            run.Clear();
        }
        for (int i = 0; i < collapsed.Count; i++) {
            // The last row is never added to a run, so it always appears as its own entry.
            if (collapsed[i] && i != collapsed.Count - 1) run.Add(i);
            else { Flush(); o.Add(new FoldEntry(i, 0)); }
        }
        Flush();
        return o;
    }

    public static string EarlierText(int n)
        => n == 1 ? "1 earlier message"
                  : n.ToString("N0", CultureInfo.CurrentCulture) + " earlier messages";

    /// <summary>Thumbnails are requested at a fixed ladder of sizes; the needed pixel size is snapped up to the next step.</summary>
    public static readonly int[] ThumbSizes = { 64, 128, 256, 512, 1024 };

    /// <summary>
    /// A scale below 1, or one that is not finite, is treated as 1. For px 100 at scale 2, need is
    /// 200, which snaps up to 256.
    /// </summary>
    public static int ThumbSize(double px, double scale = 1)
    {
        double s = double.IsFinite(scale) ? Math.Max(1, scale) : 1;
        double need = Math.Ceiling(Math.Max(1, px) * s);
        foreach (var q in ThumbSizes)
            if (q >= need) return q;
        // Requests larger than the top step are capped at 1024.
        return 1024;
    }

    /// <summary>The largest attachment the app previews itself; a larger one is opened or saved.</summary>
    public const int PreviewMaxBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Whether an attachment's content can be previewed in the app: small enough, and a PNG
    /// picture or text (a text type, or content with no control characters but whitespace).
    /// </summary>
    public static bool Previewable(string? mimeType, string? fileName, string? text, byte[] raw)
    {
        // An empty attachment, or one over the 5 MiB limit, is never previewed.
        if (raw.Length == 0 || raw.Length > PreviewMaxBytes) return false;
        if (System.IO.Path.GetExtension(fileName ?? "").StartsWith(".png", StringComparison.Ordinal)) return true;
        // Without decoded text, only the .png check can allow a preview.
        if (text is null) return false;
        return (mimeType ?? "").StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || text.All(c => !char.IsControl(c) || char.IsWhiteSpace(c));
    }
}
