using System.Text.Json;

namespace Postern.Core.Models;

/// <summary>The `{"error":{code,message,details?}}` error body.</summary>
public sealed record ApiErrorBody
{
    /// <summary>
    /// When the JSON lacks "error", this defaults to an empty ApiError instead of null, so callers
    /// can read Code without a null check.
    /// </summary>
    public ApiError Error { get; init; } = new();
}

/// <summary>
/// Code and Message default to empty strings when absent; only Details is nullable.
/// </summary>
public sealed record ApiError
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";

    /// <summary>Raw JSON of the `details` object; callers pick members by contract.</summary>
    public JsonElement? Details { get; init; }
}
