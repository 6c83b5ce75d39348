using System.Collections.Generic;
using System.Linq;

namespace Postern.Core.Settings;

/// <summary>
/// One bindable action. Keys are Gmail keys (`e`, `#`) or `mod+key`, and a
/// binding can be a sequence: `g i` presses `g` then `i`. `Label` and `Group`
/// are what the shortcuts screen shows; the other fields are how it acts.
/// `Alt` notes a second key for the same action.
/// </summary>
public sealed record ShortcutDef(
    string Id, string Label, string Group, string Keys,
    bool Global = false, string[]? Alt = null, bool Rebindable = true);

/// <summary>
/// What a recorded step does: it waits for a possible second step (`wait`),
/// it finishes the recording (`done`), or Esc cancels it (`cancel`). `keys`
/// carries the binding on `done`, `first` the step so far on `wait`.
/// </summary>
public sealed record RecordResult(string Kind, string? First = null, string? Keys = null);

public static class ShortcutModel {
    public static readonly string[] Groups = ["Navigation", "Conversation", "Compose", "Go to", "App"];

    /// <summary>Bindable actions, in the order the keyboard reads.</summary>
    public static readonly IReadOnlyList<ShortcutDef> All = [
        new("nav.next", "Next conversation", "Navigation", "j"),
        new("nav.prev", "Previous conversation", "Navigation", "k"),
        // `enter` is deliberately not here: it is fixed, in Fixed below.
        new("nav.open", "Open conversation", "Navigation", "o"),
        new("nav.back", "Back to list", "Navigation", "u"),
        new("nav.search", "Search", "Navigation", "/"),
        new("select.toggle", "Select conversation", "Navigation", "x"),
        new("select.all", "Select all", "Navigation", "mod+a"),

        new("thread.archive", "Archive", "Conversation", "e"),
        new("thread.trash", "Move to Trash", "Conversation", "#"),
        new("thread.spam", "Report spam", "Conversation", "!"),
        new("thread.star", "Star or unstar", "Conversation", "s"),
        new("thread.snooze", "Snooze", "Conversation", "h"),
        new("thread.followUp", "Set a follow-up", "Conversation", "shift+h"),
        new("thread.pin", "Pin or unpin", "Conversation", "p"),
        new("thread.mute", "Mute", "Conversation", "m"),
        new("thread.move", "Move to folder", "Conversation", "v"),
        new("thread.tag", "Tag", "Conversation", "l"),
        new("thread.read", "Mark as read", "Conversation", "shift+i"),
        new("thread.unread", "Mark as unread", "Conversation", "shift+u"),
        new("app.undo", "Undo the last action", "Conversation", "z", Alt: ["mod+z"]),

        new("thread.reply", "Reply", "Compose", "r"),
        new("thread.replyAll", "Reply all", "Compose", "a"),
        new("thread.forward", "Forward", "Compose", "f"),
        new("compose.new", "New message", "Compose", "c"),
        // Sending still works while editing, so this binding keeps its hint.
        new("compose.send", "Send", "Compose", "mod+enter", Global: true, Rebindable: false),

        new("go.inbox", "Go to Inbox", "Go to", "g i"),
        new("go.starred", "Go to Starred", "Go to", "g s"),
        new("go.snoozed", "Go to Snoozed", "Go to", "g z"),
        new("go.sent", "Go to Sent", "Go to", "g t"),
        new("go.drafts", "Go to Drafts", "Go to", "g d"),
        new("go.archive", "Go to Archive", "Go to", "g e"),
        new("go.all", "Go to All mail", "Go to", "g a"),
        new("go.settings", "Open settings", "Go to", "g ,"),

        new("app.palette", "Command palette", "App", "mod+k", Global: true),
        new("app.help", "Keyboard shortcuts", "App", "?"),
        new("app.sidebar", "Show or hide the sidebar", "App", "mod+.", Alt: ["mod+\\"]),
    ];

