using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

// Source-generated metadata for every type that crosses the local HTTP API.
// The context is the single, AOT/trim-safe serialization surface.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ApiErrorBody))]
[JsonSerializable(typeof(HubInfo))]
[JsonSerializable(typeof(AuthResult))]
[JsonSerializable(typeof(Bootstrap))]
[JsonSerializable(typeof(ChangesPage))]
[JsonSerializable(typeof(MailboxList))]
[JsonSerializable(typeof(FolderList))]
[JsonSerializable(typeof(SpaceList))]
[JsonSerializable(typeof(TagList))]
[JsonSerializable(typeof(Mailbox))]
[JsonSerializable(typeof(Folder))]
[JsonSerializable(typeof(Space))]
[JsonSerializable(typeof(Tag))]
[JsonSerializable(typeof(ThreadSummary))]
[JsonSerializable(typeof(ThreadPage))]
[JsonSerializable(typeof(ThreadDetail))]
[JsonSerializable(typeof(Message))]
[JsonSerializable(typeof(MessageBody))]
[JsonSerializable(typeof(Counts))]
[JsonSerializable(typeof(CheckMailResult))]
[JsonSerializable(typeof(CheckMailRequest))]
[JsonSerializable(typeof(ThreadLookup))]
[JsonSerializable(typeof(AppTokenRequest))]
[JsonSerializable(typeof(Dictionary<string, string>))]
// WebSocket push messages.
[JsonSerializable(typeof(WsHello))]
[JsonSerializable(typeof(WsChanges))]
[JsonSerializable(typeof(WsNotification))]
[JsonSerializable(typeof(WsPairingRequest))]
[JsonSerializable(typeof(WsEngineStatus))]
[JsonSerializable(typeof(WsError))]
[JsonSerializable(typeof(WsAuth))]
[JsonSerializable(typeof(WsPing))]
// The engine's readiness line.
[JsonSerializable(typeof(EngineReadyLine))]
// Batched-command results.
[JsonSerializable(typeof(CommandBatchResult))]
public sealed partial class PosternJsonContext : JsonSerializerContext;
