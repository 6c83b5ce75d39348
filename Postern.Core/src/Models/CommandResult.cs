using System.Text.Json;
using System.Text.Json.Serialization;

namespace Postern.Core.Models;

/// <summary>
/// One entry of a <c>POST /v1/commands</c> result —
/// <c>{ id, ok: true|false, error: { code, message, detail }, data }</c>.
/// </summary>
public sealed record CommandResult
{
    /// <summary>the client command id the entry answers.</summary>
    public string Id { get; init; } = "";

    /// <summary>true when executed and positively confirmed.</summary>
    public bool Ok { get; init; }

    /// <summary>the failure reason; null on ok.</summary>
    public ApiError? Error { get; init; }

    /// <summary>type-specific result payload.</summary>
    public JsonElement? Data { get; init; }
}
