using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

/// <summary>
/// NativeAOT/trim-friendly JSON source generation context.
///
/// Every type that passes through <c>System.Text.Json</c> is listed here.
/// This avoids reflection-based serialization, producing smaller binaries
/// and eliminating the risk of trim warnings.
/// </summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
// Top-level error/discovery envelopes.
[JsonSerializable(typeof(ApiErrorBody))]
[JsonSerializable(typeof(HubInfo))]
[JsonSerializable(typeof(AuthResult))]
[JsonSerializable(typeof(Bootstrap))]
[JsonSerializable(typeof(ChangesPage))]

// List wrappers.
[JsonSerializable(typeof(MailboxList))]
[JsonSerializable(typeof(FolderList))]
[JsonSerializable(typeof(SpaceList))]
[JsonSerializable(typeof(TagList))]

// Entity records.
[JsonSerializable(typeof(Mailbox))]
[JsonSerializable(typeof(Folder))]
[JsonSerializable(typeof(Space))]
[JsonSerializable(typeof(Tag))]
[JsonSerializable(typeof(Message))]
[JsonSerializable(typeof(ThreadSummary))]
[JsonSerializable(typeof(ThreadPage))]
[JsonSerializable(typeof(ThreadDetail))]
[JsonSerializable(typeof(MessageBody))]
[JsonSerializable(typeof(Counts))]
[JsonSerializable(typeof(CheckMailResult))]

// Request bodies.
[JsonSerializable(typeof(CheckMailRequest))]
[JsonSerializable(typeof(ThreadLookup))]
[JsonSerializable(typeof(AppTokenRequest))]

// WebSocket frame parsing.
[JsonSerializable(typeof(WsHello))]
[JsonSerializable(typeof(WsChanges))]
[JsonSerializable(typeof(WsNotification))]
[JsonSerializable(typeof(WsPairingRequest))]
[JsonSerializable(typeof(WsEngineStatus))]
[JsonSerializable(typeof(WsError))]
[JsonSerializable(typeof(WsAuth))]
[JsonSerializable(typeof(WsPing))]

// Engine management.
[JsonSerializable(typeof(EngineReadyLine))]
[JsonSerializable(typeof(Dictionary<string, string>))]

// Command endpoint response.
[JsonSerializable(typeof(CommandBatchResult))]
public sealed partial class PosternJsonContext : JsonSerializerContext;
