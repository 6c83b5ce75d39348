#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8597 // Thrown value may be null

namespace Postern.Core.Json
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using StjCodeGenJsonCommentHandling = global::System.Text.Json.JsonCommentHandling;
    using StjCodeGenJsonDocument = global::System.Text.Json.JsonDocument;
    using StjCodeGenJsonException = global::System.Text.Json.JsonException;
    using StjCodeGenJsonIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition;
    using StjCodeGenJsonNamingPolicy = global::System.Text.Json.JsonNamingPolicy;
    using StjCodeGenJsonReaderState = global::System.Text.Json.JsonReaderState;
    using StjCodeGenJsonSerializer = global::System.Text.Json.JsonSerializer;
    using StjCodeGenJsonSerializerOptions = global::System.Text.Json.JsonSerializerOptions;
    using StjCodeGenJsonTokenType = global::System.Text.Json.JsonTokenType;
    using StjCodeGenJsonValueKind = global::System.Text.Json.JsonValueKind;
    using StjCodeGenJsonWriterOptions = global::System.Text.Json.JsonWriterOptions;
    using StjCodeGenUtf8JsonReader = global::System.Text.Json.Utf8JsonReader;
    using StjCodeGenUtf8JsonWriter = global::System.Text.Json.Utf8JsonWriter;
    using StjCodeGenJsonConverter = global::System.Text.Json.Serialization.JsonConverter;
    using StjCodeGenJsonConverterFactory = global::System.Text.Json.Serialization.JsonConverterFactory;
    using StjCodeGenJsonIgnoreAttribute = global::System.Text.Json.Serialization.JsonIgnoreAttribute;
    using StjCodeGenJsonNumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling;
    using StjCodeGenJsonObjectCreationHandling = global::System.Text.Json.Serialization.JsonObjectCreationHandling;
    using StjCodeGenJsonSerializerContext = global::System.Text.Json.Serialization.JsonSerializerContext;
    using StjCodeGenJsonSourceGenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode;
    using StjCodeGenJsonUnknownTypeHandling = global::System.Text.Json.Serialization.JsonUnknownTypeHandling;
    using StjCodeGenReferenceHandler = global::System.Text.Json.Serialization.ReferenceHandler;
    using StjCodeGenMetadataJsonMetadataServices = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices;
    using StjCodeGenMetadataJsonObjectInfoValues = global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<object>;
    using StjCodeGenMetadataJsonParameterInfoValues = global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues;
    using StjCodeGenMetadataJsonPolymorphismOptions = global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions;
    using StjCodeGenMetadataJsonPropertyInfo = global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo;
    using StjCodeGenMetadataJsonPropertyInfoValues = global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>;
    using StjCodeGenMetadataJsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonTypeInfo;
    using StjCodeGenMetadataJsonTypeInfoKind = global::System.Text.Json.Serialization.Metadata.JsonTypeInfoKind;
    using StjCodeGenMetadataJsonTypeInfoResolver = global::System.Text.Json.Serialization.Metadata.JsonTypeInfoResolver;

    public sealed partial class PosternJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Creates a new instance of <see cref="PosternJsonContext"/>.
        /// </summary>
        public PosternJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="PosternJsonContext"/>
        /// using the provided <paramref name="options"/>.
        /// </summary>
        public PosternJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        private void ListThreadSummarySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Postern.Core.Models.ThreadSummary>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ThreadSummarySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> ListString
        {
            get => _ListString ??= (JsonTypeInfo<global::System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>));
        }

        private JsonTypeInfo<global::System.Collections.Generic.List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<string>> jsonTypeInfo))
            {
                var objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                writer.WriteStringValue(value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        private JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options)!;
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
        {
            get => _JsonElement ??= (JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));
        }

        private JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, JsonMetadataServices.JsonElementConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> NullableJsonElement
        {
            get => _NullableJsonElement ??= (JsonTypeInfo<global::System.Text.Json.JsonElement?>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement?));
        }

        private JsonTypeInfo<global::System.Text.Json.JsonElement?> Create_NullableJsonElement(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement?>(options, out JsonTypeInfo<global::System.Text.Json.JsonElement?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Text.Json.JsonElement>(options)!;
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
        {
            get => _NullableInt32 ??= (JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
        }

        private JsonTypeInfo<int?> Create_NullableInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out JsonTypeInfo<int?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<int>(options)!;
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            get => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
        {
            get => _NullableInt64 ??= (JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        }

        private JsonTypeInfo<long?> Create_NullableInt64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out JsonTypeInfo<long?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<long>(options)!;
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for .
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> String
        {
            get => _String ??= (JsonTypeInfo<string?>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string?> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string?>(options, out JsonTypeInfo<string?> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string?>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets the JSON metadata for the specified type.
        /// </summary>
        /// <param name="type">The type for which to retrieve JSON metadata.</param>
        /// <returns>
        /// The JSON metadata for the specified type, or null if the context does not contain metadata for that type.
        /// </returns>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
            return info;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
            if (type == typeof(global::Postern.Core.Models.EngineReadyLine))
            {
                return Create_EngineReadyLine(options);
            }
            if (type == typeof(global::Postern.Core.Models.FolderList))
            {
                return Create_FolderList(options);
            }
            if (type == typeof(global::Postern.Core.Models.MailboxList))
            {
                return Create_MailboxList(options);
            }
            if (type == typeof(global::Postern.Core.Models.SpaceList))
            {
                return Create_SpaceList(options);
            }
            if (type == typeof(global::Postern.Core.Models.TagList))
            {
                return Create_TagList(options);
            }
            if (type == typeof(global::Postern.Core.Models.Address))
            {
                return Create_Address(options);
            }
            if (type == typeof(global::Postern.Core.Models.ApiError))
            {
                return Create_ApiError(options);
            }
            if (type == typeof(global::Postern.Core.Models.ApiErrorBody))
            {
                return Create_ApiErrorBody(options);
            }
            if (type == typeof(global::Postern.Core.Models.AppTokenRequest))
            {
                return Create_AppTokenRequest(options);
            }
            if (type == typeof(global::Postern.Core.Models.Attachment))
            {
                return Create_Attachment(options);
            }
            if (type == typeof(global::Postern.Core.Models.AuthResult))
            {
                return Create_AuthResult(options);
            }
            if (type == typeof(global::Postern.Core.Models.BackfillState))
            {
                return Create_BackfillState(options);
            }
            if (type == typeof(global::Postern.Core.Models.Bootstrap))
            {
                return Create_Bootstrap(options);
            }
            if (type == typeof(global::Postern.Core.Models.CalendarInvite))
            {
                return Create_CalendarInvite(options);
            }
            if (type == typeof(global::Postern.Core.Models.Change))
            {
                return Create_Change(options);
            }
            if (type == typeof(global::Postern.Core.Models.ChangesPage))
            {
                return Create_ChangesPage(options);
            }
            if (type == typeof(global::Postern.Core.Models.CheckMailRequest))
            {
                return Create_CheckMailRequest(options);
            }
            if (type == typeof(global::Postern.Core.Models.CheckMailResult))
            {
                return Create_CheckMailResult(options);
            }
            if (type == typeof(global::Postern.Core.Models.CommandBatchResult))
            {
                return Create_CommandBatchResult(options);
            }
            if (type == typeof(global::Postern.Core.Models.CommandResult))
            {
                return Create_CommandResult(options);
            }
            if (type == typeof(global::Postern.Core.Models.CountPair))
            {
                return Create_CountPair(options);
            }
            if (type == typeof(global::Postern.Core.Models.Counts))
            {
                return Create_Counts(options);
            }
            if (type == typeof(global::Postern.Core.Models.Device))
            {
                return Create_Device(options);
            }
            if (type == typeof(global::Postern.Core.Models.Folder))
            {
                return Create_Folder(options);
            }
            if (type == typeof(global::Postern.Core.Models.HubAuthInfo))
            {
                return Create_HubAuthInfo(options);
            }
            if (type == typeof(global::Postern.Core.Models.HubInfo))
            {
                return Create_HubInfo(options);
            }
            if (type == typeof(global::Postern.Core.Models.InviteAttendee))
            {
                return Create_InviteAttendee(options);
            }
            if (type == typeof(global::Postern.Core.Models.ListUnsubscribe))
            {
                return Create_ListUnsubscribe(options);
            }
            if (type == typeof(global::Postern.Core.Models.Mailbox))
            {
                return Create_Mailbox(options);
            }
            if (type == typeof(global::Postern.Core.Models.MailboxCount))
            {
                return Create_MailboxCount(options);
            }
            if (type == typeof(global::Postern.Core.Models.MailNotification))
            {
                return Create_MailNotification(options);
            }
            if (type == typeof(global::Postern.Core.Models.Message))
            {
                return Create_Message(options);
            }
            if (type == typeof(global::Postern.Core.Models.MessageBody))
            {
                return Create_MessageBody(options);
            }
            if (type == typeof(global::Postern.Core.Models.OidcInfo))
            {
                return Create_OidcInfo(options);
            }
            if (type == typeof(global::Postern.Core.Models.SecurityWarning))
            {
                return Create_SecurityWarning(options);
            }
            if (type == typeof(global::Postern.Core.Models.ServerConfig))
            {
                return Create_ServerConfig(options);
            }
            if (type == typeof(global::Postern.Core.Models.Space))
            {
                return Create_Space(options);
            }
            if (type == typeof(global::Postern.Core.Models.Tag))
            {
                return Create_Tag(options);
            }
            if (type == typeof(global::Postern.Core.Models.ThreadDetail))
            {
                return Create_ThreadDetail(options);
            }
            if (type == typeof(global::Postern.Core.Models.ThreadLookup))
            {
                return Create_ThreadLookup(options);
            }
            if (type == typeof(global::Postern.Core.Models.ThreadPage))
            {
                return Create_ThreadPage(options);
            }
            if (type == typeof(global::Postern.Core.Models.ThreadSummary))
            {
                return Create_ThreadSummary(options);
            }
            if (type == typeof(global::Postern.Core.Models.User))
            {
                return Create_User(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsAuth))
            {
                return Create_WsAuth(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsChanges))
            {
                return Create_WsChanges(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsEngineStatus))
            {
                return Create_WsEngineStatus(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsError))
            {
                return Create_WsError(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsHello))
            {
                return Create_WsHello(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsNotification))
            {
                return Create_WsNotification(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsPairingRequest))
            {
                return Create_WsPairingRequest(options);
            }
            if (type == typeof(global::Postern.Core.Models.WsPing))
            {
                return Create_WsPing(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>))
            {
                return Create_DictionaryStringCountPair(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>))
            {
                return Create_DictionaryStringMailboxCount(options);
            }
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
            {
                return Create_DictionaryStringString(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Address>))
            {
                return Create_ListAddress(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Attachment>))
            {
                return Create_ListAttachment(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Change>))
            {
                return Create_ListChange(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.CommandResult>))
            {
                return Create_ListCommandResult(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>))
            {
                return Create_ListFolder(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.InviteAttendee>))
            {
                return Create_ListInviteAttendee(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Mailbox>))
            {
                return Create_ListMailbox(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Message>))
            {
                return Create_ListMessage(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.SecurityWarning>))
            {
                return Create_ListSecurityWarning(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Space>))
            {
                return Create_ListSpace(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Tag>))
            {
                return Create_ListTag(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.ThreadSummary>))
            {
                return Create_ListThreadSummary(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }
            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }
            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return Create_JsonElement(options);
            }
            if (type == typeof(global::System.Text.Json.JsonElement?))
            {
                return Create_NullableJsonElement(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(long))
            {
                return Create_Int64(options);
            }
            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            return null;
        }
    }
}
