/*
 * Describes how SlideSummary and TalkEditRequest objects map to JSON for System.Text.Json, as part
 * of the SlidesJsonContext partial class. SlideSummaryPropInit builds SlideSummary's property
 * list: for each property, a typed getter and setter plus nullability flags.
 * SlideSummarySerializeHandler writes a SlideSummary straight to a Utf8JsonWriter using the
 * PropName_* names and hands the Chips list to ListChipInfoSerializeHandler. The TalkEditRequest
 * property caches its type info in _TalkEditRequest after asking Options. Options can come back to
 * Create_TalkEditRequest, which builds object metadata from TalkEditRequestPropInit and
 * TalkEditRequestSerializeHandler unless a runtime converter takes over.
 */
#pragma warning disable CS1591

namespace RALVALIA.Core.Slides.Contracts
{
    public sealed partial class SlidesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per SlideSummary property, in the order Id, Index, Number,
        /// Title, Hidden, ThumbKey, Words, Chips. Each getter and setter casts the incoming object
        /// to SlideSummary, so they can only be handed SlideSummary instances; any other type makes
        /// the cast throw InvalidCastException.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SlideSummaryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of infoN blocks below, and each block fills
            // the slot matching its number, so adding or removing a property means changing both
            // the size and the indexes.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            // JsonPropertyName is null, so the JSON name is derived from PropertyName "Id" through
            // the options' naming policy. Converter is null, so the string converter comes from
            // the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Id,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Id is marked as non-nullable both when read and when written. Options that respect
            // nullable annotations then reject a JSON null for Id on read, and a null Id on write.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // An int property needs no nullability flags. NumberHandling is null, so the options'
            // number handling applies, for example whether "5" may be read as 5.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Index,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Index = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Index", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index uses the default int converter from the options.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // Number is a separate int and is written beside Index, so both appear in the output
            // even when they hold the same value.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Number,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Number = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Number uses the default int converter from the options.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Title,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Title = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Title", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Title gets the same non-nullable flags as Id.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Hidden is a bool, so it is always written as true or false and never left out.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Hidden,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Hidden = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hidden",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Hidden", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // ThumbKey is a string and follows the same pattern as Id and Title.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).ThumbKey,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).ThumbKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ThumbKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("ThumbKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // Like Id and Title, ThumbKey is declared non-nullable for reads and writes.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // Words is an int like Index and Number and has no nullability flags.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Words,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Words = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Words",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Words", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            // Chips is a List<ChipInfo>. Its elements are handled by whatever ChipInfo metadata
            // the options resolve, not by anything in this method.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.ChipInfo>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Chips,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideSummary)obj).Chips = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Chips",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetProperty("Chips", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.ChipInfo>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.ChipInfo>>(options, info7);
            // The list itself is marked non-nullable, though each ChipInfo inside may still be
            // checked on its own.
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes SlideSummary without going through the property metadata above. A null instance
        /// becomes a JSON null; otherwise a single object is written, with keys in the same order
        /// as the metadata.
        /// </summary>
        private void SlideSummarySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.SlideSummary? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every path that reaches here ends with WriteEndObject. The early null return writes
            // no start, so the writer's nesting stays balanced.
            writer.WriteStartObject();

            // A null string is skipped rather than written as null, so its key is absent. For
            // example, with Id "a" and Title null, the object carries Id but has no Title key at
            // all.
            string? idValue = value.Id;
            if (idValue != null)
            {
            writer.WriteString(PropName_id, idValue);
            }

            // Value-type members are written every time, zero included: Index 0 and Number 0 still
            // produce two numeric entries.
            writer.WriteNumber(PropName_index, value.Index);
            
            writer.WriteNumber(PropName_number, value.Number);
            string? titleValue = value.Title;
            if (titleValue != null)
            {
            writer.WriteString(PropName_title, titleValue);
            }

            // Hidden false is still written, so readers can tell false apart from a missing key
            // only through other data.
            writer.WriteBoolean(PropName_hidden, value.Hidden);
            string? thumbKeyValue = value.ThumbKey;
            if (thumbKeyValue != null)
            {
            writer.WriteString(PropName_thumbKey, thumbKeyValue);
            }

            // Words is written even when it is 0.
            writer.WriteNumber(PropName_words, value.Words);
            // When Chips is null, both the key and the value are left out. Otherwise the name is
            // written here and exactly one value must follow, which ListChipInfoSerializeHandler
            // supplies as the array.
            System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.ChipInfo>? chipsValue = value.Chips;
            if (chipsValue != null)
            {
            writer.WritePropertyName(PropName_chips);
            ListChipInfoSerializeHandler(writer, chipsValue);
            }

            // Closes the object opened by WriteStartObject.
            writer.WriteEndObject();
        }

        /// <summary>
        ///     Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest> TalkEditRequest
        {
            // The first read asks Options for the TalkEditRequest type info and stores it in
            // _TalkEditRequest, and later reads return the stored instance. The cast assumes
            // Options hands back the typed JsonTypeInfo<TalkEditRequest>.
            get => _TalkEditRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TalkEditRequest));
        }

        /// <summary>
        /// Builds the TalkEditRequest type info for the given options. If the options carry a
        /// converter for TalkEditRequest, TryGetTypeInfoForRuntimeCustomConverter returns that type
        /// info and the object metadata below is skipped.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest> Create_TalkEditRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest>
                {
                    // Reading creates the object with the parameterless constructor and then fills
                    // it through the property setters; no constructor parameters are bound, since
                    // the parameterized creator is null.
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TalkEditRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TalkEditRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkEditRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TalkEditRequestSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TalkEditRequest>(options, objectInfo);
                // A null NumberHandling means the type takes the options' number handling.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both the converter branch and the metadata branch are stamped with this context as
            // their resolver before returning.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
