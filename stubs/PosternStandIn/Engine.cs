// Part of PosternStandIn (see Program.cs): the mail engine's local API and live socket.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using Postern.Core.Api;
using Postern.Core.Engine;
using Postern.Core.Json;
using Postern.Core.Live;
using Postern.Core.Models;

namespace Postern.StandIn;

/// <summary>
/// The engine as EngineSupervisor starts it and PosternApiClient and LiveConnection use it:
/// every request carries the Bearer token of the ready line; every answer is computed from the
/// <see cref="MailStore"/>.
/// </summary>
internal static class Engine
{
    public static async Task<int> RunAsync(Dictionary<string, string> options)
    {
        var hub = options.GetValueOrDefault("hub") ?? throw new ArgumentException("--hub is required");
        var dataDir = options.GetValueOrDefault("data-dir") ?? throw new ArgumentException("--data-dir is required");
        // A token this Hub didn't issue: the engine is signed out (exit 3), as the contract says.
        if (Hub.Holder(Environment.GetEnvironmentVariable(EngineProtocol.TokenEnv)) is not { } who)
        {
            Console.WriteLine("""{"event":"signedOut"}""");
            return EngineProtocol.ExitSignedOut;
        }

        Directory.CreateDirectory(dataDir);
        FileStream held;
        try
        {
            held = new FileStream(Path.Combine(dataDir, "engine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            Console.Error.WriteLine("another mail engine is running on this data folder");
            return EngineProtocol.ExitDataDirInUse;
        }

        var store = MailStore.Load(Path.Combine(dataDir, "messages.json"));
        var info = await HubInfoAsync(hub);
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var ctx = PosternJsonContext.Default;
        var app = Serve.Build(options.GetValueOrDefault("listen"));
        var sockets = new ConcurrentDictionary<Channel<(string? Text, int Close)>, bool>();
        var revoked = false;

        store.Changed += cursor =>
        {
            var frame = Frame("changes", new WsChanges { Cursor = cursor }, ctx.WsChanges);
            foreach (var socket in sockets.Keys)
            {
                socket.Writer.TryWrite((frame, 0));
            }
        };

        app.UseWebSockets();
        app.Use(async (http, next) =>
        {
            // The socket authenticates in its first frame; every other request by its header.
            if (http.Request.Path != "/api/v1/ws" &&
                (revoked || http.Request.Headers.Authorization != "Bearer " + token))
            {
                await Serve.Error(401, "unauthorized", "Sign in again.").ExecuteAsync(http);
                return;
            }
            await next(http);
        });

        app.MapGet("/api/v1/info", () => Serve.Json(info, ctx.HubInfo));
        app.MapGet("/api/v1/sync/bootstrap", () =>
        {
            var cursor = store.Cursor;
            var (mailboxes, folders, spaces, tags) = store.Navigation();
            return Serve.Json(new Bootstrap
            {
                Cursor = cursor,
                ServerTime = DateTimeOffset.UtcNow,
                Hub = info,
                User = who.User,
                Device = who.Device,
                Mailboxes = mailboxes,
                Folders = folders,
                Spaces = spaces,
                Tags = tags,
            }, ctx.Bootstrap);
        });
        app.MapGet("/api/v1/sync/changes", (long cursor, int? limit) =>
            store.Changes(cursor, limit ?? 1000) is { } page
                ? Serve.Json(page, ctx.ChangesPage)
                : Serve.Error(410, "cursor_expired", "This cursor is not from this engine's change log; bootstrap again."));
        app.MapGet("/api/v1/mailboxes", () => Serve.Json(new MailboxList { Mailboxes = store.Navigation().Mailboxes }, ctx.MailboxList));
        app.MapGet("/api/v1/folders", () => Serve.Json(new FolderList { Folders = store.Navigation().Folders }, ctx.FolderList));
        app.MapGet("/api/v1/spaces", () => Serve.Json(new SpaceList { Spaces = store.Navigation().Spaces }, ctx.SpaceList));
        app.MapGet("/api/v1/counts", (string? space, string? mailbox) => Serve.Json(store.Count(space, mailbox), ctx.Counts));
        app.MapGet("/api/v1/threads", (string? view, string? q, string? space, string? mailbox, string? split, string? cursor, int? limit) =>
            string.IsNullOrEmpty(view)
                ? Serve.Error(400, "bad_request", "A view is required.")
                : Serve.Json(store.List(new ThreadListQuery
                {
                    View = view, Q = q, Space = space, Mailbox = mailbox, Split = split, Cursor = cursor, Limit = limit,
                }), ctx.ThreadPage));
        app.MapGet("/api/v1/threads/lookup", (string? messageIdHeader) =>
            store.Lookup(messageIdHeader ?? "") is { } found
                ? Serve.Json(found, ctx.ThreadLookup)
                : Serve.Error(404, "not_found", "No message has this Message-ID."));
        app.MapGet("/api/v1/threads/{id}", (string id) =>
            store.Detail(id) is { } detail ? Serve.Json(detail, ctx.ThreadDetail) : Serve.Error(404, "not_found", "No such conversation."));
        app.MapGet("/api/v1/messages/{id}/body", (string id) =>
            store.Body(id) is { } body ? Serve.Json(body, ctx.MessageBody) : Serve.Error(404, "not_found", "No such message."));
        app.MapGet("/api/v1/attachments/{id}", (string id, string? download) =>
            store.File(id) is { } file
                ? Results.File(file.Bytes, file.Meta.ContentType, download == "1" ? file.Meta.Filename : null)
                : Serve.Error(404, "not_found", "No such attachment."));
        app.MapGet("/api/v1/search/suggest", (string? q) => Results.Text(new JsonObject
        {
            ["suggestions"] = new JsonArray([.. store.Suggest(q ?? "").Select(s =>
                (JsonNode)new JsonObject { ["kind"] = s.Kind, ["label"] = s.Label, ["insert"] = s.Insert })]),
        }.ToJsonString(), "application/json"));
        app.MapPost("/api/v1/mailboxes/check", async (HttpRequest req) =>
        {
            var body = await Read(req, ctx.CheckMailRequest);
            return store.Check(body?.MailboxId)
                ? Serve.Json(new CheckMailResult { Ok = true }, ctx.CheckMailResult)
                : Serve.Error(404, "not_found", "No such mailbox.");
        });
        app.MapPost("/api/v1/commands", async (HttpRequest req) =>
        {
            List<MailCommand>? commands;
            try
            {
                commands = (await JsonNode.ParseAsync(req.Body))?["commands"]?.Deserialize<List<MailCommand>>(JsonSerializerOptions.Web);
            }
            catch (JsonException)
            {
                commands = null;
            }
            return commands is null
                ? Serve.Error(400, "bad_request", "Send {\"commands\":[...]}.")
                : Serve.Json(store.Run(commands), ctx.CommandBatchResult);
        });
        app.MapPost("/api/v1/auth/logout", () =>
        {
            // This device is signed out: its token stops working and its sockets are told so.
            revoked = true;
            foreach (var socket in sockets.Keys)
            {
                socket.Writer.TryWrite(("""{"type":"session.revoked"}""", LiveConnection.CloseRevoked));
            }
            return Results.Text("""{"ok":true}""", "application/json");
        });

        app.Map("/api/v1/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                await Serve.Error(400, "bad_request", "This is the live socket.").ExecuteAsync(http);
                return;
            }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, app.Lifetime.ApplicationStopping);
            using (var first = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
            {
                first.CancelAfter(TimeSpan.FromSeconds(10));
                if (TypeOf(await ReceiveAsync(ws, first.Token)) is not { Type: "auth" } auth || auth.Token != token || revoked)
                {
                    await CloseAsync(ws, LiveConnection.CloseUnauthorized);
                    return;
                }
            }

            var outbox = Channel.CreateUnbounded<(string? Text, int Close)>();
            outbox.Writer.TryWrite((Frame("hello", new WsHello
            {
                Cursor = store.Cursor, ServerTime = DateTimeOffset.UtcNow, DeviceId = who.Device.Id,
            }, ctx.WsHello), 0));
            sockets[outbox] = true;
            var writer = WriteAsync(ws, outbox.Reader, stop.Token);
            try
            {
                while (await ReceiveAsync(ws, stop.Token) is { } text)
                {
                    switch (TypeOf(text)?.Type)
                    {
                        case "ping":
                            outbox.Writer.TryWrite(("""{"type":"pong"}""", 0));
                            break;
                        // A second auth frame on one connection is refused.
                        case "auth":
                            outbox.Writer.TryWrite((null, LiveConnection.CloseUnauthorized));
                            break;
                    }
                }
            }
            finally
            {
                sockets.TryRemove(outbox, out var _);
                outbox.Writer.TryComplete();
                await writer;
            }
        });

        try
        {
            return await Serve.RunAsync(app, url => new EngineReadyLine { Event = "ready", Url = url, Token = token });
        }
        finally
        {
            held.Dispose();
        }
    }