    /// <summary>
    /// Bindings the shortcuts screen shows but nothing here can move.
    /// `(id, label, group, keys)`.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label, string Group, string Keys)> Fixed = [
        ("fixed.enter", "Open the highlighted conversation", "Navigation", "enter"),
        ("fixed.esc", "Clear the selection, then close the conversation", "Navigation", "esc"),
    ];

    /// <summary>
    /// "mod" is always shown as Ctrl here.
    /// </summary>
    private static readonly Dictionary<string, string> KeyLabels = new() {
        ["mod"] = "Ctrl", ["shift"] = "Shift", ["alt"] = "Alt",
        ["enter"] = "Enter", ["esc"] = "Esc", ["arrowup"] = "↑", ["arrowdown"] = "↓",
        ["arrowleft"] = "←", ["arrowright"] = "→", ["backspace"] = "Backspace",
        ["delete"] = "Del", ["space"] = "Space",
    };

    /// <summary>A binding's steps: one, or several pressed one after another.</summary>
    public static string[] Steps(string keys) =>
        keys.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Every action's key. A custom binding replaces the default one:
    /// "custom.action"; an action not there keeps Keys.
    /// </summary>
    public static Dictionary<string, string> Resolve(IReadOnlyDictionary<string, string?>? custom) {
        var map = new Dictionary<string, string>();
        foreach (var def in All)
            map[def.Id] = custom != null && custom.TryGetValue(def.Id, out var k) ? k! : def.Keys;
        return map;
    }

    /// <summary>
    /// Every key an action answers. Gmail's own alternate handles (z's
    /// mod+z) count, so a custom key on top of them is refused.
    /// </summary>
    public static List<(string Id, string Keys)> ResolveAll(IReadOnlyDictionary<string, string?>? custom) {
        var all = new List<(string, string)>();
        foreach (var def in All) {
            // A custom entry also replaces the Alt keys, and an empty one adds nothing, so an
            // unbound action answers no keys.
            if (custom != null && custom.TryGetValue(def.Id, out var k)) { if (k!.Length > 0) all.Add((def.Id, k)); }
            else {
                all.Add((def.Id, def.Keys));
                foreach (var a in def.Alt ?? []) all.Add((def.Id, a));
            }
        }
        return all;
    }

    /// <summary>
    /// Two bindings collide when they are equal, or when one is a single step
    /// equal to the other's first step: pressing it would cut the sequence
    /// short. Sequences that share only their first step do not collide.
    /// </summary>
    public static bool Collide(string a, string b) {
        // An empty binding means unbound and never collides with anything.
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        var sa = Steps(a);
        var sb = Steps(b);
        // "g" collides with "g i" because pressing it ends the sequence early; "g i" and "g s"
        // share a first step but do not collide.
        return sa[0] == sb[0] && (sa.Length == 1 || sb.Length == 1);
    }

    /// <summary>The action that already answers these keys, or null if none does.</summary>
    public static string? FindConflict(
            string id, string keys, IReadOnlyDictionary<string, string?>? custom) {
        if (keys.Length == 0) return null;
        // Fixed bindings are checked first, so a clash with Enter or Esc is reported as the fixed
        // id even if an action also clashes.
        foreach (var f in Fixed) if (Collide(f.Keys, keys)) return f.Id;
        foreach (var (otherId, otherKeys) in ResolveAll(custom)) {
            // The action's own keys are skipped, so keeping or re-recording its current binding is
            // not a conflict.
            if (otherId == id) continue;
            if (Collide(otherKeys, keys)) return otherId;
        }
        return null;
    }

    /// <summary>The name an action is shown by.</summary>
    public static string Label(string id) {
        var def = All.FirstOrDefault(s => s.Id == id);
        if (def != null) return def.Label;
        var fixedB = Fixed.FirstOrDefault(f => f.Id == id);
        // When nothing matches, FirstOrDefault returns the default tuple, whose Id is null.
        if (fixedB.Id != null) return fixedB.Label;
        // An unknown id is shown as it stands.
        return id;
    }

    /// <summary>
    /// The step a key press records: the key lower-cased, Esc and the space
    /// bar named, and the modifiers that matter put in front of it.
    /// </summary>
    /// <param name="altGr">The character was typed with AltGr, which arrives
    /// as Ctrl and Alt held; for a printed symbol neither is recorded.</param>
    public static string Combo(string key, bool ctrl, bool alt, bool shift, bool altGr = false) {
        // The space bar arrives as " " and is named "space"; lower-casing also turns "Escape" into
        // "escape", which the next line shortens to "esc".
        var k = key == " " ? "space" : key.ToLowerInvariant();
        if (k == "escape") k = "esc";
        var alpha = k.Length == 1 && k[0] is >= 'a' and <= 'z';
        var isChar = k.Length == 1;
        // A named key here is a single printed symbol such as "#" or "/"; letters and digits are
        // not, and neither is a multi-letter key like "enter".
        var named = isChar && !alpha && !char.IsAsciiDigit(k[0]);
        var parts = new List<string>();
        // Ctrl is dropped only when AltGr produced a symbol, so a real Ctrl with a symbol, such as
        // mod+., is still recorded.
        if (ctrl && !(altGr && named)) parts.Add("mod");
        if (alt && !named && !altGr) parts.Add("alt");
        // Shift is kept for letters and named keys ("shift+i", "shift+enter") but not for symbols,
        // whose shift is already in the character: ("#", shift) records "#".
        if (shift && (alpha || !isChar)) parts.Add("shift");
        // + is keyed as shift+= on these layouts and a recorded shift would
        // be a step nothing can reach: drop it.
        parts.Add(k);
        // The order is always mod, alt, shift, then the key, matching how the defaults are
        // written, e.g. "mod+shift+z", so equal bindings compare equal as strings.
        return string.Join('+', parts);
    }

    /// <summary>
    /// One step of a recording. Esc cancels; a second step finishes a
    /// sequence; a combination with mod or alt, or Enter, is complete on its
    /// own; anything else waits for a possible second step.
    /// </summary>
    public static RecordResult Record(string? first, string combo) {
        if (combo == "esc") return new RecordResult("cancel");
        // Esc is tested first, so Esc on the second step still cancels. A second step is joined
        // with a space: "g" then "i" gives "g i".
        if (first != null) return new RecordResult("done", Keys: first + ' ' + combo);
        // A step holding mod or alt finishes at once, but shift alone waits, so "shift+h" could
        // still begin a sequence.
        if (combo.StartsWith("mod+", System.StringComparison.Ordinal) || combo.StartsWith("alt+", System.StringComparison.Ordinal)
            || combo.Contains("+mod+", System.StringComparison.Ordinal) || combo.Contains("+alt+", System.StringComparison.Ordinal) || combo == "enter")
            return new RecordResult("done", Keys: combo);
        return new RecordResult("wait", First: combo);
    }

    /// <summary>
    /// A binding shown as keys: `mod+shift+z` becomes Ctrl, Shift, Z, and
    /// `g i` the two boxes a sequence is pressed as.
    /// </summary>
    public static List<List<string>> Format(string keys) =>
        [.. Steps(keys).Select(step => {
            string[] raw;
            // A lone "+" step is the key itself, not a separator.
            if (step == "+") raw = ["+"];
            else if (step.EndsWith("++", System.StringComparison.Ordinal)) raw = [.. step[..^2].Split('+'), "+"];
            else raw = step.Split('+');
            // Unlisted keys are upper-cased if a single character ("z" becomes "Z") and otherwise
            // capitalised ("tab" becomes "Tab").
            return raw.Select(k =>
                KeyLabels.TryGetValue(k, out var label) ? label
                : k.Length == 1 ? k.ToUpperInvariant()
                : char.ToUpperInvariant(k[0]) + k[1..]).ToList();
        })];

    /// <summary>A binding as text: "Ctrl+Shift+Z", "G then I".</summary>
    public static string Display(string keys) =>
        string.Join(" then ", Format(keys).Select(s => string.Join('+', s)));
}
