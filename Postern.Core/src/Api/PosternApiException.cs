using System.Net;
using System.Text.Json;

namespace Postern.Core.Api;

/// <summary>
/// A named failure, safe to show: a code from the hub's catalogue or one the client
/// sets itself, the status when there is one, and a message that never carries
/// token material or secret material.
/// </summary>
public sealed class PosternApiException : Exception
{
    public PosternApiException(
        HttpStatusCode? status,
        string code,
        string message,
        Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Code = code;
    }

    public HttpStatusCode? Status { get; }

    public string Code { get; }

    /// <summary>401: the account behind these credentials is gone or the token is dead.</summary>
    public bool IsUnauthorized => Code == "unauthorized" || Status == HttpStatusCode.Unauthorized;

    /// <summary>Structured detail the hub attached for a few codes.</summary>
    public JsonElement? Details { get; init; }
}
