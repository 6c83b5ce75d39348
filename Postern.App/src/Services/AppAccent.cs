using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;

namespace Postern.App.Services;

// The desk's one accent: sets the system accent ramp keys and recolors every brush that was
// painted with the previous ramp.
public static class AppAccent
{
    public const string Default = "#2f5fe8";
    public static Windows.UI.Color Current { get; private set; } = Parse(Default)!.Value;

    // The accent ramp keys, in the order Shades returns them.
    static readonly string[] Keys =
    [
        "SystemAccentColor",
        "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3",
        "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
    ];

    /// <summary>
    /// Ramp last written (or the snapshot of the defaults); its colors key the brushes still to
    /// repoint on the next apply.
    /// </summary>
    static Windows.UI.Color[]? _current;

    public static event Action? Changed;

    /// <summary>
    /// Accepts "#rrggbb", "rrggbb" or the three-digit short form; anything else, null or blank,
    /// gives null. Alpha is always opaque.
    /// </summary>
    public static Windows.UI.Color? Parse(string hex)
    {
        var s = (hex ?? "").Trim().TrimStart('#');
        // Each digit doubles: "2f5" becomes "22ff55".
        if (s.Length == 3) s = string.Concat(s.Select(c => $"{c}{c}"));
        return s.Length == 6 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? Windows.UI.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : null;
    }

    static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double t)
        => Windows.UI.Color.FromArgb(255,
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Seven colors in Keys order: the base, three tints toward white, three shades toward black.
    /// Example: R 0x2f (47) mixed 0.15 toward white gives round(47 + 208 × 0.15) = 78.
    /// </summary>
    public static Windows.UI.Color[] Shades(Windows.UI.Color c)
    {
        var white = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        var black = Windows.UI.Color.FromArgb(255, 0, 0, 0);
        return
        [
            c,
            Mix(c, white, 0.15), Mix(c, white, 0.33), Mix(c, white, 0.52),
            Mix(c, black, 0.13), Mix(c, black, 0.30), Mix(c, black, 0.46),
        ];
    }

    public static void Apply(string? hex)
    {
        // An unparsable hex falls back to the default, though the log line still shows the input.
        var applied = Parse(hex) ?? Parse(Default)!.Value;
        var res = Application.Current.Resources;
        // Snapshot the default ramp once, before the first apply replaces it.
        _current ??= Keys.Select(k =>
            res.TryGetValue(k, out var o) && o is Windows.UI.Color c ? c : Windows.UI.Color.FromArgb(0, 0, 0, 0)
        ).ToArray();
        var shades = Shades(applied);
        // no change, no work.
        if (_current.SequenceEqual(shades)) return;

        // Map the old ramp's colors to the new ones, before the keys are overwritten.
        var stale = new Dictionary<uint, Windows.UI.Color>();
        // TryAdd keeps the first key when two old shades share an RGB, so the lighter slot's new
        // color wins.
        for (var i = 0; i < Keys.Length; i++)
            stale.TryAdd(Rgb(_current[i]), shades[i]);

        // Only after the stale map is built, since this overwrites the colors it keys on.
        for (var i = 0; i < Keys.Length; i++)
            res[Keys[i]] = shades[i];                 // brushes are dynamic — repaint in place

        if (res.TryGetValue("PosternAccentBrush", out var mark) && mark is Microsoft.UI.Xaml.Media.SolidColorBrush b)
            b.Color = applied;                         // theme-invariant hero color

        int changed = 0;
        Recolor(res, stale, ref changed);
        // Recorded only after recoloring, so the next apply maps from these shades.
        _current = shades;
        Current = applied;
        Log.Info($"accent: {hex ?? Default} ({changed} brushes)");
        Changed?.Invoke();
    }

    static uint Rgb(Windows.UI.Color c) => (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    // Everything painted with the old ramp is the accent. Recursive through theme and merged
    // dictionaries; depth-bounded against cycles.
    static void Recolor(Microsoft.UI.Xaml.ResourceDictionary d, Dictionary<uint, Windows.UI.Color> map, ref int changed, int depth = 0)
    {
        // Nesting deeper than six levels is left unrecolored.
        if (depth > 6) return;
        try
        {
            foreach (var kv in d)
            {
                // Matching ignores alpha, so a translucent brush of an accent RGB is repointed
                // too.
                if (kv.Value is Microsoft.UI.Xaml.Media.SolidColorBrush b && map.TryGetValue(Rgb(b.Color), out var sc))
                {
                    // The brush's own alpha is kept; only RGB takes the new shade.
                    b.Color = Windows.UI.Color.FromArgb(b.Color.A, sc.R, sc.G, sc.B);
                    changed++;
                }
            }
            foreach (var td in d.ThemeDictionaries.Values.OfType<Microsoft.UI.Xaml.ResourceDictionary>())
                Recolor(td, map, ref changed, depth + 1);
            foreach (var m in d.MergedDictionaries) Recolor(m, map, ref changed, depth + 1);
        }
        catch (Exception e) { Log.Info("accent: " + e.Message); }
    }
}
