#pragma warning disable 1591
namespace RALVALIA.Core.Slides.Contracts
{
    public sealed partial class SlidesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlidesInfo> SlidesInfo
        {
            get => _SlidesInfo ?? (_SlidesInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlidesInfo>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlidesInfo> Create_SlidesInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.SlidesInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlidesInfo> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.SlidesInfo> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.SlidesInfo>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.SlidesInfo(),
                    PropertyMetadataInitializer = _ => SlidesInfoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SlidesInfoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SlidesInfoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).ApiVersion,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).ApiVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ApiVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetProperty("ApiVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).MacSource,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).MacSource = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MacSource",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetProperty("MacSource", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Functions,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Functions = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Functions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetProperty("Functions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;
            properties[2] = property2;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Writer,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Writer = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Writer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetProperty("Writer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            property3.IsGetNullable = false;
            property3.IsSetNullable = false;
            properties[3] = property3;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Meaning,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesInfo)obj).Meaning = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Meaning",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesInfo).GetProperty("Meaning", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void SlidesInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.SlidesInfo? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_apiVersion, value.ApiVersion);
            {
                string? __value_macSource = value.MacSource;
                if (__value_macSource != null)
                {
                    writer.WriteString(PropName_macSource, __value_macSource);
                }
            }
            {
                global::System.Collections.Generic.List<string>? __value_functions = value.Functions;
                if (__value_functions != null)
                {
                    writer.WritePropertyName(PropName_functions);
                    ListStringSerializeHandler(writer, __value_functions);
                }
            }
            {
                string? __value_writer = value.Writer;
                if (__value_writer != null)
                {
                    writer.WriteString(PropName_writer, __value_writer);
                }
            }
            writer.WriteBoolean(PropName_meaning, value.Meaning);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SlidesErrorEnvelopePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.SlidesError>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.SlidesErrorEnvelope),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.SlidesErrorEnvelope)obj).Error,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.SlidesErrorEnvelope)obj).Error = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlidesErrorEnvelope).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::RALVALIA.Core.Slides.Contracts.SlidesError), global::System.Array.Empty<global::System.Type>(), null),
            };
            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            return properties;
        }

        private void SlidesErrorEnvelopeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.SlidesErrorEnvelope? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            {
                global::RALVALIA.Core.Slides.Contracts.SlidesError? __value_error = value.Error;
                if (__value_error != null)
                {
                    writer.WritePropertyName(PropName_error);
                    SlidesErrorSerializeHandler(writer, __value_error);
                }
            }
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideSummary> SlideSummary
        {
            get => _SlideSummary ?? (_SlideSummary = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideSummary>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideSummary> Create_SlideSummary(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.SlideSummary>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.SlideSummary> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.SlideSummary> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.SlideSummary>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.SlideSummary(),
                    PropertyMetadataInitializer = _ => SlideSummaryPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.SlideSummary).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SlideSummarySerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore 1591
