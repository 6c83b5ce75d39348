#pragma warning disable CS0162, CS0219, CS0612, CS0618, CS8073, CS8714, CS9074, CA1504, CA1811

namespace Postern.Core.Json
{
    using global::Postern.Core.Json;
    using global::Postern.Core.Models;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class PosternJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CountPair> Create_CountPair(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.CountPair>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Postern.Core.Models.CountPair>(options, out jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.CountPair>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Postern.Core.Models.CountPair { Total = (int)args[0], Unread = (int)args[1] },
                    PropertyMetadataInitializer = _ => CountPairPropInit(options),
                    ConstructorParameterMetadataInitializer = CountPairCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Postern.Core.Models.CountPair).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = CountPairSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CountPairPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.CountPair),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.CountPair)obj).Total,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Total",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.CountPair).GetProperty("Total", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.CountPair),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.CountPair)obj).Unread,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Unread",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.CountPair).GetProperty("Unread", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            return properties;
        }
        private void CountPairSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Postern.Core.Models.CountPair? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_total, value.Total);
            writer.WriteNumber(PropName_unread, value.Unread);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CountPairCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Total",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Unread",
                ParameterType = typeof(int),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// The JsonTypeInfo for Postern.Core.Models.Counts.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Counts> Counts { get => _Counts ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Counts>)Options.GetTypeInfo(typeof(global::Postern.Core.Models.Counts)); }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Counts> Create_Counts(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Counts>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Postern.Core.Models.Counts>(options, out jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.Counts>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Postern.Core.Models.Counts { Views = (global::System.Collections.Generic.Dictionary<global::System.String, global::Postern.Core.Models.CountPair>)args[0], Splits = (global::System.Collections.Generic.Dictionary<global::System.String, global::Postern.Core.Models.CountPair>)args[1], Mailboxes = (global::System.Collections.Generic.Dictionary<global::System.String, global::Postern.Core.Models.MailboxCount>)args[2], Tags = (global::System.Collections.Generic.Dictionary<global::System.String, global::Postern.Core.Models.CountPair>)args[3] },
                    PropertyMetadataInitializer = _ => CountsPropInit(options),
                    ConstructorParameterMetadataInitializer = CountsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Counts).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = CountsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CountsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.Counts),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.Counts)obj).Views,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Views",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Counts).GetProperty("Views", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.Counts),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.Counts)obj).Splits,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Splits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Counts).GetProperty("Splits", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.Counts),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.Counts)obj).Mailboxes,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Mailboxes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Counts).GetProperty("Mailboxes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.Counts),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.Counts)obj).Tags,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Tags",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Counts).GetProperty("Tags", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>), types: global::System.Array.Empty<Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }
        private void CountsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Postern.Core.Models.Counts? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            {
                global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>? __value_views = value.Views;
                if (__value_views is not null)
                {
                    writer.WritePropertyName(PropName_views);
                    DictionaryStringCountPairSerializeHandler(writer, __value_views);
                }
            }
            {
                global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>? __value_splits = value.Splits;
                if (__value_splits is not null)
                {
                    writer.WritePropertyName(PropName_splits);
                    DictionaryStringCountPairSerializeHandler(writer, __value_splits);
                }
            }
            {
                global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>? __value_mailboxes = value.Mailboxes;
                if (__value_mailboxes is not null)
                {
                    writer.WritePropertyName(PropName_mailboxes);
                    DictionaryStringMailboxCountSerializeHandler(writer, __value_mailboxes);
                }
            }
            {
                global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>? __value_tags = value.Tags;
                if (__value_tags is not null)
                {
                    writer.WritePropertyName(PropName_tags);
                    DictionaryStringCountPairSerializeHandler(writer, __value_tags);
                }
            }
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CountsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Views",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Splits",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Mailboxes",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.MailboxCount>),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Tags",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<string, global::Postern.Core.Models.CountPair>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// The JsonTypeInfo for Postern.Core.Models.Device.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Device> Device { get => _Device ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Device>)Options.GetTypeInfo(typeof(global::Postern.Core.Models.Device)); }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Device> Create_Device(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.Device>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Postern.Core.Models.Device>(options, out jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.Device>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Postern.Core.Models.Device { Id = (global::System.String)args[0], Name = (global::System.String)args[1], Client = (global::System.String)args[2], Platform = (global::System.String)args[3], CreatedAt = (global::System.DateTimeOffset)args[4], LastSeenAt = (global::System.DateTimeOffset)args[5], LastIp = (global::System.String)args[6], Current = (global::System.Boolean)args[7], PushEnabled = (global::System.Boolean)args[8] },
                    PropertyMetadataInitializer = _ => DevicePropInit(options),
                    ConstructorParameterMetadataInitializer = DeviceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Postern.Core.Models.Device).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = DeviceSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS0612, CS0618, CS8073, CS8714, CS9074, CA1504, CA1811
