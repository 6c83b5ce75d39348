using System.Text.RegularExpressions;

namespace Postern.Core.Settings;

public static partial class SettingsValidation
{
    /// <summary>
    /// The address must have one @ with a dot somewhere after it, and no white space, angle
    /// brackets, parentheses, commas, semicolons, colons, quotes or square brackets in either part.
    /// </summary>
    [GeneratedRegex(@"^[^\s@<>(),;:""\[\]]+@[^\s@<>(),;:""\[\]]+\.[^\s@<>(),;:""\[\]]+$")]
    private static partial Regex EmailRe();
    public static bool IsValidEmail(string? email) => email != null && EmailRe().IsMatch(email.Trim());

    public static List<string> SplitAddresses(string text) =>
        text.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();

    public static string? RecipientsProblem(IReadOnlyList<string> to)
    {
        // An empty list is a problem of its own. Otherwise only the first bad address is reported.
        if (to.Count == 0) return "Add at least one address.";
        var bad = to.FirstOrDefault(a => !IsValidEmail(a));
        return bad != null ? $"“{bad}” isn't an email address." : null;
    }

    /// <summary>
    /// Exactly "HH:MM" in 24-hour form, so "9:30" and "24:00" fail while "09:30" and "23:59" pass.
    /// </summary>
    public static bool IsTime(string? s) => s != null && s.Length == 5 && s[2] == ':'
        && int.TryParse(s[..2], out var h) && int.TryParse(s[3..], out var m) && h is >= 0 and < 24 && m is >= 0 and < 60;

    /// <summary>
    /// Null counts as empty, so it fails. The check is on string length, not on bytes.
    /// </summary>
    public static bool IsPasswordLongEnough(string? s) => (s ?? "").Length >= 10;

    /// <summary>The six-digit code on a TOTP screen, with any white space ignored (a guard against a clipboard paste picking up a newline).
    /// Null unless exactly six remain.</summary>
    public static string? TotpCode(string? typed)
    {
        var t = new string((typed ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        return t.Length == 6 && t.All(char.IsAsciiDigit) ? t : null;
    }

    /// <summary>The tag created inline from a rule form: any leading `;` dropped, and any white space removed so a typed “;follow up” keeps the whole shortcut.</summary>
    public static string TemplateShortcut(string typed) => new string([.. typed.Where(c => !char.IsWhiteSpace(c))]).TrimStart(';');

    /// <summary>A six-digit hex colour from what the user typed: `#` optional, `#rgb` expanded, anything else rejected.</summary>
    public static string? HexColor(string? s)
    {
        var t = (s ?? "").Trim().TrimStart('#');
        // "#f0a" becomes "ff00aa". Each of the three characters is doubled before the hex check.
        if (t.Length == 3) t = string.Concat(t.Select(c => $"{c}{c}"));
        // The result is lower-cased and always carries a leading #, so equal colours compare equal
        // as strings.
        return t.Length == 6 && t.All(char.IsAsciiHexDigit) ? "#" + t.ToLowerInvariant() : null;
    }
}
