using System.Runtime.CompilerServices;

namespace Postern.Core.Models;

/// <summary>
/// A point-of-use signal that one of the security invariants (HTML sanitisation,
/// attachment safety, transport security) suppressed content the agent would
/// otherwise have seen.
/// </summary>
public sealed record SecurityWarning
{
    /// <summary>Stable machine-readable kind, e.g. <c>html_over_size</c>, <c>html_svg_stripped</c>, <c>attachment_dangerous</c>.</summary>
    public required string Kind { get; init; }
    /// <summary>Short human-readable description for an LM to surface to the user.</summary>
    public required string Message { get; init; }
}
