#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor

#nullable disable

using global::System.Collections.Generic;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using global::Postern.Core.Models;

namespace Postern.Core.Json
{
    // JsonSerializerDefaults.Web gives camelCase property names, case-insensitive name matching on
    // read, and lets numbers be read from quoted JSON strings. WhenWritingNull drops every member
    // whose value is null, and the serialize handlers below apply that same rule by hand. Each
    // JsonSerializable attribute registers a root type that callers can hand to the serializer
    // with this context, and that includes the plain Dictionary<string, string>.
    [JsonSourceGenerationOptions(
        JsonSerializerDefaults.Web,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::Postern.Core.Models.ApiErrorBody))]
    [JsonSerializable(typeof(global::Postern.Core.Models.HubInfo))]
    [JsonSerializable(typeof(global::Postern.Core.Models.AuthResult))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Bootstrap))]
    [JsonSerializable(typeof(global::Postern.Core.Models.ChangesPage))]
    [JsonSerializable(typeof(MailboxList))]
    [JsonSerializable(typeof(FolderList))]
    [JsonSerializable(typeof(SpaceList))]
    [JsonSerializable(typeof(TagList))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Mailbox))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Folder))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Space))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Tag))]
    [JsonSerializable(typeof(global::Postern.Core.Models.ThreadSummary))]
    [JsonSerializable(typeof(global::Postern.Core.Models.ThreadPage))]
    [JsonSerializable(typeof(global::Postern.Core.Models.ThreadDetail))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Message))]
    [JsonSerializable(typeof(global::Postern.Core.Models.MessageBody))]
    [JsonSerializable(typeof(global::Postern.Core.Models.Counts))]
    [JsonSerializable(typeof(global::Postern.Core.Models.CheckMailResult))]
    [JsonSerializable(typeof(global::Postern.Core.Models.CheckMailRequest))]
    [JsonSerializable(typeof(global::Postern.Core.Models.ThreadLookup))]
    [JsonSerializable(typeof(global::Postern.Core.Models.AppTokenRequest))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsHello))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsChanges))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsNotification))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsPairingRequest))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsEngineStatus))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsError))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsAuth))]
    [JsonSerializable(typeof(global::Postern.Core.Models.WsPing))]
    [JsonSerializable(typeof(EngineReadyLine))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::Postern.Core.Models.CommandBatchResult))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public sealed partial class PosternJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Cache for the bool contract. It stays null until Boolean is first read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            // On the first read this asks Options for the bool contract through the options'
            // resolver chain, casts it and stores it. Later reads return the stored instance
            // without asking again. The cast assumes that the resolver returns a
            // JsonTypeInfo<bool> for typeof(bool).
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        // Builds the bool contract for the given options. It is a value contract: a converter
        // reads and writes JSON true or false, and there is no member metadata.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the helper returns true, the contract it gives back is used as it is and the
            // built-in converter below is never wrapped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> typeInfo))
            {
                // Fallback path: wraps the library's BooleanConverter in a value contract bound to
                // these options.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // This runs on both paths, so every contract returned here names this context as the
            // resolver that produced it.
            typeInfo.OriginatingResolver = this;
            // The caller receives a contract that is fully configured but may still be completed
            // lazily by the serializer on first use.
            return typeInfo;
        }

        // Cache for the bool? contract, filled the first time NullableBoolean is read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            // Same lazy pattern as Boolean: resolve once through Options, cast to the bool?
            // contract, store, and reuse.
            get => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        // Builds the bool? contract. Unlike Create_Boolean there is no ready-made converter for
        // it, so one is derived from the bool converter.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> typeInfo))
            {
                // GetNullableConverter<bool> wraps the bool converter. JSON null then reads as a
                // null bool?, a null bool? writes as JSON null, and true or false pass through to
                // the underlying bool converter.
                global::System.Text.Json.Serialization.JsonConverter<bool?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                // The wrapped converter becomes a plain value contract for bool?.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            // Marks this context as the originating resolver, whether the contract came from the
            // helper or was built here.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        // Cache for the double contract, filled the first time Double is read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> _Double;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
        {
            // Resolved once through Options and cast. The cast relies on the resolver returning a
            // JsonTypeInfo<double> for typeof(double).
            get => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        // Builds the double contract. A runtime converter from the helper takes precedence over
        // the built-in one.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> typeInfo))
            {
                // Fallback path: uses the library's DoubleConverter as a value contract.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            // Set on both paths, the same as for bool and bool?.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        // Cache for the EngineReadyLine contract, filled the first time the EngineReadyLine
        // property is read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<EngineReadyLine> _EngineReadyLine;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<EngineReadyLine> EngineReadyLine
        {
            // Same lazy resolve-cast-store pattern. Any later change to Options does not replace a
            // contract that is already cached here.
            get => _EngineReadyLine ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<EngineReadyLine>)Options.GetTypeInfo(typeof(EngineReadyLine));
        }

        // Builds the object contract for EngineReadyLine, whose Event, Url and Token strings are
        // init-only. They cannot be assigned after construction, so reading goes through
        // ObjectWithParameterizedConstructorCreator: the reader collects values into an argument
        // array by position, and the lambda builds the object in one initializer.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<EngineReadyLine> Create_EngineReadyLine(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Object metadata is assembled only when the helper does not already supply a
            // contract.
            if (!TryGetTypeInfoForRuntimeCustomConverter<EngineReadyLine>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<EngineReadyLine> typeInfo))
            {
                // ObjectCreator is null, so the reader never makes an empty instance first.
                // args[0], args[1] and args[2] go to Event, Url and Token, matching Positions 0 to
                // 2 in EngineReadyLineCtorParamInit. Reordering one list without the other would
                // put values in the wrong properties. PropertyMetadataInitializer delays building
                // the property array. ConstructorAttributeProviderFactory finds the parameterless
                // constructor by reflection only when attributes are asked for.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<EngineReadyLine> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new EngineReadyLine()
                    {
                        Event = (string)args[0],
                        Url = (string)args[1],
                        Token = (string)args[2]
                    },
                    PropertyMetadataInitializer = _ => EngineReadyLinePropInit(options),
                    ConstructorParameterMetadataInitializer = EngineReadyLineCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(EngineReadyLine).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = EngineReadyLineSerializeHandler
                };

                // CreateObjectInfo combines the creator, the metadata initializers and
                // SerializeHandler into one contract bound to these options.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means EngineReadyLine sets no number handling of its own and follows
                // whatever the options specify.
                typeInfo.NumberHandling = null;
            }

            // Marks this context as the originating resolver on both the helper path and the built
            // path.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        // Returns metadata for Event, Url and Token in that order. The serializer uses it when
        // reading, and for any write that does not go through SerializeHandler.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EngineReadyLinePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length, 3, must match the number of info blocks below. Each slot is filled
            // exactly once.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // The getter reads Event from the instance. The setter throws because Event is
            // init-only, so values reach the object only through the constructor-creator lambda.
            // JsonPropertyName is null, so the JSON name comes from the Web naming policy.
            // IgnoreCondition is null, so the context-wide WhenWritingNull rule still applies.
            // AttributeProviderFactory looks the property up by reflection only when attributes
            // are requested.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EngineReadyLine),
                Converter = null,
                Getter = static obj => ((EngineReadyLine)obj).Event,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Event",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EngineReadyLine).GetProperty("Event", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Slot 0 holds the Event property, matching argument position 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Same shape as info0 but for Url. Only the getter, the names and the reflection
            // lookup differ, and the setter throws for the same init-only reason.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EngineReadyLine),
                Converter = null,
                Getter = static obj => ((EngineReadyLine)obj).Url,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Url",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EngineReadyLine).GetProperty("Url", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Slot 1 holds Url, matching argument position 1.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Same shape again, for Token.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EngineReadyLine),
                Converter = null,
                Getter = static obj => ((EngineReadyLine)obj).Token,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(EngineReadyLine).GetProperty("Token", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Slot 2 holds Token, matching argument position 2.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // All three slots are filled before the array is handed back to the serializer.
            return properties;
        }

        // Writes an EngineReadyLine straight to the writer without going through the property
        // metadata. It applies the WhenWritingNull rule itself: it reads each string once into a
        // local and writes that member only when the value is non-null.
        private void EngineReadyLineSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, EngineReadyLine value)
        {
            // A null instance becomes the JSON literal null rather than an empty object.
            if (value is null)
            {
                // Writing the null literal ends the work for this value; no start or end object is
                // written.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // For example, Event "ready", Url null and Token "abc" give an object with only the
            // Event and Token members. If all three are null, the result is {}.
            string valueEvent = value.Event;
            if (valueEvent != null)
            {
                // The key comes from the PropName_event member, not from the naming policy at
                // write time.
                writer.WriteString(PropName_event, valueEvent);
            }

            string valueUrl = value.Url;
            // A null Url is skipped entirely. It does not produce a member with a JSON null value.
            if (valueUrl != null)
            {
                // The key comes from PropName_url, the same way as for Event.
                writer.WriteString(PropName_url, valueUrl);
            }

            string valueToken = value.Token;
            // The same null check again, so Token is written only when it is set.
            if (valueToken != null)
            {
                // The key comes from PropName_token.
                writer.WriteString(PropName_token, valueToken);
            }

            // Closes the object opened above. Every non-null path writes exactly one start and one
            // end.
            writer.WriteEndObject();
        }

        // Describes the three values that the constructor-creator lambda expects, by name, type
        // and position. IsMemberInitializer marks each one as an init-only property set through
        // the object initializer rather than a true constructor parameter. IsNullable true lets a
        // JSON null arrive as a null string without error.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EngineReadyLineCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // These names match the property names in EngineReadyLinePropInit. That is how the
                // reader pairs a JSON member with its argument slot.
                Name = "Event",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true
,IsMemberInitializer = true            },
            new()
            {
                Name = "Url",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true
,IsMemberInitializer = true            },
            new()
            {
                Name = "Token",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true
,IsMemberInitializer = true            }
        };

        // Cache for the FolderList contract, filled the first time FolderList is read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<FolderList> _FolderList;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<FolderList> FolderList
        {
            // Resolved once through Options, cast to the FolderList contract and kept for later
            // reads.
            get => _FolderList ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<FolderList>)Options.GetTypeInfo(typeof(FolderList));
        }

        // Builds the object contract for FolderList, which wraps one init-only Folders list. It
        // uses the same constructor-creator scheme as EngineReadyLine, but with a single argument
        // slot.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<FolderList> Create_FolderList(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter from the helper replaces all of the object metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<FolderList>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<FolderList> typeInfo))
            {
                // args[0] is cast to List<Folder>, so slot 0 must hold that list type.
                // ObjectCreator is null again, which forces the reader onto the argument-gathering
                // path.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<FolderList> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new FolderList()
                    {
                        Folders = (global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>)args[0]
                    },
                    PropertyMetadataInitializer = _ => FolderListPropInit(options),
                    ConstructorParameterMetadataInitializer = FolderListCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(FolderList).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = FolderListSerializeHandler
                };

                // Combines the creator, the metadata and the serialize handler into the FolderList
                // contract for these options.
                typeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // No number handling is set on the type itself, so the options' setting applies.
                typeInfo.NumberHandling = null;
            }

            // Set on both paths so the contract names this context as its resolver.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        // Returns metadata for the single Folders property.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FolderListPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A single slot, because FolderList exposes only Folders to the serializer.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // The getter returns the list itself. The setter throws because Folders is init-only
            // and is filled through args[0] instead. Reading or writing the property needs the
            // List<Folder> contract and, through it, the Folder contract.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(FolderList),
                Converter = null,
                Getter = static obj => ((FolderList)obj).Folders,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Folders",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(FolderList).GetProperty("Folders", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Slot 0 holds Folders, matching argument position 0 in the creator lambda.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>>(options, info0);
            // Marks Folders as non-nullable for both reading and writing. When the options enable
            // RespectNullableAnnotations, writing a FolderList whose Folders is null, or reading a
            // JSON null into it, throws a JsonException. Otherwise these two flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Both nullability flags are set before the array is returned, so the serializer sees
            // them from the first use.
            return properties;
        }

        // Contract caches for the other list wrappers and models, the collections they hold and
        // the primitive types they use. Each field holds the contract for one type and starts out
        // null, like _Boolean.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<MailboxList> _MailboxList;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SpaceList> _SpaceList;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TagList> _TagList;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Address> _Address;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ApiError> _ApiError;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ApiErrorBody> _ApiErrorBody;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.AppTokenRequest> _AppTokenRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Attachment> _Attachment;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.AuthResult> _AuthResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.BackfillState> _BackfillState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Bootstrap> _Bootstrap;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CalendarInvite> _CalendarInvite;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Change> _Change;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ChangesPage> _ChangesPage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CheckMailRequest> _CheckMailRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CheckMailResult> _CheckMailResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CommandBatchResult> _CommandBatchResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CommandResult> _CommandResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CountPair> _CountPair;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Counts> _Counts;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Device> _Device;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Folder> _Folder;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.HubAuthInfo> _HubAuthInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.HubInfo> _HubInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.InviteAttendee> _InviteAttendee;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ListUnsubscribe> _ListUnsubscribe;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Mailbox> _Mailbox;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MailboxCount> _MailboxCount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MailNotification> _MailNotification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Message> _Message;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MessageBody> _MessageBody;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.OidcInfo> _OidcInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.SecurityWarning> _SecurityWarning;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ServerConfig> _ServerConfig;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Space> _Space;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Tag> _Tag;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ThreadDetail> _ThreadDetail;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ThreadLookup> _ThreadLookup;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ThreadPage> _ThreadPage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.ThreadSummary> _ThreadSummary;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.User> _User;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsAuth> _WsAuth;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsChanges> _WsChanges;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsEngineStatus> _WsEngineStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsError> _WsError;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsHello> _WsHello;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsNotification> _WsNotification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsPairingRequest> _WsPairingRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.WsPing> _WsPing;
        // Dictionary contracts map to JSON objects whose member names are the string keys.
        // Duplicate member names in incoming JSON are handled by the serializer's dictionary
        // rules, not by anything here.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>> _DictionaryStringCountPair;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>> _DictionaryStringMailboxCount;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> _DictionaryStringString;
        // List contracts map to JSON arrays. An empty list is written as [], while a null list is
        // left out under WhenWritingNull when it is a member.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Address>> _ListAddress;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Attachment>> _ListAttachment;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Change>> _ListChange;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.CommandResult>> _ListCommandResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Folder>> _ListFolder;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.InviteAttendee>> _ListInviteAttendee;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Mailbox>> _ListMailbox;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Message>> _ListMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.SecurityWarning>> _ListSecurityWarning;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Space>> _ListSpace;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.Tag>> _ListTag;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Postern.Core.Models.ThreadSummary>> _ListThreadSummary;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> _ListString;
        // DateTimeOffset values use the library's standard converter, which reads and writes ISO
        // 8601 text including the offset.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
        // JsonElement holds any JSON value as it was received, without mapping it onto a model
        // type.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> _NullableJsonElement;
        // Integer contracts use the standard number converters. Under the Web defaults a quoted
        // number string is also accepted when reading.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> _NullableInt64;
        // The string contract also serves every string member of the models above.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;

        // Instance members of any visibility, the same combination that the reflection lookups
        // above spell out inline. Public and non-public constructors and properties can therefore
        // both be found when attributes are requested.
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    }
}
