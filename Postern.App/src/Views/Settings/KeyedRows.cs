using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Postern.App.Views.Settings;

/// <summary>
/// A settings list reconciled in place: a survivor keeps its element (its
/// animation, focus, expansion, scroll) and moves when its place changes;
/// an edited entry rebuilds. Display-only entries are signed in too, so
/// their interleaved position doesn't shuffle on the next edit.
/// </summary>
internal sealed class KeyedRows
{
    private readonly Panel _panel;
    private Dictionary<string, (string Sig, FrameworkElement Element)> _rows = new();

    public KeyedRows(Panel panel) => _panel = panel;

    public void Sync(IEnumerable<(string Key, string Sig, Func<FrameworkElement> Build)> items)
    {
        var next = new Dictionary<string, (string, FrameworkElement)>();
        var desired = new List<FrameworkElement>();
        foreach (var (key, sig, build) in items)
        {
            // Repeated keys keep only their first occurrence, matching the dictionary's one
            // element per key.
            if (next.ContainsKey(key))
                continue;
            if (_rows.TryGetValue(key, out var have)
                && (have.Sig == sig || SettingsKit.FocusWithin(have.Element)))
            {
                next[key] = have;
                desired.Add(have.Element);
                continue;
            }
            var el = build();
            next[key] = (sig, el);
            desired.Add(el);
        }
        // Rows absent from this pass are forgotten, so a key that returns later builds a fresh
        // element.
        _rows = next;

        var ch = _panel.Children;
        // Removal runs backwards so RemoveAt does not shift indexes still to be visited.
        for (var i = ch.Count - 1; i >= 0; i--)
            if (!desired.Contains<UIElement>(ch[i]))
                ch.RemoveAt(i);
        for (var i = 0; i < desired.Count; i++)
        {
            // Elements already in place are skipped, so a survivor is moved only when its position
            // changes.
            if (i < ch.Count && ReferenceEquals(ch[i], desired[i]))
                continue;
            var at = ch.IndexOf(desired[i]);
            // A child must be detached before reinsertion, since a panel cannot hold the same
            // element twice.
            if (at >= 0) ch.RemoveAt(at);
            ch.Insert(i, desired[i]);
        }
    }

    /// <summary>Advance a row's signature after editing it in place.</summary>
    public void SetSig(string key, string sig)
    {
        // An unknown key is ignored rather than added, since there is no element to pair with it.
        if (_rows.TryGetValue(key, out var r))
            _rows[key] = (sig, r.Element);
    }

    public FrameworkElement? Get(string key) => _rows.TryGetValue(key, out var r) ? r.Element : null;
}
