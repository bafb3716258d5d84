#pragma warning disable CS0219, CA1861, IL2026, IL3050
namespace RALVALIA.Core.Slides.Contracts
{
    /// <summary>Source-generated JSON metadata for slides contracts.</summary>
    public sealed partial class SlidesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for the four CueAnchor properties at indexes 0 to 3: HasAnchor, Offset,
        /// Phrase, Message. Every getter and setter casts the object argument to CueAnchor, so
        /// passing any other type throws InvalidCastException.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CueAnchorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array holds exactly four entries, one for each slot filled below. Adding a
            // property means raising this size and giving the new entry the next index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // JsonPropertyName is null here, so the JSON name comes from PropertyName and the
            // options' naming policy. AttributeProviderFactory looks the property up by the string
            // "HasAnchor", so a rename must change both strings.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).HasAnchor,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).HasAnchor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasAnchor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor).GetProperty("HasAnchor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            // CreatePropertyInfo binds these values to the given options. With Converter left
            // null, the converter for bool is resolved from those options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // Offset is int?, so a missing or null JSON value leaves it null. NumberHandling null
            // means it follows the options' setting.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Offset,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Offset = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Offset",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor).GetProperty("Offset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info1);

            // Phrase is annotated string?, so, unlike Message, it gets no nullability overrides
            // after creation.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Phrase,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Phrase = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Phrase",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor).GetProperty("Phrase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            // Message is declared as a non-nullable string. The two flags set after
            // CreatePropertyInfo record this for the serializer.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Message,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchor)obj).Message = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchor).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // With false in both flags, null is rejected for Message when the options respect
            // nullable annotations. In that case, serializing a null Message or reading a JSON
            // null into it raises an error. When the options do not respect annotations, these
            // flags enforce nothing.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes a CueAnchor in a fixed member order: hasAnchor, offset, phrase, message.
        /// HasAnchor is always written, and the other three are written only when non-null, so a
        /// missing key means null. Example: HasAnchor=false, Offset=null, Phrase="a", Message=null
        /// yields an object with only the hasAnchor and phrase members.
        /// </summary>
        private void CueAnchorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.CueAnchor? value)
        {
            if (value is null)
            {
                // A null CueAnchor becomes the JSON literal null rather than an empty object.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // A bool has no null state, so false is written too, never omitted.
            writer.WriteBoolean(PropName_hasAnchor, value.HasAnchor);
            // Each property is read once into a local, so its getter runs once for both the null
            // test and the write.
            var property_offset = value.Offset;
            if (property_offset is not null)
            {
                writer.WritePropertyName(PropName_offset);
                // The int? value goes through JsonSerializer with the context's NullableInt32
                // metadata rather than a direct number write. This lets any converter or number
                // handling configured for int? apply here.
                global::System.Text.Json.JsonSerializer.Serialize(writer, property_offset, NullableInt32);
            }
            var property_phrase = value.Phrase;
            if (property_phrase is not null)
            {
                writer.WriteString(PropName_phrase, property_phrase);
            }
            var property_message = value.Message;
            if (property_message is not null)
            {
                // Message is left out when null even though it is declared non-nullable, so output
                // from this handler never contains a null message.
                writer.WriteString(PropName_message, property_message);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The ??= caches the first result in _CueAnchorRequest. Two threads reading it for the
        /// first time may each call GetTypeInfo, and the later assignment wins.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest> CueAnchorRequest
        {
            get => _CueAnchorRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest));
        }

        /// <summary>
        /// If the options hold a custom converter for CueAnchorRequest,
        /// TryGetTypeInfoForRuntimeCustomConverter supplies the info and none of the object
        /// metadata below is used. Otherwise the info is built from the parameterless constructor,
        /// CueAnchorRequestPropInit and CueAnchorRequestSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest> Create_CueAnchorRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest>
                {
                    // Deserialization creates an empty instance and then assigns each JSON member
                    // through the matching property setter. No constructor parameters are
                    // involved.
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CueAnchorRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = CueAnchorRequestSerializeHandler,
                };

                // Leaving NumberHandling null on the type makes it inherit the options' number
                // handling.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver is set on both branches, so the info reports this context as its
            // source even when a custom converter produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds metadata for three CueAnchorRequest properties at indexes 0 to 2: SlideId, Caret,
        /// CueId. The same cast-based getters and setters tie each entry to CueAnchorRequest.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CueAnchorRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must match the three slots filled below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // SlideId is the only non-nullable member of this type, and the flags set after
            // creation mark it so.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).SlideId,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).SlideId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SlideId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest).GetProperty("SlideId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // These flags reject a null SlideId on serialize and deserialize only when the options
            // respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Caret is int?, so it is absent from the output whenever it has no value.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).Caret,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).Caret = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Caret",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest).GetProperty("Caret", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info1);

            // CueId is string?, so no nullability overrides follow its creation.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).CueId,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest)obj).CueId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest).GetProperty("CueId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            return properties;
        }
        /// <summary>
        /// Writes a CueAnchorRequest with the members in the order slideId, caret, cueId. Unlike
        /// the CueAnchor writer, every member here is conditional, so an instance whose three
        /// properties are all null is written as an empty object {}.
        /// </summary>
        private void CueAnchorRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.CueAnchorRequest? value)
        {
            if (value is null)
            {
                // A null request becomes the JSON literal null.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            var property_slideId = value.SlideId;
            if (property_slideId is not null)
            {
                // SlideId is skipped when null despite its non-nullable declaration, matching how
                // the CueAnchor writer treats Message.
                writer.WriteString(PropName_slideId, property_slideId);
            }
            var property_caret = value.Caret;
            if (property_caret is not null)
            {
                writer.WritePropertyName(PropName_caret);
                // Caret is written through the NullableInt32 metadata, the same way Offset is in
                // the CueAnchor writer.
                global::System.Text.Json.JsonSerializer.Serialize(writer, property_caret, NullableInt32);
            }
            var property_cueId = value.CueId;
            if (property_cueId is not null)
            {
                writer.WriteString(PropName_cueId, property_cueId);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the CueChip info on first read, with the same non-atomic ??= behavior as the
        /// CueAnchorRequest accessor.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueChip> CueChip
        {
            get => _CueChip ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueChip>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.CueChip));
        }

        /// <summary>
        /// Follows the same steps as Create_CueAnchorRequest: a registered custom converter takes
        /// precedence, and otherwise object info is built from CueChip's parameterless constructor,
        /// CueChipPropInit and CueChipSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueChip> Create_CueChip(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.CueChip>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.CueChip> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.CueChip>
                {
                    // Deserialized CueChip instances start empty and are filled through property
                    // setters.
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.CueChip(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CueChipPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.CueChip).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = CueChipSerializeHandler,
                };

                // The type-level NumberHandling is left null so CueChip follows the options'
                // number handling.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);jsonTypeInfo.NumberHandling = null;
            }

            // The resolver is recorded as the source on both paths before the info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0219, CA1861, IL2026, IL3050
