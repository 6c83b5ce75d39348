/*
 * Turns a JSON discovery reply into typed settings for adding an account. Discover.Parse reads the
 * top-level fields and passes the imap and smtp objects to ServerCfg.From, which fills in
 * defaults. ServerCfg.ToJson writes server settings back with the host trimmed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Postern.App.Views.Settings;
internal sealed class ServerCfg
{
    public ServerCfg(string host, int port, string security)
    {
        Host = host;
        Port = port;
        Security = security;
    }

    public string Host { get; set; }
    public int Port { get; set; }
    public string Security { get; set; }

    /// <summary>
    /// Properties are settable, so edits made to the copy leave the original unchanged.
    /// </summary>
    public ServerCfg Copy() => new(Host, Port, Security);
    public JsonObject ToJson() => new()
    {
        ["host"] = Host.Trim(),
        ["port"] = Port,
        ["security"] = Security,
    };

    /// <summary>
    /// Returns null when the node is not an object; a port that is absent or unreadable as int
    /// becomes 0.
    /// </summary>
    public static ServerCfg? From(JsonNode? n)
    {
        if (n is not JsonObject o)
            return null;
        return new ServerCfg(
            Str(o, "host") ?? "",
            o["port"] is JsonValue portNode && portNode.TryGetValue<int>(out var port)
                ? port
                : 0,
            Str(o, "security") ?? "tls");
    }

    /// <summary>
    /// Yields null for a null object, a missing key or a non-string value, so callers supply
    /// defaults with ??.
    /// </summary>
    internal static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}

internal sealed record Discover(
    string Email,
    string Provider,
    string ProviderLabel,
    List<string> AuthMethods,
    ServerCfg? Imap,
    ServerCfg? Smtp,
    string? JmapSessionUrl,
    string? AppPasswordUrl,
    string? UsernameHint,
    string? Help)
{
    public static Discover Parse(JsonNode n, string email)
    {
        var o = n as JsonObject;
        // Non-string entries are dropped, e.g. ["password", 3] gives ["password"]; a missing array
        // gives an empty list.
        var methods = (o?["authMethods"] as JsonArray)
            ?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList() ?? [];
        // If n is not an object, o is null and every field falls back, with Email taken from the
        // argument.
        return new Discover(
            ServerCfg.Str(o!, "email") ?? email,
            ServerCfg.Str(o!, "provider") ?? "imap",
            ServerCfg.Str(o!, "providerLabel") ?? "",
            methods,
            ServerCfg.From(o?["imap"]),
            ServerCfg.From(o?["smtp"]),
            ServerCfg.Str(o!, "jmapSessionUrl"),
            ServerCfg.Str(o!, "appPasswordUrl"),
            ServerCfg.Str(o!, "usernameHint"),
            ServerCfg.Str(o!, "help"));
    }
}
