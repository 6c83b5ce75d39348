using System.Runtime.CompilerServices;

namespace Postern.Core.Models;

/// <summary>
/// RFC 2369 + RFC 8058 one-click list management.
/// </summary>
public sealed record ListUnsubscribe
{
    /// <summary>
    /// Either Url or Mailto may be null when the header lacks that form.
    /// </summary>
    public string? Url { get; init; }
    public string? Mailto { get; init; }
    public bool OneClick { get; init; }
}
