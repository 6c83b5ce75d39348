/*
 * Describes one message attachment as an immutable record, with JSON-ignored aliases that expose
 * the id and content type under other names.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Postern.Core.Models;

public sealed record Attachment
{
    public required string Id { get; init; }
    public required string Filename { get; init; }
    public required string ContentType { get; init; }
    public long Size { get; init; }
    public bool? SizeEstimated { get; init; }
    public bool Inline { get; init; }
    public string? ContentId { get; init; }

    /// <summary>The id the attachment is fetched by.</summary>
    [JsonIgnore] public string PartId => Id;
    /// <summary>
    /// Alias of ContentType; JsonIgnore keeps it out of JSON, so the value is written only once.
    /// </summary>
    [JsonIgnore] public string MimeType => ContentType;
}
