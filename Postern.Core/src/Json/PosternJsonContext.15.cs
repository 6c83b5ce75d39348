/*
 * Turns Message, MessageBody and OidcInfo values into JSON and tells the System.Text.Json
 * serializer how to build them back. The public type-info properties cache what
 * Options.GetTypeInfo returns, and the Create_ factories build that metadata on first request.
 * When no runtime converter overrides a type, each factory joins four pieces: a creator that fills
 * init-only properties from an args array, a property initializer, a constructor-parameter
 * initializer whose positions match that array, and a serialize handler that writes JSON directly.
 * Each serialize handler writes null for a null instance and leaves out null reference properties.
 * Value-typed properties are always written.
 */
#nullable enable
#pragma warning disable CS8638
namespace Postern.Core.Json
{
    public sealed partial class PosternJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one Message as a JSON object with its properties in a fixed order. Nested values
        /// are passed to the list, address, attachment, unsubscribe, warning and invite handlers on
        /// this context. The JSON names come from the PropName_ fields, not from the C# property
        /// names, so renaming a C# property does not change the output. A null reference property
        /// is left out entirely instead of being written as null, so readers must treat a missing
        /// key like null.
        /// </summary>
        private void MessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Postern.Core.Models.Message? value)
        {
            // A null Message becomes the JSON literal null and no object is opened, so the writer
            // stays balanced for the caller.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every WriteStartObject must be matched by the WriteEndObject at the end. Returning
            // early between the two would leave the writer inside an unclosed object.
            writer.WriteStartObject();

            // The getter is read once into a local so the null check and the write use the same
            // value.
            var __value_Id = value.Id;
            // When Id is null the key is skipped, so a Message with only Seen set still emits
            // date, the four booleans and size, but no id.
            if (__value_Id is not null)
            {
                writer.WriteString(PropName_id, __value_Id);
            }

            var __value_ThreadId = value.ThreadId;
            if (__value_ThreadId is not null)
            {
                writer.WriteString(PropName_threadId, __value_ThreadId);
            }

            var __value_MailboxId = value.MailboxId;
            if (__value_MailboxId is not null)
            {
                writer.WriteString(PropName_mailboxId, __value_MailboxId);
            }

            var __value_FolderIds = value.FolderIds;
            if (__value_FolderIds is not null)
            {
                // The property name must be written before the nested handler runs, because that
                // handler writes only the value (an array) at the writer's current position.
                writer.WritePropertyName(PropName_folderIds);
                ListStringSerializeHandler(writer, __value_FolderIds);
            }

            var __value_From = value.From;
            if (__value_From is not null)
            {
                writer.WritePropertyName(PropName_from);
                // From is a single Address, so it goes through the single-object handler, while
                // To, Cc, Bcc and ReplyTo use the list handler.
                AddressSerializeHandler(writer, __value_From);
            }

            var __value_To = value.To;
            if (__value_To is not null)
            {
                writer.WritePropertyName(PropName_to);
                // An empty To list is not null, so it is still written, presumably as an empty
                // array by the list handler. Only a null list drops the key.
                ListAddressSerializeHandler(writer, __value_To);
            }

            var __value_Cc = value.Cc;
            if (__value_Cc is not null)
            {
                writer.WritePropertyName(PropName_cc);
                ListAddressSerializeHandler(writer, __value_Cc);
            }

            var __value_Bcc = value.Bcc;
            if (__value_Bcc is not null)
            {
                writer.WritePropertyName(PropName_bcc);
                ListAddressSerializeHandler(writer, __value_Bcc);
            }

            var __value_ReplyTo = value.ReplyTo;
            if (__value_ReplyTo is not null)
            {
                writer.WritePropertyName(PropName_replyTo);
                ListAddressSerializeHandler(writer, __value_ReplyTo);
            }

            var __value_Subject = value.Subject;
            if (__value_Subject is not null)
            {
                writer.WriteString(PropName_subject, __value_Subject);
            }

            // Date is a DateTimeOffset value and cannot be null, so it is always written.
            // Utf8JsonWriter formats it as an ISO 8601 string that includes the offset.
            writer.WriteString(PropName_date, value.Date);

            var __value_Snippet = value.Snippet;
            if (__value_Snippet is not null)
            {
                writer.WriteString(PropName_snippet, __value_Snippet);
            }

            // The four flags are bools and are written on every call, so false appears explicitly
            // rather than being omitted.
            writer.WriteBoolean(PropName_seen, value.Seen);
            writer.WriteBoolean(PropName_flagged, value.Flagged);
            writer.WriteBoolean(PropName_answered, value.Answered);
            writer.WriteBoolean(PropName_isDraft, value.IsDraft);

            var __value_TagIds = value.TagIds;
            if (__value_TagIds is not null)
            {
                writer.WritePropertyName(PropName_tagIds);
                ListStringSerializeHandler(writer, __value_TagIds);
            }

            var __value_Attachments = value.Attachments;
            if (__value_Attachments is not null)
            {
                writer.WritePropertyName(PropName_attachments);
                ListAttachmentSerializeHandler(writer, __value_Attachments);
            }

            // Size is a long written as a JSON number. Values larger than 2^53 may lose precision
            // in readers that parse numbers as doubles.
            writer.WriteNumber(PropName_size, value.Size);

            var __value_MessageIdHeader = value.MessageIdHeader;
            if (__value_MessageIdHeader is not null)
            {
                writer.WriteString(PropName_messageIdHeader, __value_MessageIdHeader);
            }

            var __value_InReplyTo = value.InReplyTo;
            if (__value_InReplyTo is not null)
            {
                // InReplyTo is one of only three Message members declared nullable in the
                // parameter metadata below. Here it follows the same omit-when-null rule as every
                // other reference property.
                writer.WriteString(PropName_inReplyTo, __value_InReplyTo);
            }

            var __value_References = value.References;
            if (__value_References is not null)
            {
                writer.WritePropertyName(PropName_references);
                ListStringSerializeHandler(writer, __value_References);
            }

            var __value_ListUnsubscribe = value.ListUnsubscribe;
            if (__value_ListUnsubscribe is not null)
            {
                writer.WritePropertyName(PropName_listUnsubscribe);
                // ListUnsubscribe is one object, not a list, and has its own handler despite the
                // List-like name.
                ListUnsubscribeSerializeHandler(writer, __value_ListUnsubscribe);
            }

            var __value_Warnings = value.Warnings;
            if (__value_Warnings is not null)
            {
                writer.WritePropertyName(PropName_warnings);
                ListSecurityWarningSerializeHandler(writer, __value_Warnings);
            }

            var __value_Invite = value.Invite;
            if (__value_Invite is not null)
            {
                writer.WritePropertyName(PropName_invite);
                // Invite is a nested object written by the calendar-invite handler only when
                // present.
                CalendarInviteSerializeHandler(writer, __value_Invite);
            }

            var __value_BodyState = value.BodyState;
            if (__value_BodyState is not null)
            {
                writer.WriteString(PropName_bodyState, __value_BodyState);
            }

            // Closes the object opened at the top. Properties added above must stay between the
            // start and this end call.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the 26 Message members that deserialization collects into the args array
        /// before the instance is created. Position is the index into that array, so Position 0 is
        /// args[0] and Position 25 is args[25]. IsMemberInitializer true marks each one as filled
        /// through an object initializer rather than a real constructor parameter. Adding a member
        /// means appending an entry with the next position and reading the same index in the
        /// creator.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MessageCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Id sits at index 0. Its IsNullable false records a non-nullable string
                // annotation, unlike InReplyTo further down.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ThreadId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MailboxId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // List-typed members declare the concrete List<T> type, and the serializer uses
                // that type to pick the element converter when reading the array.
                Name = "FolderIds",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "From",
                ParameterType = typeof(global::Postern.Core.Models.Address),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "To",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Address>),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Cc",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Address>),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Bcc",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Address>),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ReplyTo",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Address>),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Subject",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Date at index 10 is a DateTimeOffset. A missing date key leaves the default
                // value in args[10].
                Name = "Date",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Snippet",
                ParameterType = typeof(string),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The bool members at positions 12 to 15 default to false when their keys are
                // absent from the JSON.
                Name = "Seen",
                ParameterType = typeof(bool),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Flagged",
                ParameterType = typeof(bool),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Answered",
                ParameterType = typeof(bool),
                Position = 14,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "IsDraft",
                ParameterType = typeof(bool),
                Position = 15,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TagIds",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 16,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Attachments",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.Attachment>),
                Position = 17,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Size at index 18 is a long, which matches the WriteNumber call in the serialize
                // handler.
                Name = "Size",
                ParameterType = typeof(long),
                Position = 18,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MessageIdHeader",
                ParameterType = typeof(string),
                Position = 19,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // InReplyTo is the first member marked IsNullable true, matching a string?
                // declaration. The other nullable members are ListUnsubscribe and Invite.
                Name = "InReplyTo",
                ParameterType = typeof(string),
                Position = 20,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "References",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 21,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // ListUnsubscribe may be null both here and in the handler, which omits it when
                // null.
                Name = "ListUnsubscribe",
                ParameterType = typeof(global::Postern.Core.Models.ListUnsubscribe),
                Position = 22,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Warnings",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Postern.Core.Models.SecurityWarning>),
                Position = 23,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Invite is nullable because a message need not carry a calendar invitation.
                Name = "Invite",
                ParameterType = typeof(global::Postern.Core.Models.CalendarInvite),
                Position = 24,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // BodyState is the last entry, at position 25, which makes 26 entries in total,
                // indices 0 to 25.
                Name = "BodyState",
                ParameterType = typeof(string),
                Position = 25,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MessageBody> MessageBody
        {
            // Returns the MessageBody metadata, building it only on first access.
            get
            {
                // The ??= stores the result in _MessageBody, so later reads skip
                // Options.GetTypeInfo. That call resolves through this context and ends up in
                // Create_MessageBody.
                return _MessageBody ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MessageBody>)Options.GetTypeInfo(typeof(global::Postern.Core.Models.MessageBody));
            }
        }

        /// <summary>
        /// Builds the MessageBody metadata for the given options. A converter registered at runtime
        /// takes precedence, and otherwise the metadata is assembled from the creator, the
        /// initializers and the serialize handler below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MessageBody> Create_MessageBody(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options hold a converter for MessageBody,
            // TryGetTypeInfoForRuntimeCustomConverter returns true with metadata around that
            // converter, and the object metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Postern.Core.Models.MessageBody>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.MessageBody> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.MessageBody> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.MessageBody>
                {
                    // With no parameterless ObjectCreator, reading must gather all five values
                    // into args first and then build the object in one step. This is required
                    // because every property setter below throws. The creator casts by index:
                    // args[3] becomes RemoteContent and args[4] is unboxed as an int for
                    // TrackersBlocked, so those indices must match MessageBodyCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Postern.Core.Models.MessageBody(){ MessageId = (string)args[0], Html = (string?)args[1], Text = (string?)args[2], RemoteContent = (string)args[3], TrackersBlocked = (int)args[4] },
                    PropertyMetadataInitializer = _ => MessageBodyPropInit(options),
                    ConstructorParameterMetadataInitializer = MessageBodyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MessageBodySerializeHandler,
                };

                // CreateObjectInfo joins the creator, the lazily run property and parameter
                // initializers, and the serialize handler into one JsonTypeInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no type-level rule, so the options' number handling
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so even metadata from a runtime converter reports this context
            // as its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists the five MessageBody properties as metadata, in the same order as the serialize
        /// handler and the parameter positions. Each getter casts the object to MessageBody. Each
        /// setter throws InvalidOperationException because the properties are init-only, so values
        /// reach the object only through the args array.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MessageBodyPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of infoN blocks. Adding a property needs a
            // larger size and a new index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // A null JsonPropertyName means the name the serializer uses on this path is
            // PropertyName, adjusted by any naming policy in the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.MessageBody),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.MessageBody)obj).MessageId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetProperty("MessageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo turns the values into a JsonPropertyInfo bound to these options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marking MessageId non-nullable for both get and set lets the serializer reject a null
        // MessageId when the options enforce nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

            // Html is declared string?, so its info1 block leaves the nullability flags at their
            // defaults and null stays allowed.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.MessageBody),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.MessageBody)obj).Html,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Html",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetProperty("Html", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The nullability flags are not set here, unlike for MessageId, because Html may be
            // null.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.MessageBody),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.MessageBody)obj).Text,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Text is nullable like Html, so it also gets no nullability flags.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // RemoteContent is a non-nullable string, which is why it receives the same two flags
            // as MessageId right after creation.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.MessageBody),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.MessageBody)obj).RemoteContent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RemoteContent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetProperty("RemoteContent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        // These flags apply to RemoteContent at index 3, not to the nullable Html and Text.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

            // TrackersBlocked is an int, so nullability does not apply and no flags follow its
            // creation.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Postern.Core.Models.MessageBody),
                Converter = null,
                Getter = static obj => ((global::Postern.Core.Models.MessageBody)obj).TrackersBlocked,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackersBlocked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Postern.Core.Models.MessageBody).GetProperty("TrackersBlocked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The order of the returned array follows index order 0 to 4, which matches the
            // parameter positions.
            return properties;
        }

        /// <summary>
        /// Writes a MessageBody directly, without walking the property metadata. It produces up to
        /// four strings and one number, and omits null strings.
        /// </summary>
        private void MessageBodySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Postern.Core.Models.MessageBody? value)
        {
            if (value is null)
            {
                // A null body becomes JSON null with no object opened.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_MessageId = value.MessageId;
            if (__value_MessageId is not null)
            {
                writer.WriteString(PropName_messageId, __value_MessageId);
            }

            var __value_Html = value.Html;
            if (__value_Html is not null)
            {
                // A missing html key means Html was null. An empty string is still written, as "".
                writer.WriteString(PropName_html, __value_Html);
            }

            var __value_Text = value.Text;
            if (__value_Text is not null)
            {
                writer.WriteString(PropName_text, __value_Text);
            }

            var __value_RemoteContent = value.RemoteContent;
            if (__value_RemoteContent is not null)
            {
                // RemoteContent is skipped when null even though its metadata marks it
                // non-nullable, so the shape of the output depends only on the runtime value.
                writer.WriteString(PropName_remoteContent, __value_RemoteContent);
            }

            // TrackersBlocked is an int and is always written, with 0 included.
            writer.WriteNumber(PropName_trackersBlocked, value.TrackersBlocked);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter metadata for MessageBody whose positions 0 to 4 line up with the args indices
        /// used by the creator in Create_MessageBody. For example, Text at position 2 is read from
        /// args[2] and cast to string?.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] MessageBodyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MessageId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Html and Text are the two members marked IsNullable true, matching their string?
                // declarations.
                Name = "Html",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Text",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // RemoteContent at position 3 is non-nullable, which agrees with the flags set on
                // properties[3].
                Name = "RemoteContent",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // TrackersBlocked at position 4 is an int. If it is absent from the JSON, args[4]
                // holds the default 0 for the unboxing cast.
                Name = "TrackersBlocked",
                ParameterType = typeof(int),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.OidcInfo> OidcInfo
        {
            get
            {
                // Same lazy caching as MessageBody: the first read resolves through
                // Options.GetTypeInfo and stores the result in _OidcInfo.
                return _OidcInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.OidcInfo>)Options.GetTypeInfo(typeof(global::Postern.Core.Models.OidcInfo));
            }
        }

        /// <summary>
        /// Builds the OidcInfo metadata the same way as Create_MessageBody, here for a type with a
        /// single init-only member.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.OidcInfo> Create_OidcInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in the options for OidcInfo replaces all of the object
            // metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Postern.Core.Models.OidcInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Postern.Core.Models.OidcInfo> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.OidcInfo> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Postern.Core.Models.OidcInfo>
                {
                    // OidcInfo has only Name, taken from args[0], so OidcInfoCtorParamInit must
                    // describe exactly that position. Construction again goes through the args
                    // array because there is no parameterless ObjectCreator.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Postern.Core.Models.OidcInfo(){ Name = (string)args[0] },
                    PropertyMetadataInitializer = _ => OidcInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = OidcInfoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Postern.Core.Models.OidcInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = OidcInfoSerializeHandler,
                };

                // The metadata ties together OidcInfoPropInit, OidcInfoCtorParamInit and
                // OidcInfoSerializeHandler, and the property and parameter initializers run when
                // the serializer needs them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Recorded for both the converter path and the built metadata, as in the other
            // factories, before the result is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
