using System.Collections.Generic;

namespace Postern.Core.Api;

/// <summary>
/// The parameters of a thread list request. View is required; every other
/// parameter is optional and left out of the query when empty.
/// </summary>
public sealed record ThreadListQuery
{
    /// <summary>The list view, e.g. "recent" or "unified".</summary>
    public required string View { get; init; }

    public string? Q { get; init; }

    public string? Space { get; init; }

    public string? Mailbox { get; init; }

    public string? Split { get; init; }

    /// <summary>Opaque. Never parsed, never decoded.</summary>
    public string? Cursor { get; init; }

    public int? Limit { get; init; }

    /// <summary>The query string for this argument object, in stable parameter order.</summary>
    public string ToQueryString()
    {
        // View is always first and always emitted, even when empty; the other parameters follow in
        // a fixed order so equal queries give equal strings.
        var parts = new List<string> { "view=" + Uri.EscapeDataString(View) };
        Add("q", Q);
        Add("space", Space);
        Add("mailbox", Mailbox);
        Add("split", Split);
        Add("cursor", Cursor);
        // Limit is written as given, so zero or a negative value is sent for the hub to judge.
        if (Limit is { } limit)
        {
            // Int's default ToString can use culture formatting, but for an int it is only digits
            // and an optional '-', so no escaping is needed.
            parts.Add("limit=" + limit);
        }

        return string.Join("&", parts);

        void Add(string key, string? value)
        {
            // Null and empty strings are both omitted, so an empty search is the same as no
            // search.
            if (!string.IsNullOrEmpty(value))
            {
                parts.Add(key + "=" + Uri.EscapeDataString(value));
            }
        }
    }
}
