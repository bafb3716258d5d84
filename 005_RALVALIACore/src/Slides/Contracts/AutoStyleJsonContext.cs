/*
 * Supplies System.Text.Json metadata for the auto-style contract types, so requests, results,
 * alternatives, recommendations, colors and the nested background and sample types can be read and
 * written without reflecting over their members. The class attributes set camelCase names,
 * case-insensitive matching on read, and omission of null members on write. Each public
 * JsonTypeInfo property asks Options.GetTypeInfo once and caches the answer in its backing field.
 * The matching Create_ method builds that info: it uses a custom converter registered on the
 * options if one exists, otherwise a built-in value converter or an object description with a
 * property list and a direct-write serialize handler.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RALVALIA.Core.Slides.Contracts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleRecommendation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleColor))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleColor[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(double))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(bool))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public sealed partial class AutoStyleJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Per-type metadata cache, filled the first time the matching public property is read; a
        /// null field only means that type has not yet been requested through this context
        /// instance.
        /// </summary>
        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<bool?> _NullableBoolean;
        private JsonTypeInfo<double> _Double;
        private JsonTypeInfo<double?> _NullableDouble;
        private JsonTypeInfo<AutoStyleAlternative> _AutoStyleAlternative;
        private JsonTypeInfo<AutoStyleBackground> _AutoStyleBackground;
        private JsonTypeInfo<AutoStyleBackgroundSample> _AutoStyleBackgroundSample;
        private JsonTypeInfo<AutoStyleColor> _AutoStyleColor;
        private JsonTypeInfo<AutoStyleColor[]> _AutoStyleColorArray;
        private JsonTypeInfo<AutoStyleContext> _AutoStyleContext;
        private JsonTypeInfo<AutoStyleNeighbor> _AutoStyleNeighbor;
        private JsonTypeInfo<AutoStyleOwnership> _AutoStyleOwnership;
        private JsonTypeInfo<AutoStylePalette> _AutoStylePalette;
        private JsonTypeInfo<AutoStyleRecommendation> _AutoStyleRecommendation;
        private JsonTypeInfo<AutoStyleRequest> _AutoStyleRequest;
        private JsonTypeInfo<AutoStyleResult> _AutoStyleResult;
        private JsonTypeInfo<AutoStyleValue> _AutoStyleValue;
        private JsonTypeInfo<RectValue> _RectValue;
        private JsonTypeInfo<Dictionary<string, AutoStyleValue>> _DictionaryStringAutoStyleValue;
        private JsonTypeInfo<List<AutoStyleAlternative>> _ListAutoStyleAlternative;
        private JsonTypeInfo<List<AutoStyleBackgroundSample>> _ListAutoStyleBackgroundSample;
        private JsonTypeInfo<List<AutoStyleColor>> _ListAutoStyleColor;
        private JsonTypeInfo<List<AutoStyleNeighbor>> _ListAutoStyleNeighbor;
        private JsonTypeInfo<List<AutoStyleRecommendation>> _ListAutoStyleRecommendation;
        private JsonTypeInfo<List<string>> _ListString;
        private JsonTypeInfo<JsonElement> _JsonElement;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<int?> _NullableInt32;
        private JsonTypeInfo<string> _String;

        /// <summary>
        /// Includes non-public members, so the reflection lookups behind the attribute-provider
        /// factories find constructors and properties whatever their accessibility.
        /// </summary>
        private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Casts and caches the options' answer on first read; ??= takes no lock, so concurrent
        /// first reads may each call GetTypeInfo before one result is stored.
        /// </summary>
        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            // A converter for bool registered on the options at runtime wins; only when there is
            // none does the built-in boolean converter back this type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            // Set on both branches, so the returned metadata is tied to this context whether it
            // came from a custom converter or from the built-in one.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                // The nullable converter wraps the options' bool converter: a JSON null becomes a
                // null bool?, while true and false go through the underlying converter.
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double> Double => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                // As with bool, the built-in double converter is used only when no runtime custom
                // converter for double is registered.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double?> NullableDouble => _NullableDouble ??= (JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out JsonTypeInfo<double?> jsonTypeInfo))
            {
                // Same wrapping as bool?: a JSON null yields a null double?, and numbers are read
                // and written by the options' double converter.
                JsonConverter<double?> converter = JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<AutoStyleAlternative> AutoStyleAlternative => _AutoStyleAlternative ??= (JsonTypeInfo<AutoStyleAlternative>)Options.GetTypeInfo(typeof(AutoStyleAlternative));
        private JsonTypeInfo<AutoStyleAlternative> Create_AutoStyleAlternative(JsonSerializerOptions options)
        {
            // If no custom converter claims AutoStyleAlternative, its metadata is assembled from
            // the object description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative> objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative>
                {
                    // Deserialization creates the object with the parameterless constructor and
                    // then fills it through property setters, because no parameterized creator is
                    // supplied. Property metadata is built later by AutoStyleAlternativePropInit
                    // using the same options.
                    ObjectCreator = () => new global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoStyleAlternativePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative).GetConstructor(InstanceMemberBindingFlags, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = AutoStyleAlternativeSerializeHandler
                };

                // The object info combines the creator, the property initializer and the
                // direct-write handler, so both the metadata path and the fast path can serialize
                // this type.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<AutoStyleAlternative>(options, objectInfo);
                // Leaving number handling null means this type follows whatever number handling
                // the options define instead of fixing its own.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the object metadata as coming from this context, the same way the value types
            // do.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the two members in a fixed order, Harmony first and then Color. Because
        /// JsonPropertyName is left null, the camelCase policy turns these CLR names into harmony
        /// and color on the metadata path.
        /// </summary>
        private static JsonPropertyInfo[] AutoStyleAlternativePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // The getter and setter cast the boxed instance back to AutoStyleAlternative, so they
            // only work when given that type.
            JsonPropertyInfoValues<string> harmonyInfo = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative)obj).Harmony,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative)obj).Harmony = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Harmony",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative).GetProperty("Harmony", InstanceMemberBindingFlags, null, typeof(string), Type.EmptyTypes, null),
            };

            // With both nullability flags false, options that enforce nullable annotations reject
            // a null Harmony when writing or reading. Without that enforcement the flags change
            // nothing.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, harmonyInfo);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Color is described as a whole AutoStyleColor, so its own metadata drives the nested
            // object's reading and writing.
            JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor> colorInfo = new JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative)obj).Color,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative)obj).Color = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative).GetProperty("Color", InstanceMemberBindingFlags, null, typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleColor), Type.EmptyTypes, null),
            };

            // Color gets the same non-nullable marking as Harmony, so under enforced nullable
            // annotations a null color is refused in both directions.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor>(options, colorInfo);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Both array slots are filled before the array is returned, so no null entries reach
            // the serializer.
            return properties;
        }
        /// <summary>
        /// Fast path that writes an alternative directly and skips null members, matching the
        /// WhenWritingNull setting. For example, Harmony "warm" with Color null gives an object
        /// holding only the harmony entry, both null gives {}, and a null alternative gives null.
        /// </summary>
        private void AutoStyleAlternativeSerializeHandler(Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.AutoStyleAlternative value)
        {
            if (value == null)
            {
                // A null instance becomes JSON null, and the method returns before any object is
                // opened, so the writer stays balanced.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Each member is read once into a local, so the null test and the write see the same
            // value.
            string harmony = value.Harmony;
            if (harmony != null)
            {
                // Keys come from the PropName_ fields rather than the CLR names, so the fast path
                // does not apply the naming policy while writing.
                writer.WriteString(PropName_harmony, harmony);
            }

            global::RALVALIA.Core.Slides.Contracts.AutoStyleColor color = value.Color;
            if (color != null)
            {
                // The property name is written on its own because the value is a nested object
                // that the color handler writes, not a single scalar call.
                writer.WritePropertyName(PropName_color);
                AutoStyleColorSerializeHandler(writer, color);
            }

            // Closes the object opened above; every non-null path reaches this line.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same lazy, unlocked caching as the other type properties.
        /// </summary>
        public JsonTypeInfo<AutoStyleBackground> AutoStyleBackground => _AutoStyleBackground ??= (JsonTypeInfo<AutoStyleBackground>)Options.GetTypeInfo(typeof(AutoStyleBackground));
        private JsonTypeInfo<AutoStyleBackground> Create_AutoStyleBackground(JsonSerializerOptions options)
        {
            // A runtime custom converter for AutoStyleBackground replaces everything below,
            // including the fast-path handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground> objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground>
                {
                    // Uses the parameterless constructor plus setters; the three properties come
                    // from AutoStyleBackgroundPropInit.
                    ObjectCreator = () => new global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoStyleBackgroundPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground).GetConstructor(InstanceMemberBindingFlags, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = AutoStyleBackgroundSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<AutoStyleBackground>(options, objectInfo);
                // Number handling is inherited from the options, as for the other object types.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes Kind, Fallback and Samples, in that order, for the metadata path.
        /// </summary>
        private static JsonPropertyInfo[] AutoStyleBackgroundPropInit(JsonSerializerOptions options)
        {
            // The array length must match the number of properties assigned below, so adding a
            // member means growing it.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            JsonPropertyInfoValues<string> kindInfo = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Kind,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Kind = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground).GetProperty("Kind", InstanceMemberBindingFlags, null, typeof(string), Type.EmptyTypes, null),
            };

            // Kind is marked non-nullable for reads and writes, like Harmony and Color.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, kindInfo);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Fallback reuses the color metadata, so its JSON shape matches the Color member of an
            // alternative.
            JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor> fallbackInfo = new JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Fallback,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Fallback = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fallback",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground).GetProperty("Fallback", InstanceMemberBindingFlags, null, typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleColor), Type.EmptyTypes, null),
            };

            // Unlike Kind, Fallback keeps the default nullability flags, so a null fallback is
            // accepted even when nullable annotations are enforced.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleColor>(options, fallbackInfo);

            // Samples is a list whose element metadata comes from the
            // List<AutoStyleBackgroundSample> entry of this context.
            JsonPropertyInfoValues<List<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>> samplesInfo = new JsonPropertyInfoValues<List<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Samples,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground)obj).Samples = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Samples",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground).GetProperty("Samples", InstanceMemberBindingFlags, null, typeof(List<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>), Type.EmptyTypes, null),
            };

            // Samples also keeps the default nullability flags, so a missing or null list is
            // allowed in both directions.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<List<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>>(options, samplesInfo);

            return properties;
        }
        /// <summary>
        /// Writes a background by hand, omitting null members. For example, Kind "solid", a null
        /// Fallback and an empty Samples list give kind and samples entries but no fallback. An
        /// empty list is not null, so its name is written and the list handler still runs.
        /// </summary>
        private void AutoStyleBackgroundSerializeHandler(Utf8JsonWriter writer, AutoStyleBackground value)
        {
            if (value == null)
            {
                // A null background becomes JSON null without opening an object, matching how the
                // alternative handler treats null.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string kind = value.Kind;
            if (kind != null)
            {
                // Only a non-null kind is written; an empty string is not null and is still
                // written.
                writer.WriteString(PropName_kind, kind);
            }

            global::RALVALIA.Core.Slides.Contracts.AutoStyleColor fallback = value.Fallback;
            if (fallback != null)
            {
                writer.WritePropertyName(PropName_fallback);
                // Delegates to the color handler so the fallback is written exactly as a color is
                // written elsewhere.
                AutoStyleColorSerializeHandler(writer, fallback);
            }

            List<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample> samples = value.Samples;
            if (samples != null)
            {
                writer.WritePropertyName(PropName_samples);
                // Delegates to the list handler, which decides how each sample element is written.
                ListAutoStyleBackgroundSampleSerializeHandler(writer, samples);
            }

            // Pairs with the WriteStartObject above; all three members are optional, so the object
            // may close with no entries.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same lazy, unlocked caching pattern, here for a single background sample.
        /// </summary>
        public JsonTypeInfo<AutoStyleBackgroundSample> AutoStyleBackgroundSample => _AutoStyleBackgroundSample ??= (JsonTypeInfo<AutoStyleBackgroundSample>)Options.GetTypeInfo(typeof(AutoStyleBackgroundSample));
        private JsonTypeInfo<AutoStyleBackgroundSample> Create_AutoStyleBackgroundSample(JsonSerializerOptions options)
        {
            // A runtime custom converter for AutoStyleBackgroundSample takes precedence over the
            // object description built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample> objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample>
                {
                    // Samples are created with their parameterless constructor and filled through
                    // setters, with property metadata supplied by
                    // AutoStyleBackgroundSamplePropInit.
                    ObjectCreator = () => new global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoStyleBackgroundSamplePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleBackgroundSample).GetConstructor(InstanceMemberBindingFlags, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = AutoStyleBackgroundSampleSerializeHandler
                };

                // The object info links the sample's property initializer with its direct-write
                // handler, the same arrangement used for alternatives and backgrounds.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<AutoStyleBackgroundSample>(options, objectInfo);
                // Leaves number handling to the options rather than setting it for samples.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the sample metadata as coming from this context on both the custom-converter
            // path and the object-description path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
