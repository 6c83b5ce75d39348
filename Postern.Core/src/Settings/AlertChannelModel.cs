using System.Text.Json.Nodes;

namespace Postern.Core.Settings;

/// <summary>What the Alerts screen is working with while these three settings are still being edited.
/// `Secret` is what's been typed into the field this session; the others are what the channel is (or would become) saved as.</summary>
public sealed record ChannelDraft(bool Enabled, string Server, string Topic, string Secret, bool ClearSecret);

/// <summary>Pure value extraction and request building for the Alerts screen.</summary>
public static class AlertChannelModel
{
    public static readonly string[] Kinds = ["ntfy", "discord", "gotify"];

    /// <summary>
    /// Any kind that isn't ntfy or discord is named Gotify.
    /// </summary>
    public static string Name(string kind) => kind switch { "ntfy" => "ntfy", "discord" => "Discord", _ => "Gotify" };

    public static ChannelDraft Draft(JsonObject channels, string kind)
    {
        // A missing or non-object entry gives null, and the draft then reads each field with its
        // default.
        var c = channels[kind] as JsonObject;
        return new(
            RuleModel.Bool(c, "enabled", false),
            kind == "discord" ? "" : RuleModel.Str(c, "server"),
            kind == "ntfy" ? RuleModel.Str(c, "topic") : "",
            "", false);
    }

    /// <summary>
    /// Only a flag saying whether a secret is stored is read back, so a saved secret never appears
    /// in the draft.
    /// </summary>
    public static bool SecretConfigured(JsonObject channels, string kind)
        => RuleModel.Bool(channels[kind], kind == "discord" ? "webhookConfigured" : "tokenConfigured", false);

    /// <summary>The whole channel row rather than a single field; the secret goes in only when one was typed or is being cleared.</summary>
    public static JsonObject Input(string kind, ChannelDraft d)
    {
        // Clearing sends an empty string. A blank or white-space-only entry sends no key, so the
        // stored secret is left as it is.
        var secret = d.ClearSecret ? "" : (d.Secret.Trim().Length > 0 ? d.Secret.Trim() : null);
        var spec = new JsonObject { ["enabled"] = d.Enabled };
        // Discord has no server field and only ntfy has a topic, matching the fields Draft reads.
        if (kind != "discord") spec["server"] = d.Server.Trim();
        if (kind == "ntfy") spec["topic"] = d.Topic.Trim();
        if (secret != null) spec[kind == "discord" ? "webhookUrl" : "token"] = secret;
        return new JsonObject { [kind] = spec };
    }

    /// <summary>Whether something differs from what's already on disk — typing into the secret box counts even before it's saved,
    /// because that's how the operator intends to turn it on.</summary>
    public static bool Dirty(ChannelDraft now, ChannelDraft saved) =>
        now.Enabled != saved.Enabled || now.Server != saved.Server || now.Topic != saved.Topic || now.Secret.Length > 0 || now.ClearSecret;
}
