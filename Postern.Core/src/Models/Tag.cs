namespace Postern.Core.Models;

/// <summary>
/// A user-defined cross-account label (the local mirror of an EmailTag whose JmapId is null).
/// The Id is an opaque local key such as "tag:默认", assigned by the client and mirrored to
/// legacy TS_EMAIL_TAG.classid — it is NOT a literal JMAP keyword.
/// </summary>
public sealed record Tag
{
    /// <summary>
    /// Treat as an opaque key and never send it as a keyword; only the display Name can change
    /// without breaking tag references in ThreadSummary.TagIds.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>Display name (no "TS_" prefix).</summary>
    public string Name { get; init; } = "";
    /// <summary>Legacy hex colour without the leading '#', e.g. "1E90FF"; may be null.</summary>
    public string? Color { get; init; }
    public int SortOrder { get; init; }
}
