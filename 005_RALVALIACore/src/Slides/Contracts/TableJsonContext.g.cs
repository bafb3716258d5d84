namespace RALVALIA.Core.Slides.Contracts
{
    public partial class TableJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue> TableCellFormatValue
        {
            get => _TableCellFormatValue ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue> Create_TableCellFormatValue(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TableCellFormatValuePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TableCellFormatValueSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableCellFormatValuePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Alignment,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Alignment = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Alignment",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Alignment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).VerticalAlignment,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).VerticalAlignment = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VerticalAlignment",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("VerticalAlignment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.InsetsValue?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Padding,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Padding = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Padding",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Padding", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.InsetsValue?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.ColorValue?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Fill,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Fill = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fill",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Fill", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderPreset,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderPreset = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderPreset",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("BorderPreset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Edges,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Edges = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Edges",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Edges", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderWidth,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderWidth = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderWidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("BorderWidth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.ColorValue?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderColor,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderColor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("BorderColor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue?>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderDash,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).BorderDash = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderDash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("BorderDash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Header,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Header = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Header",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Header", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableTextStyleValue?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).TextStyle,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).TextStyle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TextStyle",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("TextStyle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableTextStyleValue), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableTextStyleValue?>(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Manual,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue)obj).Manual = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Manual",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue).GetProperty("Manual", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

            return properties;
        }

        private void TableCellFormatValueSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var typedValue = value.Alignment;
                if (typedValue != null)
                    writer.WriteString(PropName_alignment, typedValue);
            }

            {
                var typedValue = value.VerticalAlignment;
                if (typedValue != null)
                    writer.WriteString(PropName_verticalAlignment, typedValue);
            }

            {
                var typedValue = value.Padding;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_padding);
                    InsetsValueSerializeHandler(writer, typedValue);
                }
            }

            {
                var typedValue = value.Fill;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_fill);
                    ColorValueSerializeHandler(writer, typedValue);
                }
            }

            {
                var typedValue = value.BorderPreset;
                if (typedValue != null)
                    writer.WriteString(PropName_borderPreset, typedValue);
            }

            {
                var typedValue = value.Edges;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_edges);
                    ListStringSerializeHandler(writer, typedValue);
                }
            }

            {
                var typedValue = value.BorderWidth;
                if (typedValue.HasValue)
                {
                    writer.WritePropertyName(PropName_borderWidth);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, typedValue, NullableDouble);
                }
            }

            {
                var typedValue = value.BorderColor;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_borderColor);
                    ColorValueSerializeHandler(writer, typedValue);
                }
            }

            {
                var typedValue = value.BorderDash;
                if (typedValue != null)
                    writer.WriteString(PropName_borderDash, typedValue);
            }

            {
                var typedValue = value.Header;
                if (typedValue.HasValue)
                {
                    writer.WritePropertyName(PropName_header);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, typedValue, NullableBoolean);
                }
            }

            {
                var typedValue = value.TextStyle;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_textStyle);
                    TableTextStyleValueSerializeHandler(writer, typedValue);
                }
            }

            writer.WriteBoolean(PropName_manual, value.Manual);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue> TableClipboardValue
        {
            get => _TableClipboardValue ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TableClipboardValue));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue> Create_TableClipboardValue(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue>
                {
                    ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TableClipboardValue(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TableClipboardValuePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableClipboardValue).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TableClipboardValueSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
