/*
 * Tests date logic for snoozing and scheduling. SnoozeParser turns a typed phrase into a local
 * time after a fixed now, and Presets builds the snooze, send-later and follow-up choices for that
 * now, plus the hint and description text shown beside them. Expectations use the invariant
 * culture so they read the same on every machine.
 */
using System.Globalization;
using Postern.Core.Commands;

namespace Postern.Core.Tests;

public class SnoozeTests
{
    // A Wednesday morning.
    static readonly DateTime Now = new(2025, 6, 11, 10, 30, 0);

    [Theory]
    [InlineData("in 2 hours", "2025-06-11 12:30")]
    [InlineData("after a week", "2025-06-18 08:00")]
    [InlineData("Tomorrow at 9am", "2025-06-12 09:00")]
    [InlineData("9:15", "2025-06-12 09:15")]
    [InlineData("next fri", "2025-06-20 08:00")]
    [InlineData("wednesday", "2025-06-18 08:00")]
    [InlineData("mar 3", "2026-03-03 08:00")]
    [InlineData("today", "2025-06-12 08:00")]
    [InlineData("feb 30", null)]
    [InlineData("25:00", null)]
    public void Phrases_land_on_a_future_minute(string phrase, string? when)
    {
        // A phrase without a time lands at 08:00. A time or today that has already passed moves to
        // the next day, and naming today's weekday means a week ahead. An impossible date or hour
        // gives null.
        Assert.Equal(when, SnoozeParser.Parse(phrase, Now)?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Months_overflow_the_way_the_web_app_counts_them()
    {
        // The 31st plus one month overflows the short month and lands on the 3rd of the month
        // after, rather than clamping.
        Assert.Equal(new DateTime(2025, 3, 3, 8, 0, 0), SnoozeParser.Parse("in 1 month", new DateTime(2025, 1, 31, 10, 0, 0)));
    }

    static string[] Rows(List<TimePreset> presets) =>
        [.. presets.Select(p => p.Id + " " + p.Local.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture))];

    [Fact]
    public void Snooze_presets_on_a_weekday_morning_offer_the_whole_week()
    {
        Assert.Equal(["laterToday 06-11 13:00", "thisEvening 06-11 18:00", "tomorrow 06-12 08:00",
                      "thisWeekend 06-14 09:00", "nextWeek 06-16 08:00", "nextMonth 07-11 08:00"], Rows(Presets.Snooze(Now)));
    }

    [Fact]
    public void Snooze_presets_on_a_sunday_evening_skip_to_the_monday_after_next()
    {
        // On a Sunday evening the same-day and weekend choices drop out, and next week skips past
        // the Monday that is tomorrow.
        Assert.Equal(["tomorrow 06-16 08:00", "nextWeek 06-23 08:00", "nextMonth 07-15 08:00"],
            Rows(Presets.Snooze(new DateTime(2025, 6, 15, 19, 0, 0))));
    }

    [Fact]
    public void Send_later_after_four_on_a_monday_drops_the_evening_and_means_next_monday()
    {
        Assert.Equal(["tomorrowMorning 06-17 08:00", "tomorrowAfternoon 06-17 13:00", "monday 06-23 08:00"],
            Rows(Presets.SendLater(new DateTime(2025, 6, 16, 17, 0, 0))));
        // The last follow-up choice lands two weeks out at 08:00.
        Assert.Equal("2weeks 06-25 08:00", Rows(Presets.FollowUp(Now))[^1]);
    }

    [Fact]
    public void Hints_do_not_repeat_their_label_and_far_dates_read_as_dates()
    {
        var inv = CultureInfo.InvariantCulture;
        var presets = Presets.Snooze(Now).ToDictionary(p => p.Id);
        // Hints leave out what the label already says. The next day or the same day shows only the
        // time, later in the week adds the weekday, further out shows month and day, and another
        // year adds the year.
        Assert.Equal("08:00", Presets.Hint(presets["tomorrow"], Now, inv));
        Assert.Equal("18:00", Presets.Hint(presets["thisEvening"], Now, inv));
        Assert.Equal("Sat 09:00", Presets.Hint(presets["thisWeekend"], Now, inv));
        Assert.Equal("Jul 11, 08:00", Presets.Hint(presets["nextMonth"], Now, inv));
        Assert.Equal("Jan 2, 2026, 08:00", Presets.Describe(new DateTime(2026, 1, 2, 8, 0, 0), Now, inv));
        Assert.Equal(("custom", new DateTime(2025, 6, 12, 9, 0, 0)), (Presets.Parse("tmrw 9am", Now)!.Id, Presets.Parse("tmrw 9am", Now)!.Local));
    }
}
