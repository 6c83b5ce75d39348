using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>Calendar-invite metadata the client parsed from a text/calendar MIME part. The host sends this with the originating user's confirmation request and <c>POST /push/test</c>, so a push-message extension can show <i>Accept / Tentative / Decline</i> on the toast and answer it locally with an iTIP <c>REPLY</c> via <c>/message/invite/rsvp</c>. This is pure data — the model doesn't parse or construct invites; the client owns iTIP semantics.</summary>
public sealed record CalendarInvite
{
    /// <summary>iTIP <c>METHOD</c> — e.g. <c>"REQUEST"</c>, <c>"CANCEL"</c>.</summary>
    [JsonPropertyName("method")] public required string Method { get; init; }

    /// <summary>The invite's iCalendar <c>UID</c>; the host uses it to correlate the eventual RSVP response.</summary>
    [JsonPropertyName("uid")] public required string Uid { get; init; }

    /// <summary>The invite's <c>SUMMARY</c> (title), if present.</summary>
    [JsonPropertyName("summary")] public string? Summary { get; init; }

    /// <summary>The event's <c>DTSTART</c>, in UTC.</summary>
    [JsonPropertyName("start")] public required DateTimeOffset Start { get; init; }

    /// <summary>The event's <c>DTEND</c>, in UTC, if present.</summary>
    [JsonPropertyName("end")] public DateTimeOffset? End { get; init; }

    /// <summary>Whether the event is an all-day (date-only) event rather than a timed one.</summary>
    [JsonPropertyName("allDay")] public required bool AllDay { get; init; }

    /// <summary>The event's <c>LOCATION</c>, if present.</summary>
    [JsonPropertyName("location")] public string? Location { get; init; }

    /// <summary>The <c>ORGANIZER</c>, resolved to a mailbox address when the invite's <c>CAL-ADDRESS</c> includes one.</summary>
    [JsonPropertyName("organizer")] public Address? Organizer { get; init; }

    /// <summary>The <c>ATTENDEE</c>s with a resolved mailbox address (a <c>CAL-ADDRESS</c> with no mailbox, such as a group or resource id, is skipped).</summary>
    [JsonPropertyName("attendees")] public required List<InviteAttendee> Attendees { get; init; }

    /// <summary>The <b>originating user's own</b> <c>PARTSTAT</c> — the <i>"Attended?"</i> answer ext-push-message renders as the Accept/Tentative/Decline picker. Present <i>only</i> when the user's own mailbox address is itself ATTENDEE on the invite (i.e. it's an invite <i>to</i> that user); absent otherwise — an invite addressed wholly to someone else can't carry an RSVP answer for the user, and the confirmation request leaves this <c>null</c> rather than fabricating one.</summary>
    [JsonPropertyName("myStatus")] public string? MyStatus { get; init; }
}
