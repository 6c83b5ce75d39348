using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Postern.Core.Models;

/// <summary>
/// A parsed calendar invite carried as a <c>text/calendar</c> body part or a
/// <c>.ics</c> attachment.
/// </summary>
public sealed record CalendarInvite
{
    /// <summary>
    /// Holds the RFC 5546 method of the invite, such as REQUEST or CANCEL.
    /// </summary>
    public required string Method { get; init; }
    public required string Uid { get; init; }
    public required string Summary { get; init; }
    public required DateTimeOffset Start { get; init; }
    /// <summary>
    /// Null means the invite carries no end time.
    /// </summary>
    public DateTimeOffset? End { get; init; }
    public bool AllDay { get; init; }
    public string? Location { get; init; }
    public Address? Organizer { get; init; }
    /// <summary>
    /// Starts as an empty list, so a reader can enumerate it without a null check.
    /// </summary>
    public List<InviteAttendee> Attendees { get; init; } = new();
    /// <summary>Our own RFC 5545 / RFC 5546 PARTSTAT for this invite (NEEDS-ACTION, ACCEPTED, …), or null.</summary>
    public string? MyStatus { get; init; }
}

/// <summary>
/// One attendee of an invite, keyed by Email, with a display Name that may be null.
/// </summary>
public sealed record InviteAttendee
{
    public string? Name { get; init; }
    public required string Email { get; init; }
    /// <summary>RFC 5545 PARTSTAT: NEEDS-ACTION, ACCEPTED, DECLINED, TENTATIVE, DELEGATED.</summary>
    public required string Status { get; init; }
}
