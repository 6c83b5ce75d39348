using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

/// <summary>Source-generated JSON context covering the REST, WebSocket and engine wire types.</summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]

// Errors
[JsonSerializable(typeof(ApiErrorBody))]

// Server info
[JsonSerializable(typeof(HubInfo))]
[JsonSerializable(typeof(AuthResult))]

// Client bootstrap
[JsonSerializable(typeof(Bootstrap))]

// Paged lists
[JsonSerializable(typeof(MailboxList))]
[JsonSerializable(typeof(FolderList))]
[JsonSerializable(typeof(SpaceList))]
[JsonSerializable(typeof(TagList))]
[JsonSerializable(typeof(ChangesPage))]

// Domain models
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

// Requests
[JsonSerializable(typeof(CheckMailRequest))]
[JsonSerializable(typeof(ThreadLookup))]
[JsonSerializable(typeof(AppTokenRequest))]


// WebSocket frames
[JsonSerializable(typeof(WsHello))]
[JsonSerializable(typeof(WsChanges))]
[JsonSerializable(typeof(WsNotification))]
[JsonSerializable(typeof(WsPairingRequest))]
[JsonSerializable(typeof(WsEngineStatus))]
[JsonSerializable(typeof(WsError))]
[JsonSerializable(typeof(WsAuth))]
[JsonSerializable(typeof(WsPing))]

// Engine stdout response lines
[JsonSerializable(typeof(EngineReadyLine))]

// String-to-string maps
[JsonSerializable(typeof(Dictionary<string, string>))]

// Command batch results
[JsonSerializable(typeof(CommandBatchResult))]
public sealed partial class PosternJsonContext : JsonSerializerContext { }
