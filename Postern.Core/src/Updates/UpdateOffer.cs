using Semver;

namespace Postern.Core.Updates;

/// <summary>One thing Postern can be offered: a single file, already checked.</summary>
public sealed record UpdateOffer(SemVersion Version, string Channel, UpdateFile File, string? Notes, DateTimeOffset? Date);
