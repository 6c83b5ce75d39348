using System.Text.Json.Nodes;

namespace Postern.Core.Settings;

/// <summary>The Senders screen's screening badge: `allow` or `block` for a sender with a decision on file, null otherwise.</summary>
public static class SenderModel
{
    public sealed record Change(string Kind, bool On = false, string? Decision = null);

    /// <summary>
    /// Any other screening value, including a missing one, gives no badge.
    /// </summary>
    public static string? ScreenDecision(JsonObject s) => RuleModel.Str(s, "screening") switch
    {
        "allowed" => "allow", "blocked" => "block", _ => null,
    };

    /// <summary>Anything about a sender that says what to do with them — the Senders screen filters the full sender list by this.</summary>
    public static bool HasSetting(JsonObject s) =>
        RuleModel.Bool(s, "vip", false) || RuleModel.Bool(s, "blocked", false) || RuleModel.Bool(s, "allowImages", false) || ScreenDecision(s) != null;

    public static bool MatchesFilter(JsonObject s, string filter) => filter switch
    {
        "vip" => RuleModel.Bool(s, "vip", false),
        "blocked" => RuleModel.Bool(s, "blocked", false),
        "images" => RuleModel.Bool(s, "allowImages", false),
        "screened" => ScreenDecision(s) != null,
        _ => true,
    };

    /// <summary>
    /// Every space-separated word must appear in the email, ignoring case. An empty query matches
    /// every sender.
    /// </summary>
    public static bool MatchesQuery(JsonObject s, string query) =>
        query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(RuleModel.Str(s, "email").ToLowerInvariant().Contains);

    /// <param name="keep">Sender ids the operator has clicked or expanded this session — a row with no setting stays visible once
    /// you've opened it, since its editor is right there and disappearing each tab change makes it look like it did nothing.</param>
    public static List<JsonObject> Visible(IEnumerable<JsonObject> all, string query = "", string filter = "all",
        IReadOnlySet<string>? keep = null) =>
        all.Where(s => (HasSetting(s) || (keep?.Contains(RuleModel.Str(s, "id")) ?? false))
            && MatchesFilter(s, filter) && MatchesQuery(s, query))
            .OrderBy(s => RuleModel.Str(s, "email"), StringComparer.OrdinalIgnoreCase).ThenBy(s => RuleModel.Str(s, "id"), StringComparer.Ordinal).ToList();

    public static readonly string[] Filters = ["all", "vip", "blocked", "images", "screened"];

    public static Dictionary<string, int> Counts(IEnumerable<JsonObject> all)
    {
        // Every filter starts at zero, so each key exists even with no senders.
        var counts = Filters.ToDictionary(f => f, _ => 0);
        foreach (var s in all.Where(HasSetting))
        {
            // A sender can count toward several filters, so the per-filter counts may add up to
            // more than "all".
            counts["all"]++;
            if (RuleModel.Bool(s, "vip", false)) counts["vip"]++;
            if (RuleModel.Bool(s, "blocked", false)) counts["blocked"]++;
            if (RuleModel.Bool(s, "allowImages", false)) counts["images"]++;
            if (ScreenDecision(s) != null) counts["screened"]++;
        }
        return counts;
    }

    /// <summary>A past tense, so a confirmation reads as something that has happened — the op already has by the time you see it.</summary>
    public static string Message(Change c, string email) => (c.Kind switch
    {
        "vip" => c.On ? "{email} is now a VIP" : "{email} is no longer a VIP",
        "blocked" => c.On ? "Blocked {email}. Their mail goes to Spam from now on." : "Unblocked {email}. Their mail comes to your Inbox again.",
        "images" => c.On ? "Images from {email} are always shown" : "Images from {email} are no longer shown by themselves",
        _ => c.Decision == "allow" ? "{email} can reach your Inbox" : "{email} is screened out",
    }).Replace("{email}", email, StringComparison.Ordinal);

    /// <summary>
    /// The undo restores the flag as it was before, not the opposite of c.On. Undoing a change that
    /// altered nothing therefore writes the same value again.
    /// </summary>
    public static Change? Inverse(Change c, JsonObject before) => c.Kind switch
    {
        "vip" => new("vip", RuleModel.Bool(before, "vip", false)),
        "blocked" => new("blocked", RuleModel.Bool(before, "blocked", false)),
        "images" => new("images", RuleModel.Bool(before, "allowImages", false)),
        // Saying *what* a screen decision was undone to, rather than toggling once to make the badge disappear — for a sender who
        // was screened either way, removing it would be a different change than the one being undone.
        _ => ScreenDecision(before) is { } d ? new Change("screen", false, d) : c.Decision == "block" ? new Change("screen", false, "allow") : null,
    };

    /// <summary>
    /// Screening decisions are left in place. Only flags that are on produce a change, so a sender
    /// with no flags gives an empty list.
    /// </summary>
    public static List<Change> Clear(JsonObject s)
    {
        var changes = new List<Change>();
        if (RuleModel.Bool(s, "vip", false)) changes.Add(new Change("vip"));
        if (RuleModel.Bool(s, "blocked", false)) changes.Add(new Change("blocked"));
        if (RuleModel.Bool(s, "allowImages", false)) changes.Add(new Change("images"));
        return changes;
    }

    public static void Apply(JsonObject s, Change c)
    {
        switch (c.Kind)
        {
            case "vip": s["vip"] = c.On; break;
            case "blocked": s["blocked"] = c.On; break;
            case "images": s["allowImages"] = c.On; break;
            // Any kind not listed here is a screening change, and any decision other than "allow"
            // is stored as blocked.
            default: s["screening"] = c.Decision == "allow" ? "allowed" : "blocked"; break;
        }
    }
}
