using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

// Source-generated serialization metadata for every type the core reads or writes as JSON.
// Add new DTOs / new containers here.
//
// Web defaults (camelCase property names); properties that are null are skipped on write.
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ApiErrorBody))]

// Domain objects.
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

// Command / WebSocket request envelopes.
[JsonSerializable(typeof(CheckMailRequest))]
[JsonSerializable(typeof(ThreadLookup))]
[JsonSerializable(typeof(AppTokenRequest))]
[JsonSerializable(typeof(WsHello))]
[JsonSerializable(typeof(WsChanges))]
[JsonSerializable(typeof(WsNotification))]
[JsonSerializable(typeof(WsPairingRequest))]
[JsonSerializable(typeof(WsEngineStatus))]
[JsonSerializable(typeof(WsError))]
[JsonSerializable(typeof(WsAuth))]
[JsonSerializable(typeof(WsPing))]
[JsonSerializable(typeof(EngineReadyLine))]

// Containers.
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(CommandBatchResult))]
public sealed partial class PosternJsonContext : JsonSerializerContext;
