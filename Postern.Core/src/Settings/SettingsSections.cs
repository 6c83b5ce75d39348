namespace Postern.Core.Settings;

/// <summary>The settings page's sections and the search over them. One list
/// drives both the navigation rail and search, so a label says the same
/// thing everywhere and a new section can't be missed by one of the two.
/// UI-agnostic and unit-tested; each view renders the list in its own way.
/// </summary>
public static class SettingsSections
{
    /// <summary>Every section, in navigation order: a section describes what
    /// it does.</summary>
    public static readonly IReadOnlyList<SettingsSection> All =
    [
        new("account", "Account", "You", "\uE77B", false,
            "profile password export sign out delete"),
        new("security", "Security", "You", "\uEA18", false,
            "two-step verification passkeys 2fa totp recovery codes activity"),
        new("devices", "Devices", "You", "\uE772", false,
            "phone computer sessions connect pair"),

        new("mailboxes", "Mailboxes", "Mail", "\uE715", false,
            "accounts gmail outlook imap icloud add reconnect"),
        new("identities", "Identities & signatures", "Mail", "\uE779", false,
            "alias from address signature reply-to"),
        new("spaces", "Spaces", "Mail", "\uE8F1", false,
            "groups work life"),
        new("tags", "Tags", "Mail", "\uE8EC", false,
            "labels categories"),
        new("senders", "Senders", "Mail", "\uE716", false,
            "vip blocked block unblock images always show screener screened let in contacts"),
        new("splits", "Split inbox", "Mail", "\uE8A9", false,
            "tabs people notifications newsletters"),
        new("templates", "Templates", "Mail", "\uE8A5", false,
            "snippets canned replies"),

        new("rules", "Rules", "Rules", "\uE71C", false,
            "filters conditions limits", "rules"),
        new("rule-activity", "Rule activity", "Rules", "\uE81C", false,
            "log undo history test simulated", "rules"),
        new("captured", "Captured mail", "Rules", "\uE7B8", false,
            "capture kept restore eml", "rules"),
        new("rule-queue", "Sending queue", "Rules", "\uE724", false,
            "redirect forward outbound retry failed", "rules"),

        new("notifications", "Notifications", "App", "\uEA8F", false,
            "push sound quiet hours default mail app alerts ntfy discord gotify"),
        new("appearance", "Appearance", "App", "\uE790", false,
            "theme dark light density color accent reading pane time format"),
        new("reading", "Reading & sending", "App", "\uE8C3", false,
            "images pictures undo send swipe mark as read reply screener"),
        new("shortcuts", "Keyboard shortcuts", "App", "\uE765", false,
            "keys hotkeys"),
        new("ai", "AI assist", "App", "\uE945", false,
            "summarize draft anthropic openai model key"),
        new("updates", "Updates", "App", "\uE777", false,
            "version check download install restart beta channel new"),

        new("admin", "Admin", "Hub", "\uE7EF", true,
            "users people invites hub providers google microsoft status"),
    ];

    /// <summary>
    /// Admin-only sections are dropped unless the caller is an admin; everything else keeps the
    /// navigation order of All, so the rail and search list sections in the same sequence.
    /// </summary>
    public static IReadOnlyList<SettingsSection> Visible(bool isAdmin)
        => [.. All.Where(s => !s.AdminOnly || isAdmin)];

    /// <summary>Where an old section name went. The rail used to call these
    /// "Profile" and "Sending", which named how they're stored rather than
    /// what's in them; renaming a section shouldn't dead-end a link saved by
    /// a user or an agent from before.</summary>
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["profile"] = "account",
            ["sending"] = "reading",
            ["activity"] = "rule-activity",
            ["queue"] = "rule-queue",
            ["capture"] = "captured",
            ["signatures"] = "identities",
            ["theme"] = "appearance",
        };

    /// <summary>The section for an id, or null when the id is empty or
    /// unknown.</summary>
    public static SettingsSection? Find(string? id)
    {
        // Null, empty and whitespace-only ids all return null here rather than falling through to
        // a lookup that could never match.
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Trimming first lets an id with stray spaces still resolve, both as an alias and as a
        // current id.
        var key = id.Trim();
        // Aliases are followed once, so an alias has to name a current id directly; chaining one
        // alias to another would end on a name with no section.
        if (Aliases.TryGetValue(key, out var current)) key = current;
        // The id comparison ignores case, like the alias table, so "Account" and "PROFILE" both
        // resolve to the account section.
        return All.FirstOrDefault(s => string.Equals(s.Id, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Sections the query matches, most relevant first. Multi-word
    /// queries match a section that contains every word, not the literal
    /// phrase; a label containing every word outranks one that only has them
    /// scattered through keywords.</summary>
    public static IReadOnlyList<SettingsSection> Search(string query, bool isAdmin)
    {
        // Splitting on spaces alone means a tab or other separator stays inside a word. A query
        // that is empty or only spaces yields no words and so returns no sections at all, rather
        // than every section.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return [];
        // The haystack joins label, keywords and group, so a word can match any of them, and a
        // group name like "Mail" finds every section in that group. A word may match in the middle
        // of another word, so "mail" also finds "email" text.
        return Visible(isAdmin)
            .Select(s => (s, hay: (s.Label + " " + s.Keywords + " " + s.Group).ToLowerInvariant()))
            .Where(x => words.All(w => x.hay.Contains(w.ToLowerInvariant(), StringComparison.Ordinal)))
            .OrderBy(x => words.All(w => x.s.Label.Contains(w, StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
            .Select(x => x.s)
            .ToList();
    }

    /// <summary>The keyboard shortcuts section's id, for the links to it from the mail
    /// page.</summary>
    public const string Shortcuts = "shortcuts";
}
