/*
 * Builds a sender's avatar: one or two uppercase initials from the display name or email, and a
 * background and foreground color pair whose hue is hashed from the email, so one address always
 * gets the same colors. Colors converts that hue through Hsl with fixed saturation and lightness
 * per theme.
 */
namespace Postern.Core.Display;

using System.Text.RegularExpressions;
using Postern.Core.Models;

public readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>Deterministic initial-glyph avatar per sender.</summary>
public static partial class Avatar
{
    [GeneratedRegex(@"[^\p{L}\p{N}\s'-]")]
    private static partial Regex NotNameChars();

    public static string Initials(Address? a)
    {
        if (a is null) return "?";
        var name = a.Name?.Trim();
        if (!string.IsNullOrEmpty(name))
        {
            // Drops punctuation other than apostrophes and hyphens, then splits on whitespace;
            // "Ann (Work) Lee" gives tokens Ann, Work, Lee and initials "AL".
            var tokens = NotNameChars()
                .Replace(name, "")
                .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
                return (string.Concat(tokens[0].AsSpan(0, 1), tokens[^1].AsSpan(0, 1)))
                    .ToUpperInvariant();
            if (tokens.Length == 1)
                return tokens[0].Substring(0, Math.Min(2, tokens[0].Length)).ToUpperInvariant();
        }
        return a.Email.Length > 0 ? a.Email.Substring(0, 1).ToUpperInvariant() : "?";
    }

    /// <summary>Stable 0..359 hue: multiply-by-31 hash over chars, mod 360.</summary>
    public static int HueFor(string s)
    {
        uint h = 0;
        // Wraps on overflow in an unchecked context; "ab" gives 97*31+98 = 3105, and 3105 % 360 =
        // 225.
        foreach (var c in s) h = h * 31 + c;
        return (int)(h % 360);
    }

    public static (Rgb bg, Rgb fg) Colors(Address? a, bool dark)
    {
        var hue = HueFor(a?.Email ?? "?");
        return dark
            ? (Hsl(hue, 0.30, 0.24), Hsl(hue, 0.60, 0.82))
            : (Hsl(hue, 0.55, 0.88), Hsl(hue, 0.45, 0.30));
    }

    public static Rgb Hsl(double hue, double s, double l)
    {
        double F(int n)
        {
            var k = (n + hue / 30) % 12;
            var a = s * Math.Min(l, 1 - l);
            return l - a * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1));
        }

        static byte B(double v) =>
            (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);

        return new Rgb(B(F(0)), B(F(8)), B(F(4)));
    }
}
