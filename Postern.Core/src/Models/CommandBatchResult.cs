using System.Text.Json;
using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// <c>POST /v1/commands</c> body — one <see cref="CommandResult"/> per submitted command,
/// plus the highest event cursor produced by executed commands.
/// </summary>
public sealed record CommandBatchResult
{
    /// <summary>one entry per command, in submission order.</summary>
    public List<CommandResult> Results { get; init; } = new();

    /// <summary>highest event cursor produced by executed commands; null when none executed.</summary>
    [JsonPropertyName("events_cursor")]
    public long? Cursor { get; init; }
}
