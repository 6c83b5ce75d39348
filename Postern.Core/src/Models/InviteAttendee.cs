using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>An attendee of a calendar invite (<see cref="CalendarInvite"/>), resolved to its mailbox address.</summary>
public sealed record InviteAttendee
{
    /// <summary>The attendee's mailbox address, as a bare — no display name — <see cref="Address"/>.</summary>
    [JsonPropertyName("address")] public required Address Address { get; init; }

    /// <summary>The attendee's <c>PARTSTAT</c> (RFC 5546 §3.2.12) — e.g. <c>"NEEDS-ACTION"</c>, <c>"ACCEPTED"</c>, <c>"DECLINED"</c>, <c>"TENTATIVE"</c>, <c>"DELEGATED"</c>.</summary>
    [JsonPropertyName("partStat")] public required string PartStat { get; init; }
}
