using Postern.Core.Settings;

namespace Postern.Core.Commands;

/// <summary>
/// Shortcut resolver with (optional) two-key chords. Pure: the JS side classified the key and measured
/// "did a text field have focus" before arriving here, so the matcher only sees "a key combination" and
/// "whether the user is typing". With single keys off, only <see cref="ShortcutDef.Global"/> entries fire
/// keys without a modifier.
/// </summary>
public sealed class ShortcutMatcher
{
    /// <summary>
    /// A second key arriving later than this after the first half of a chord is treated as a fresh
    /// key, not as the chord's end.
    /// </summary>
    public static readonly TimeSpan SequenceWindow = TimeSpan.FromMilliseconds(900);

    private List<(string id, string keys)> _bindings = ShortcutModel.ResolveAll(null);
    private string? _pending;
    private DateTimeOffset _pendingAt;

    /// <summary>Mirrors the "single keys off" setting.</summary>
    public bool SingleKeysOff { get; set; }

    public void SetBindings(IReadOnlyDictionary<string, string>? custom)
        => _bindings = ShortcutModel.ResolveAll(custom);

    /// <summary>The id's current keys — the settings editor shows them before the user picks a combo.</summary>
    public string KeysFor(string id) => _bindings.FirstOrDefault(b => b.id == id).keys ?? "";

    /// <summary>
    /// Returns an id (fire), "" (first half of a chord — JS preventDefaults now and the second key arrives
    /// with <paramref name="now"/> still inside the window), or null. <paramref name="typing"/>: the focus is
    /// a text field — only ids flagged <see cref="ShortcutDef.Global"/> fire; caret checks live in host code.
    /// </summary>
    public string? Feed(string combo, DateTimeOffset now, bool typing = false)
    {
        bool single = !combo.StartsWith("mod+", StringComparison.Ordinal)
            && !combo.StartsWith("alt+", StringComparison.Ordinal);
        // A pending chord half is dropped if the second key comes while typing or after the
        // window; either way it is cleared before single matching.
        if (_pending is not null && now - _pendingAt <= SequenceWindow && !typing)
        {
            string seq = _pending + " " + combo;
            _pending = null;
            var id = _bindings.FirstOrDefault(b => b.keys == seq).id;
            if (id is not null)
                return id;
        }
        // A chord miss falls through, so the second key can still fire on its own binding.
        _pending = null;
        foreach (var (id, keys) in _bindings)
        {
            if (keys != combo)
                continue;
            // the Global flag is the rule, not the shape of the combo
            var def = ShortcutModel.All.FirstOrDefault(s => s.Id == id);
            // Global is looked up in ShortcutModel.All; an id missing there counts as not Global
            // and is skipped while typing.
            if (typing && def?.Global != true)
                continue;
            if (SingleKeysOff && single && def?.Global != true)
                continue;
            return id;
        }
        // Typing or a bare key with single keys off never starts a chord, so no chord can begin
        // from a text field.
        if (typing || SingleKeysOff && single)
            return null;
        // Only a combo that is the first half of some binding ("g" for "g i") is held; "" tells
        // the caller to swallow the key.
        if (_bindings.Any(b => b.keys.StartsWith(combo + " ", StringComparison.Ordinal)))
        {
            _pending = combo;
            _pendingAt = now;
            return "";
        }
        return null;
    }
}
