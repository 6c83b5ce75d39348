using System.Globalization;

namespace Postern.Core.Commands;

/// <summary>One row in a timing picker: a key, the label shown, and the exact time it
///  lands at. Presets are computed from now, never stored — they mean something
///  different every time the picker opens.</summary>
/// <param name="Id">Stable key for the preset.</param>
/// <param name="Local">The time the preset lands at, in the clock of the <c>now</c> it
///  was computed from.</param>
public sealed record TimePreset(string Id, string Label, DateTime Local);

/// <summary>The three pickers: snooze, follow-up and send-later.</summary>
public static class Presets
{
    /// <summary>The hour the morning presets land on.</summary>
    public const int DefaultHour = 8;
    /// <summary>
    /// Keeps the date's Kind so a preset stays in the same clock as the now it came from.
    /// </summary>
    private static DateTime At(DateTime d, int hour, int minute = 0)
        => new(d.Year, d.Month, d.Day, hour, minute, 0, d.Kind);

    /// <summary>"Later today" jumps three hours and rounds down to the hour. Offered only
    ///  while that is at least two hours ahead and still today.</summary>
    public static List<TimePreset> Snooze(DateTime now)
    {
        var o = new List<TimePreset>();
        int h = now.Hour, wd = (int)now.DayOfWeek;
        if (h < 18) {
            var then = now.AddHours(3);
            then = new DateTime(then.Year, then.Month, then.Day, then.Hour, 0, 0, then.Kind);
            // Example: at 16:40 the jump lands at 19:40, rounded to 19:00, which is three hours
            // ahead and offered; at 22:10 the rule h < 18 already rules it out.
            if (then.Hour >= h + 2 && then.Day == now.Day)              // still in the working day, and not past midnight
                o.Add(new("laterToday", "Later today", then));
        }
        // Cut off at 17:00 so "This evening" is always at least an hour away.
        if (h < 17) o.Add(new("thisEvening", "This evening", At(now, 18)));      // 6pm
        o.Add(new("tomorrow", "Tomorrow", At(now.AddDays(1), DefaultHour)));     // 8am
        // Saturday 9am, by DayOfWeek numbering with Sunday as 0; Friday to Sunday omit it since
        // the weekend is here.
        if (wd is >= 1 and <= 4) o.Add(new("thisWeekend", "This weekend", At(now.AddDays(6 - wd), 9))); // Mon–Thu
        // Jump TO next Monday, not forward seven days.
        int toMon = (8 - wd) % 7; if (toMon == 0) toMon = 7;
        // Only Sunday gives toMon of 1, so this adds a week only then.
        if (toMon < 2) toMon += 7;                      // on a Sunday, tomorrow's Monday isn't "next week":
                                                        // take the one after
        o.Add(new("nextWeek", "Next week", At(now.AddDays(toMon), DefaultHour)));
        // AddMonths clamps to the month's last day, so 31 January lands on the end of February.
        o.Add(new("nextMonth", "In a month", At(now.AddMonths(1), DefaultHour)));
        return o;
    }

    /// <summary>A typed phrase ("tomorrow 9am") as a preset, or null when it can't be read.</summary>
    public static TimePreset? Parse(string? text, DateTime now) =>
        SnoozeParser.Parse(text, now) is { } when ? new("custom", Describe(when, now), when) : null;

    public static List<TimePreset> FollowUp(DateTime now) => new() {
        new("tomorrow", "Tomorrow", At(now.AddDays(1), DefaultHour)),
        new("3days", "In 3 days", At(now.AddDays(3), DefaultHour)),
        new("week", "In a week", At(now.AddDays(7), DefaultHour)),
        new("2weeks", "In 2 weeks", At(now.AddDays(14), DefaultHour)),
    };

    public static List<TimePreset> SendLater(DateTime now)
    {
        var o = new List<TimePreset>();
        // Cut off at 16:00 so the 6pm send time is at least two hours away.
        if (now.Hour < 16) o.Add(new("evening", "This evening", At(now, 18)));
        o.Add(new("tomorrowMorning", "Tomorrow morning", At(now.AddDays(1), DefaultHour)));
        o.Add(new("tomorrowAfternoon", "Tomorrow afternoon", At(now.AddDays(1), 13)));
        // Next Monday, never today: on a Monday this gives 7.
        int toMon = (8 - (int)now.DayOfWeek) % 7; if (toMon == 0) toMon = 7;
        o.Add(new("monday", "Monday morning", At(now.AddDays(toMon), DefaultHour)));
        return o;
    }

    /// <summary>The hint under a preset — said differently when it'd otherwise repeat its own
    ///  label ("Tomorrow · tomorrow 3:15pm").</summary>
    public static string Hint(TimePreset p, DateTime now, CultureInfo? culture = null)
    {
        string day = Describe(p.Local, now, culture);
        // Both cases are listed because the comparison is ordinal; the label check itself ignores
        // case.
        foreach (var lead in new[] { "today ", "tomorrow ", "Today ", "Tomorrow " })
            if (day.StartsWith(lead, StringComparison.Ordinal) &&
                p.Label.Contains(lead.Trim(), StringComparison.OrdinalIgnoreCase))
                return day[lead.Length..];
        // Evening presets drop "today" even though their label doesn't say it; the slice length 6
        // matches "today ".
        return (day.StartsWith("today ", StringComparison.OrdinalIgnoreCase) && p.Id is "thisEvening" or "evening")
            ? day[6..] : day;
    }

    public static string Describe(DateTime when, DateTime now, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        string t = when.ToString("t", culture);
        // Compares dates only, so any time on the same calendar day reads as today.
        if (when.Date == now.Date) return $"today {t}";
        if (when.Date == now.Date.AddDays(1)) return $"tomorrow {t}";
        // Within the coming week the weekday is enough; beyond it the year shows only when it
        // differs from now's.
        return when < now.AddDays(7)
            ? $"{when.ToString("ddd", culture)} {t}"
            : $"{when.ToString(when.Year == now.Year ? "MMM d" : "MMM d, yyyy", culture)}, {t}";
    }
}
