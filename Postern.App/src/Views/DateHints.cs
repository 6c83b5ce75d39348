using Postern.Core.Commands;

namespace Postern.App.Views;

/// <summary>Short words for a moment, as the pickers show it beside their choices.</summary>
public static class DateHints
{
    /// <summary>When a time lands, seen from now: "today 6:00 PM", "tomorrow 8:00 AM", "Mon 9:00 AM".</summary>
    public static string DateHint(DateTime when, DateTime now) => Presets.Describe(when, now);
}
