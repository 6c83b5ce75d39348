/*
 * Turns a snooze phrase into a future moment in two stages. ParseBasic normalises the text and
 * tries a relative offset first. Otherwise it cuts out any time of day and matches the rest
 * against fixed words, weekdays, month/day pairs or ISO dates, returning the day and whether a
 * time was given. Parse then moves untimed results to 08:00 (a day later if that has passed),
 * drops seconds, and rejects anything not strictly after now. Every result is computed from the
 * caller's now, never from the system clock.
 */
using System.Text.RegularExpressions;

namespace Postern.Core.Commands;

/// <summary>
/// Turns a free-text snooze phrase ("in 2 hours", "tomorrow 9am", "next fri", "mar 3", "2025-04-01") into a
/// point in the future, or null. Without a time of day the result lands at 08:00, unless the phrase is a
/// relative minutes/hours offset.
/// </summary>
public static class SnoozeParser
{
    /// <summary>
    /// Array positions match DayOfWeek values (Sunday = 0), so Array.IndexOf on a captured prefix
    /// gives the target weekday number.
    /// </summary>
    private static readonly string[] Weekdays = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];
    /// <summary>
    /// Positions are zero-based months, the form Make expects.
    /// </summary>
    private static readonly string[] Months = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    /// <summary>
    /// Only these words are understood; any other word maps to 0, and ParseBasic rejects a zero
    /// count.
    /// </summary>
    private static readonly Dictionary<string, int> NumberWords = new()
    {
        ["a"] = 1, ["an"] = 1, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
    };

    private static readonly Regex Relative = new(
        @"^(?:in|after)\s+(\d+|[a-z]+)\s*(min|mins|minute|minutes|h|hr|hrs|hour|hours|d|day|days|w|wk|week|weeks|month|months)$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Three alternatives: groups 1–3 are a 12-hour time with am/pm, groups 4–5 a 24-hour h:mm, and
    /// group 6 noon or midnight. A leading "at" is part of the match, so it is removed together
    /// with the time.
    /// </summary>
    private static readonly Regex Time = new(
        @"(?:\bat\s+)?\b(\d{1,2})(?::(\d{2}))?\s*(am|pm)\b|(?:\bat\s+)?\b(\d{1,2}):(\d{2})\b|\b(noon|midnight)\b",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied after the time is cut out, so "on fri" and "this friday" both reduce to a bare
    /// weekday.
    /// </summary>
    private static readonly Regex Fillers = new(@"\b(on|at|this|the)\b", RegexOptions.CultureInvariant);
    private static readonly Regex Space = new(@"\s+", RegexOptions.CultureInvariant);
    private static readonly Regex Weekday = new(@"^(next\s+)?(sun|mon|tue|wed|thu|fri|sat)[a-z]*$", RegexOptions.CultureInvariant);
    private static readonly Regex MonthDay = new(
        @"^(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\s+(\d{1,2})(?:st|nd|rd|th)?(?:\s+(\d{4}))?$",
        RegexOptions.CultureInvariant);
    private static readonly Regex DayMonth = new(
        @"^(\d{1,2})(?:st|nd|rd|th)?\s+(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*(?:\s+(\d{4}))?$",
        RegexOptions.CultureInvariant);
    private static readonly Regex Iso = new(@"^(\d{4})-(\d{1,2})-(\d{1,2})$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike the other patterns, this runs on the raw trimmed text with IgnoreCase; Parse uses it
    /// to keep minute/hour offsets away from the 08:00 default.
    /// </summary>
    private static readonly Regex RelativeUnit = new(
        @"\b(in|after)\s+\d+\s*(min|minute|minutes|hour|hours|hr|hrs|h)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A parsed date and whether the phrase carried its own time of day.</summary>
    private sealed record Parsed(DateTime Date, bool HasTime);

    private static DateTime At(DateTime d, int hour, int minute = 0)
        => new(d.Year, d.Month, d.Day, hour, minute, 0, d.Kind);

    /// <summary>A date from a zero-based month, or null when the parts don't form a real day.</summary>
    private static DateTime? Make(int year, int month0, int day, int hour, int minute)
    {
        // Validating first means impossible parts give null instead of an exception; for example,
        // year 2025, month0 1, day 29 gives null.
        if (year is < 1 or > 9999 || month0 is < 0 or > 11 || day < 1 || day > DateTime.DaysInMonth(year, month0 + 1))
            return null;
        return new DateTime(year, month0 + 1, day, hour, minute, 0);
    }

    /// <summary>Adds months the way JS Date.setMonth does: a day past the target month's end rolls over
    /// into the following month.</summary>
    private static DateTime AddMonthsLikeJs(DateTime d, int n)
    {
        // Starting from the 1st means AddMonths never clamps; the original day count is added back
        // afterwards. Jan 31 + 1 month becomes Feb 1 + 30 days = Mar 3 in a non-leap year. The
        // last step restores the sub-second ticks the constructor dropped.
        var first = new DateTime(d.Year, d.Month, 1, d.Hour, d.Minute, d.Second, d.Kind);
        first = first.AddMonths(n);
        first = first.AddDays(d.Day - 1);
        return first.AddTicks(d.Ticks % TimeSpan.TicksPerSecond);
    }

    private static Parsed? ParseBasic(string text, DateTime now)
    {
        // Commas and periods become spaces and runs of whitespace collapse, so "Mar. 3, 2026"
        // becomes "mar 3 2026".
        var s = Space.Replace(text.ToLowerInvariant().Replace(',', ' ').Replace('.', ' '), " ").Trim();

        var relative = Relative.Match(s);
        if (relative.Success)
        {
            var word = relative.Groups[1].Value;
            // A digit string too large for int also yields 0, so overflow and unknown words are
            // both rejected by the next check.
            int count = word.All(char.IsAsciiDigit)
                ? int.TryParse(word, out var parsed) ? parsed : 0
                : NumberWords.GetValueOrDefault(word);
            if (count == 0)
                return null;
            var unit = relative.Groups[2].Value;
            // "min…" means minutes and "h…" means hours, and both count as carrying a time.
            // "month…" means calendar months, "w…" weeks, and anything else days.
            if (unit.StartsWith("min", StringComparison.Ordinal))
                return new Parsed(now.AddMinutes(count), true);
            if (unit.StartsWith('h'))
                return new Parsed(now.AddHours(count), true);
            if (unit.StartsWith("month", StringComparison.Ordinal))
                return new Parsed(AddMonthsLikeJs(now, count), false);
            return new Parsed(now.AddDays(count * (unit.StartsWith('w') ? 7 : 1)), false);
        }

        int? hour = null;
        int minute = 0;
        var time = Time.Match(s);
        if (time.Success)
        {
            if (time.Groups[6].Success)
                hour = time.Groups[6].Value == "noon" ? 12 : 0;
            else if (time.Groups[3].Success)
            {
                // Worked cases: "12am" gives 0, "12pm" gives 12, "9pm" gives 21.
                hour = int.Parse(time.Groups[1].Value) % 12 + (time.Groups[3].Value == "pm" ? 12 : 0);
                minute = time.Groups[2].Success ? int.Parse(time.Groups[2].Value) : 0;
            }
            else
            {
                hour = int.Parse(time.Groups[4].Value);
                minute = int.Parse(time.Groups[5].Value);
            }
            // An out-of-range time such as "25:00" or "9:75am" rejects the whole phrase.
            if (hour > 23 || minute > 59)
                return null;
            // The matched time is spliced out so that only the day part remains: "tomorrow at 9am"
            // becomes "tomorrow".
            s = (s[..time.Index] + " " + s[(time.Index + time.Length)..]).Trim();
        }

        s = Space.Replace(Fillers.Replace(s, " "), " ").Trim();
        DateTime? day = null;
        Match m;
        if (s == "")
        {
            // A bare time like "9am" means today, or tomorrow if that moment is at or before now;
            // with now at 10:00 it gives tomorrow 09:00.
            if (hour is not { } h)
                return null;
            day = now;
            if (At(now, h, minute) <= now)
                day = now.AddDays(1);
        }
        else if (s == "today")
            day = now;
        else if (s == "tonight")
        {
            day = now;
            // Only a default: "tonight 10pm" keeps 22.
            hour ??= 20;
        }
        else if (s is "tomorrow" or "tmrw" or "tmr")
            day = now.AddDays(1);
        else if (s == "next week")
            day = now.AddDays(7);
        else if (s == "next month")
            day = AddMonthsLikeJs(now, 1);
        else if ((m = Weekday.Match(s)).Success)
        {
            int target = Array.IndexOf(Weekdays, m.Groups[2].Value);
            if (m.Groups[1].Success)
            {
                // "next" picks that weekday in the Sunday-start week containing now + 7 days; with
                // now on a Wednesday, "next fri" lands nine days ahead.
                var nextWeek = now.AddDays(7);
                day = nextWeek.AddDays(target - (int)nextWeek.DayOfWeek);
            }
            else
            {
                // Without "next", the nearest upcoming occurrence is used; naming today's weekday
                // gives a week from now.
                int ahead = (target - (int)now.DayOfWeek + 7) % 7;
                day = now.AddDays(ahead == 0 ? 7 : ahead);
            }
        }
        else if ((m = MonthDay.Match(s)).Success || (m = DayMonth.Match(s)).Success)
        {
            // Both date orders share this block: if group 1 is not a number, the month came first.
            bool monthFirst = !int.TryParse(m.Groups[1].Value, out _);
            int month0 = Array.IndexOf(Months, monthFirst ? m.Groups[1].Value : m.Groups[2].Value);
            int dayOfMonth = int.Parse(monthFirst ? m.Groups[2].Value : m.Groups[1].Value);
            bool hasYear = m.Groups[3].Success;
            int year = hasYear ? int.Parse(m.Groups[3].Value) : now.Year;
            day = Make(year, month0, dayOfMonth, now.Hour, now.Minute);
            if (day is null)
                return null;
            // A yearless date whose whole day has passed moves to next year, so "mar 3" on May 10
            // gives Mar 3 of the following year. If that year lacks the day (Feb 29), March 1 is
            // used instead.
            if (!hasYear && At(day.Value, 23, 59) < now)
                day = Make(year + 1, month0, dayOfMonth, now.Hour, now.Minute)
                    ?? new DateTime(year + 1, 3, 1, now.Hour, now.Minute, 0);
        }
        else if ((m = Iso.Match(s)).Success)
        {
            day = Make(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) - 1, int.Parse(m.Groups[3].Value), now.Hour, now.Minute);
            if (day is null)
                return null;
        }

        // Nothing matched, so the phrase is rejected.
        if (day is not { } date)
            return null;
        if (hour is { } hh)
            date = new DateTime(date.Year, date.Month, date.Day, hh, minute, 0, date.Kind);
        return new Parsed(date, hour.HasValue);
    }

    public static DateTime? Parse(string? text, DateTime now)
    {
        // Null or whitespace-only input returns null.
        var s = (text ?? "").Trim();
        if (s.Length == 0)
            return null;
        var parsed = ParseBasic(s, now);
        if (parsed is null)
            return null;
        var date = parsed.Date;
        bool relativeUnit = RelativeUnit.IsMatch(s);
        // For example, "today" at 09:00: 08:00 today has already passed, so the result becomes
        // tomorrow at 08:00.
        if (!parsed.HasTime && !relativeUnit)
        {
            date = new DateTime(date.Year, date.Month, date.Day, 8, 0, 0, date.Kind);
            if (date <= now)
                date = date.AddDays(1);
        }
        // Seconds and ticks are dropped: "in 5 min" at 10:00:40 gives 10:05:00.
        date = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind);
        // The result must be strictly after now; anything equal or earlier yields null.
        return date <= now ? null : date;
    }
}
