using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Postern.Core.Settings;

namespace Postern.App.Views.Settings;

/// <summary>One page of a list read from the server, with the cursor for the next.</summary>
internal sealed class PagedList
{
    public List<JsonObject> Items { get; init; } = [];

    public string? Next { get; init; }

    /// <summary>
    /// Always builds a new instance; the existing one is never modified.
    /// </summary>
    public PagedList With(List<JsonObject> items, string? next)
        => new() { Items = items, Next = next };

    /// <summary>Swaps in the entry with the same id, keeping its place.</summary>
    public PagedList Replace(JsonObject item)
    {
        var id = RuleModel.Str(item, "id");
        // Every entry sharing the id is replaced, and an id not in the list leaves the page
        // unchanged.
        return With([.. Items.Select(x => RuleModel.Str(x, "id") == id ? item : x)], Next);
    }

    public PagedList Drop(string id)
        => With([.. Items.Where(x => RuleModel.Str(x, "id") != id)], Next);
}
