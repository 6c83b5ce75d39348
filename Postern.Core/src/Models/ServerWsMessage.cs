using System.Text.Json;
using Postern.Core.Json;

namespace Postern.Core.Models;

/// <summary>
/// A frame <c>/v1/events/ws</c> sends the client, discriminated by its <c>type</c> field:
/// the <c>hello</c> greeting that confirms a connection, <c>changes</c> push hints that work is
/// pending, <c>notification</c> pushes, <c>pairing.request</c>, <c>session.revoked</c>,
/// <c>engine.status</c>, <c>error</c>, and <c>pong</c> heartbeat answers.
///
/// Deserialization reads the envelope <c>type</c> by hand and picks the variant type; a
/// well-formed frame whose type this build doesn't know surfaces as <see cref="WsUnknown"/>.
/// Variants deserialize through <see cref="PosternJsonContext"/>.
/// </summary>
public abstract record ServerWsMessage
{
    /// <summary>
    /// Parses one frame, or null when its body is not valid JSON, it is not an object, its
    /// <c>type</c> field is missing or not a string, or the variant fails to deserialize.
    /// An unmodeled type on a well-formed object returns <see cref="WsUnknown"/>.
    /// </summary>
    public static ServerWsMessage? Parse(string text)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone copies the root out of the pooled document, which the using disposes at the
            // end of this block; without it root would point into freed buffers.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Truncated or non-JSON text is swallowed here so one bad frame never throws into the
            // socket read loop.
            return null;
        }

        // A bare array, number or type-less object is not a frame at all, so it yields null
        // instead of WsUnknown.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("type", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var ctx = PosternJsonContext.Default;
        try
        {
            // Only variants with payload fields go through the context; session.revoked and pong
            // are built directly because their frames carry nothing beyond type.
            return typeEl.GetString() switch
            {
                "hello" => root.Deserialize(ctx.WsHello),
                "changes" => root.Deserialize(ctx.WsChanges),
                "notification" => root.Deserialize(ctx.WsNotification),
                "pairing.request" => root.Deserialize(ctx.WsPairingRequest),
                "session.revoked" => new WsSessionRevoked(),
                "pong" => new WsPong(),
                "engine.status" => root.Deserialize(ctx.WsEngineStatus),
                "error" => root.Deserialize(ctx.WsError),
                var unknown => new WsUnknown { Type = unknown ?? "" },
            };
        }
        catch (JsonException)
        {
            // A known type whose fields don't fit its variant (say a string cursor) is dropped
            // like malformed JSON rather than falling back to WsUnknown.
            return null;
        }
    }
}

/// <summary>
/// <c>type: "hello"</c> — connection greeting: confirms authentication at connect time.
/// <see cref="Cursor"/> is the current event horizon — a client should reconcile from there via
/// <c>GET /v1/events</c> rather than assume it saw every change since its persisted cursor.
/// <see cref="DeviceId"/> echoes the device-bound identity of this socket.
/// </summary>
public sealed record WsHello : ServerWsMessage
{
    /// <summary>the current highest event id.</summary>
    public long Cursor { get; init; }

    /// <summary>server clock when the socket attached.</summary>
    public DateTimeOffset ServerTime { get; init; }

    /// <summary>echo of the authenticated device id this socket is bound to.</summary>
    public string DeviceId { get; init; } = "";
}

/// <summary>
/// <c>type: "changes"</c> — a server-pushed wake-up, not data in itself. Carries only the new
/// cursor: anything the client needs to do about a change goes through <c>GET /v1/events</c>.
/// </summary>
public sealed record WsChanges : ServerWsMessage
{
    /// <summary>new high-water event id.</summary>
    public long Cursor { get; init; }
}