    /// <summary>The Hub's own description, as the engine reports it; offline when the Hub doesn't answer.</summary>
    private static async Task<HubInfo> HubInfoAsync(string origin)
    {
        var engine = new HubInfo { Mode = "engine", HubUrl = origin, EngineVersion = typeof(Engine).Assembly.GetName().Version?.ToString(), PendingChanges = 0 };
        try
        {
            using var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
            var hub = await new HubClient(http).GetInfoAsync(new Uri(origin));
            return hub with { Mode = engine.Mode, HubUrl = origin, EngineVersion = engine.EngineVersion, HubOnline = true, PendingChanges = 0 };
        }
        catch (Exception e) when (e is PosternApiException or UriFormatException)
        {
            Console.Error.WriteLine("hub not reached: " + e.Message);
            return engine with { Name = origin, ApiVersion = 1, HubOnline = false, WebPushPublicKey = "" };
        }
    }

    private static string Frame<T>(string type, T body, JsonTypeInfo<T> info)
    {
        var frame = JsonSerializer.SerializeToNode(body, info)!.AsObject();
        frame["type"] = type;
        return frame.ToJsonString();
    }

    private static (string? Type, string? Token)? TypeOf(string? text)
    {
        try
        {
            var node = text is null ? null : JsonNode.Parse(text) as JsonObject;
            return node is null ? null : ((string?)node["type"], (string?)node["token"]);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task WriteAsync(WebSocket ws, ChannelReader<(string? Text, int Close)> outbox, CancellationToken ct)
    {
        try
        {
            await foreach (var (text, close) in outbox.ReadAllAsync(ct))
            {
                if (text is not null)
                {
                    await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
                }
                if (close != 0)
                {
                    await CloseAsync(ws, close);
                    return;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
        {
        }
    }

    private static async Task CloseAsync(WebSocket ws, int status)
    {
        try
        {
            await ws.CloseOutputAsync((WebSocketCloseStatus)status, status == LiveConnection.CloseRevoked ? "revoked" : "unauthorized", default);
        }
        catch (Exception e) when (e is WebSocketException or IOException)
        {
        }
    }

    /// <summary>The next text message, or null once the socket closes, breaks or is told to stop.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    private static async Task<T?> Read<T>(HttpRequest req, JsonTypeInfo<T> type)
    {
        try
        {
            return req.ContentLength is 0 ? default : await JsonSerializer.DeserializeAsync(req.Body, type);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
