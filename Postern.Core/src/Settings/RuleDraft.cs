/*
 * Mutable holders for a rule under edit: RuleDraft gathers its name, scope, condition and
 * exception lists, and the actions in Then, each list entry pairing a fixed key with a replaceable
 * JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Postern.Core.Settings;

public sealed class ConditionItem
{
    public ConditionItem(string key, JsonObject c)
    {
        Key = key;
        C = c;
    }

    /// <summary>
    /// Key is fixed at construction while C can be swapped, so an entry keeps its identity when its
    /// JSON is replaced.
    /// </summary>
    public string Key { get; }
    public JsonObject C { get; set; }
}

public sealed class ThenItem
{
    public ThenItem(string key, JsonObject a)
    {
        Key = key;
        A = a;
    }

    public string Key { get; }
    public JsonObject A { get; set; }

    /// <summary>
    /// Read from A on each access, so it follows any replacement of A.
    /// </summary>
    public string Type => RuleModel.Str(A, "type");
}

/// <summary>A rule being made or edited.</summary>
public sealed class RuleDraft
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Query { get; set; } = "";
    public List<string> MailboxIds { get; set; } = [];
    public List<ConditionItem> Conditions { get; set; } = [];
    public List<ConditionItem> Exceptions { get; set; } = [];
    public string Match { get; set; } = "all";
    public string Mode { get; set; } = "live";
    public bool ModeTouched { get; set; }
    /// <summary>Whether a matching rule ends the others.</summary>
    public bool StopProcessing { get; set; }
    public List<ThenItem> Then { get; set; } = [];
}
