using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using RALVALIA.Core.Slides.Contracts;

#nullable disable annotations
#pragma warning disable CS0618

namespace RALVALIA.Core.Slides.Contracts
{
    public sealed partial class SlidesJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

        private static JsonPropertyInfo[] SlideNeedingClickPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Id,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).SlideIndex,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).SlideIndex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SlideIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick).GetProperty("SlideIndex", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Title,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Title = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick).GetProperty("Title", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Reason,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Reason = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick).GetProperty("Reason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Text,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick)obj).Text = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick).GetProperty("Text", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }

        private void SlideNeedingClickSerializeHandler(Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.SlideNeedingClick value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                string propValue = value.Id;
                if (propValue != null)
                {
                    writer.WriteString(PropName_id, propValue);
                }
            }

            writer.WriteNumber(PropName_slideIndex, value.SlideIndex);

            {
                string propValue = value.Title;
                if (propValue != null)
                {
                    writer.WriteString(PropName_title, propValue);
                }
            }

            {
                string propValue = value.Reason;
                if (propValue != null)
                {
                    writer.WriteString(PropName_reason, propValue);
                }
            }

            {
                string propValue = value.Text;
                if (propValue != null)
                {
                    writer.WriteString(PropName_text, propValue);
                }
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideProvenance> SlideProvenance
            => _SlideProvenance ??= (JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideProvenance>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.SlideProvenance));
        private JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideProvenance> Create_SlideProvenance(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.SlideProvenance>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideProvenance> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.SlideProvenance>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.SlideProvenance(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SlideProvenancePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideProvenance).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SlideProvenanceSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
