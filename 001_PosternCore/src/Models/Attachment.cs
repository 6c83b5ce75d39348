using System.Runtime.CompilerServices;

namespace Postern.Core.Models;

public sealed record Attachment
{
    public required string Id { get; init; }
    public required string Filename { get; init; }
    public required string ContentType { get; init; }
    public long Size { get; init; }
    /// <summary>
    /// Null leaves it unstated whether Size is exact, while false marks it as exact.
    /// </summary>
    public bool? SizeEstimated { get; init; }
    public bool Inline { get; init; }
    public string? ContentId { get; init; }
}
