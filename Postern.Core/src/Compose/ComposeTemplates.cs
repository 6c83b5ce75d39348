using System.Text.Json.Nodes;

namespace Postern.Core.Compose;

// One reusable message. Shortcut is what ";name" expands on. Subject and Html
// are starting points, not bindings: expanding never changes a subject the
// person has already typed.
public sealed record ComposeTemplate(string Id, string Name, string? Shortcut, string? Subject, string Html, int SortOrder);

/// <summary>
/// Parse drops entries without an id and turns an empty shortcut or subject into null. A missing or
/// non-integer sortOrder becomes 0, so such templates sort first. OrderBy is stable, so ties keep
/// the server's order.
/// </summary>
public static class ComposeTemplates
{
    // A templates answer, tolerant both ways: a server without the feature sends
    // none, and one further in the future than this client skips unfamiliar keys.
    public static List<ComposeTemplate> Parse(JsonNode? answer) =>
        ((answer?["templates"]) as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(t => new ComposeTemplate(
                (string?)t["id"] ?? "",
                (string?)t["name"] ?? "",
                (string?)t["shortcut"] is { Length: > 0 } s ? s : null,
                (string?)t["subject"] is { Length: > 0 } u ? u : null,
                (string?)t["html"] ?? "",
                (t["sortOrder"] as JsonValue is { } n && n.TryGetValue<int>(out var o)) ? o : 0))
            .Where(t => t.Id.Length > 0)
            .OrderBy(t => t.SortOrder)
            .ToList();

    // A template's subject fills an empty subject and leaves anything typed
    // alone. Applying one to a message already being written must never erase
    // what the person wrote.
    public static string SubjectAfter(string current, ComposeTemplate template)
        => current.Length == 0 && template.Subject is { Length: > 0 } s ? s : current;

    // The hint a menu row shows beside a template's name: its shortcut, spelled
    // the way it is typed in the editor.
    public static string? MenuHint(ComposeTemplate template)
        => template.Shortcut is { Length: > 0 } shortcut ? ";" + shortcut : null;
}
