using System.Text.Json;
using System.Text.Json.Serialization;
using Postern.Core.Models;

namespace Postern.Core.Json;

// One source-generated context per wire vocabulary: server responses + both
// directions of the desktop<->relay WebSocket protocol. Property names follow
// the web defaults (camelCase).
//
// WhenWritingNull omits properties whose value is null instead of writing
// them as null.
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
[JsonSerializable(typeof(WsHello))]
[JsonSerializable(typeof(WsChanges))]
[JsonSerializable(typeof(WsNotification))]
[JsonSerializable(typeof(WsPairingRequest))]
[JsonSerializable(typeof(WsEngineStatus))]
[JsonSerializable(typeof(WsError))]
[JsonSerializable(typeof(WsAuth))]
[JsonSerializable(typeof(WsPing))]
[JsonSerializable(typeof(EngineReadyLine))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(CommandBatchResult))]
public sealed partial class PosternJsonContext : JsonSerializerContext;
