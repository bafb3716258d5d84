#nullable enable
#pragma warning disable CS0162
namespace RALVALIA.Core.Slides.Contracts
{
    public sealed partial class AutoStyleJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private void AutoStyleContextSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.AutoStyleContext? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? valueKind = value.Kind;
            if (valueKind != null)
            {
                writer.WriteString(PropName_kind, valueKind);
            }

            string? valueElementId = value.ElementId;
            if (valueElementId != null)
            {
                writer.WriteString(PropName_elementID, valueElementId);
            }

            string? valueRole = value.Role;
            if (valueRole != null)
            {
                writer.WriteString(PropName_role, valueRole);
            }

            global::RALVALIA.Core.Slides.Contracts.RectValue? valueFrame = value.Frame;
            if (valueFrame != null)
            {
                writer.WritePropertyName(PropName_frame);
                RectValueSerializeHandler(writer, valueFrame);
            }

            double? valueCanvasWidth = value.CanvasWidth;
            if (valueCanvasWidth != null)
            {
                writer.WritePropertyName(PropName_canvasWidth);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueCanvasWidth, NullableDouble);
            }

            double? valueCanvasHeight = value.CanvasHeight;
            if (valueCanvasHeight != null)
            {
                writer.WritePropertyName(PropName_canvasHeight);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueCanvasHeight, NullableDouble);
            }

            global::RALVALIA.Core.Slides.Contracts.AutoStylePalette? valuePalette = value.Palette;
            if (valuePalette != null)
            {
                writer.WritePropertyName(PropName_palette);
                AutoStylePaletteSerializeHandler(writer, valuePalette);
            }

            global::RALVALIA.Core.Slides.Contracts.AutoStyleBackground? valueBackground = value.Background;
            if (valueBackground != null)
            {
                writer.WritePropertyName(PropName_background);
                AutoStyleBackgroundSerializeHandler(writer, valueBackground);
            }

            global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor>? valueNeighbors = value.Neighbors;
            if (valueNeighbors != null)
            {
                writer.WritePropertyName(PropName_neighbors);
                ListAutoStyleNeighborSerializeHandler(writer, valueNeighbors);
            }

            global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>? valueProperties = value.Properties;
            if (valueProperties != null)
            {
                writer.WritePropertyName(PropName_properties);
                DictionaryStringAutoStyleValueSerializeHandler(writer, valueProperties);
            }

            global::System.Collections.Generic.List<string>? valueManual = value.Manual;
            if (valueManual != null)
            {
                writer.WritePropertyName(PropName_manual);
                ListStringSerializeHandler(writer, valueManual);
            }

            string? valueLayout = value.Layout;
            if (valueLayout != null)
            {
                writer.WriteString(PropName_layout, valueLayout);
            }

            int? valueTextLength = value.TextLength;
            if (valueTextLength != null)
            {
                writer.WritePropertyName(PropName_textLength);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueTextLength, NullableInt32);
            }

            int? valueLineCount = value.LineCount;
            if (valueLineCount != null)
            {
                writer.WritePropertyName(PropName_lineCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueLineCount, NullableInt32);
            }

            int? valueRowCount = value.RowCount;
            if (valueRowCount != null)
            {
                writer.WritePropertyName(PropName_rowCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueRowCount, NullableInt32);
            }

            int? valueColumnCount = value.ColumnCount;
            if (valueColumnCount != null)
            {
                writer.WritePropertyName(PropName_columnCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueColumnCount, NullableInt32);
            }

            int? valueSeriesCount = value.SeriesCount;
            if (valueSeriesCount != null)
            {
                writer.WritePropertyName(PropName_seriesCount);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueSeriesCount, NullableInt32);
            }

            int? valueHighlightedIndex = value.HighlightedIndex;
            if (valueHighlightedIndex != null)
            {
                writer.WritePropertyName(PropName_highlightedIndex);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueHighlightedIndex, NullableInt32);
            }

            bool? valueHighContrast = value.HighContrast;
            if (valueHighContrast != null)
            {
                writer.WritePropertyName(PropName_highContrast);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueHighContrast, NullableBoolean);
            }

            bool? valueColourBlindSafe = value.ColourBlindSafe;
            if (valueColourBlindSafe != null)
            {
                writer.WritePropertyName(PropName_colourBlindSafe);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueColourBlindSafe, NullableBoolean);
            }

            double? valueGrid = value.Grid;
            if (valueGrid != null)
            {
                writer.WritePropertyName(PropName_grid);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueGrid, NullableDouble);
            }

            int? valueAccentBudget = value.AccentBudget;
            if (valueAccentBudget != null)
            {
                writer.WritePropertyName(PropName_accentBudget);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueAccentBudget, NullableInt32);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor> AutoStyleNeighbor
        {
            get => _AutoStyleNeighbor ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor> Create_AutoStyleNeighbor(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoStyleNeighborPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AutoStyleNeighborSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AutoStyleNeighborPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Kind,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Kind = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).ElementId,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).ElementId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ElementId",
                JsonPropertyName = "elementID",
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetProperty("ElementId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Role,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Role = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Role",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetProperty("Role", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.RectValue>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Frame,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Frame = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Frame",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetProperty("Frame", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::RALVALIA.Core.Slides.Contracts.RectValue), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Properties,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor)obj).Properties = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Properties",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor).GetProperty("Properties", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void AutoStyleNeighborSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.AutoStyleNeighbor? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? valueKind = value.Kind;
            if (valueKind != null)
            {
                writer.WriteString(PropName_kind, valueKind);
            }

            string? valueElementId = value.ElementId;
            if (valueElementId != null)
            {
                writer.WriteString(PropName_elementID, valueElementId);
            }

            string? valueRole = value.Role;
            if (valueRole != null)
            {
                writer.WriteString(PropName_role, valueRole);
            }

            global::RALVALIA.Core.Slides.Contracts.RectValue? valueFrame = value.Frame;
            if (valueFrame != null)
            {
                writer.WritePropertyName(PropName_frame);
                RectValueSerializeHandler(writer, valueFrame);
            }

            global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>? valueProperties = value.Properties;
            if (valueProperties != null)
            {
                writer.WritePropertyName(PropName_properties);
                DictionaryStringAutoStyleValueSerializeHandler(writer, valueProperties);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership> AutoStyleOwnership
        {
            get => _AutoStyleOwnership ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership> Create_AutoStyleOwnership(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AutoStyleOwnershipPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AutoStyleOwnershipSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AutoStyleOwnershipPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Version,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).PaletteId,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).PaletteId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaletteId",
                JsonPropertyName = "paletteID",
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership).GetProperty("PaletteId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Automatic,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Automatic = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Automatic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership).GetProperty("Automatic", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Manual,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership)obj).Manual = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Manual",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership).GetProperty("Manual", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void AutoStyleOwnershipSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.AutoStyleOwnership? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_version, value.Version);

            string valuePaletteId = value.PaletteId;
            if (valuePaletteId != null)
            {
                writer.WriteString(PropName_paletteID, valuePaletteId);
            }

            global::System.Collections.Generic.Dictionary<string, global::RALVALIA.Core.Slides.Contracts.AutoStyleValue>? valueAutomatic = value.Automatic;
            if (valueAutomatic != null)
            {
                writer.WritePropertyName(PropName_automatic);
                DictionaryStringAutoStyleValueSerializeHandler(writer, valueAutomatic);
            }

            global::System.Collections.Generic.List<string>? valueManual = value.Manual;
            if (valueManual != null)
            {
                writer.WritePropertyName(PropName_manual);
                ListStringSerializeHandler(writer, valueManual);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStylePalette> AutoStylePalette
        {
            get => _AutoStylePalette ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.AutoStylePalette>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.AutoStylePalette));
        }
    }
}
