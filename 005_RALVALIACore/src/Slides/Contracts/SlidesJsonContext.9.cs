/*
 * Supplies JSON metadata and a direct writer for chart series, and builds type information for
 * display elements, inside a serializer context that also acts as its own type-info resolver.
 * DisplayChartSeriesPropInit describes the three series members to the general serializer.
 * DisplayChartSeriesSerializeHandler writes the same members straight to a Utf8JsonWriter and
 * hands the list and the color to sibling handlers. The DisplayElement accessor caches a
 * JsonTypeInfo obtained through Options, which calls back into Create_DisplayElement to build it.
 * The disabled warnings cover trimming and ahead-of-time checks set off by the reflection lookups
 * below.
 */
#pragma warning disable CS3016
#pragma warning disable IL3050
#pragma warning disable IL2026
namespace RALVALIA.Core.Slides.Contracts
{
    public sealed partial class SlidesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DisplayChartSeriesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must match the three properties filled below, and slot order (Name,
            // Values, Color) is the order in which the general serializer sees them.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Name!,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // These flags mark Name as non-nullable in both directions. When the options respect
            // nullable annotations, writing or reading a null Name throws instead of passing
            // silently.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<double?>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Values!,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Values = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Values",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries).GetProperty("Values", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<double?>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<double?>>(options, info1);
            // Values gets the same non-nullable treatment as Name, so a JSON null for the whole
            // list is rejected under those options.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.ColorValue>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Color,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries)obj).Color = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Color gets no nullability flags, so it keeps the default for a reference type and
            // accepts null either way.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue>(options, info2);

            return properties;
        }

        private void DisplayChartSeriesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.DisplayChartSeries? value)
        {
            // A null series is written as the JSON null literal rather than as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::System.String? valueName = value.Name;
            // Null members are skipped rather than written as null, so the key is simply absent.
            // For example, a series with a Name, a two-entry Values list and a null Color becomes
            // an object with two members and no color key.
            if (valueName != null)
            {
                writer.WriteString(PropName_name, valueName);
            }

            global::System.Collections.Generic.List<double?>? valueValues = value.Values;
            if (valueValues != null)
            {
                // The name must be written first, because the helper writes only the value.
                writer.WritePropertyName(PropName_values);
                ListNullableDoubleSerializeHandler(writer, valueValues);
            }

            global::RALVALIA.Core.Slides.Contracts.ColorValue? valueColor = value.Color;
            if (valueColor != null)
            {
                writer.WritePropertyName(PropName_color);
                // The nested color object comes from its own handler, so changes to how colors are
                // written belong there, not here.
                ColorValueSerializeHandler(writer, valueColor);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.DisplayElement> DisplayElement
        {
            // ??= stores the first result in _DisplayElement, so later reads skip the options
            // lookup. Options.GetTypeInfo routes back to this context's resolver, which ends in
            // Create_DisplayElement.
            get => _DisplayElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.DisplayElement>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.DisplayElement));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.DisplayElement> Create_DisplayElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options hold a custom converter for DisplayElement at run time, the info
            // built around that converter is used, and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.DisplayElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.DisplayElement> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.DisplayElement>()
                {
                    // A public or non-public parameterless constructor is needed here, since
                    // deserialization creates the instance first and then sets properties.
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.DisplayElement(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DisplayElementPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.DisplayElement).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = DisplayElementSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.DisplayElement>(options, objectInfo);
                // Null leaves number handling to the global setting in the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set in both branches, so the returned info records this context as the
            // resolver that produced it, whether or not a custom converter was found.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS3016
#pragma warning restore IL3050
#pragma warning restore IL2026
