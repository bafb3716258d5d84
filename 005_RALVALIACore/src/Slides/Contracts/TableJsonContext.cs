/*
 * Describes to System.Text.Json how EditTextRun and InsetsValue objects are read and written, as
 * one part of the partial TableJsonContext class. For each type, a property-initializer method
 * builds an array of JsonPropertyInfo entries with static getter and setter lambdas. The
 * serializer uses these entries for reading and for any writing it does through metadata.
 * EditTextRunSerializeHandler writes a run straight to a Utf8JsonWriter, and hands nested colors
 * to ColorValueSerializeHandler. For InsetsValue, the public accessor caches the resolved type
 * info in _InsetsValue, and Create_InsetsValue joins the constructor, InsetsValuePropInit and
 * InsetsValueSerializeHandler into one JsonTypeInfo.
 */
#pragma warning disable CS8604 // Possible null reference argument.
#pragma warning disable CS8618 // Non-nullable property must contain a value.
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace RALVALIA.Core.Slides.Contracts
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    
    /// <summary>
    /// Provides Native AOT-ready serialization metadata for table slide JSON payloads.
    /// </summary>
    public partial class TableJsonContext : JsonSerializerContext
    {
        //  EditTextRun
    
        private static JsonPropertyInfo[] EditTextRunPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below, twelve, indices 0
            // through 11. A larger size would leave null slots, and a smaller one would throw
            // IndexOutOfRangeException at the last assignment. The order of the slots is the order
            // in which the serializer sees the members.
            var properties = new JsonPropertyInfo[12];
    
            // Each JsonPropertyInfoValues block follows one pattern: the casting getter and setter
            // reach the property without reflection, and PropertyName is used as the JSON name
            // because JsonPropertyName is null. That name still passes through any naming policy
            // set on the options.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Text,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Text = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // CreatePropertyInfo turns the plain values into a JsonPropertyInfo tied to these
            // options. The AttributeProviderFactory lambda runs only if something asks for the
            // property's attributes, so no reflection happens up front.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Only Text is flagged non-nullable for both get and set. When the options turn on
            // RespectNullableAnnotations, writing a run whose Text is null, or reading a JSON null
            // into Text, fails with an error. The other string members, FontFamily, Hyperlink and
            // Capitalization, keep the default and accept null.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
    
            // FontFamily is a string like Text but keeps default nullability, so a JSON null
            // simply sets it to null.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontFamily,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontFamily = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontFamily",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("FontFamily", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // The slot index must match the position this member takes in the array.
            // EditTextRunSerializeHandler writes members in the same order, Text first and
            // BaselineShift last.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
    
            // FontSize is a double?, so the property accepts either a JSON number or null when
            // read. A missing value leaves it null rather than zero.
            var info2 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontSize,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("FontSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), Array.Empty<Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
    
            // Bold, Italic and Underline are bool? each, so each of them has three states: true,
            // false, or not given (null). A run can therefore tell an explicit false apart from an
            // absent flag.
            var info3 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Bold,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Bold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Bold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
    
            var info4 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Italic,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Italic = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Italic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Italic", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
    
            var info5 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Underline,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Underline = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Underline",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Underline", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), Array.Empty<Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
    
            // Color is typed as ColorValue with Converter null, so reading it resolves
            // ColorValue's own type info from the same options.
            var info6 = new JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.ColorValue>
            {
                // The GetProperty call inside AttributeProviderFactory matches on the exact
                // property type passed to it. If Color's declared type ever changes, the typeof
                // argument there must change with it, or the lookup returns null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Color,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Color = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue), Array.Empty<Type>(), null),
            };
            // Slot 6 is Color, which sits between the flags and Hyperlink. The serialize handler
            // keeps the same position for it.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
    
            // Hyperlink is a plain string with default nullability, written and read as a JSON
            // string.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Hyperlink,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Hyperlink = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hyperlink",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Hyperlink", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
    
            // FontWeight is a double? rather than an integer type. A JSON value such as 700 or
            // 350.5 both read without error.
            var info8 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontWeight,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).FontWeight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontWeight",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("FontWeight", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), Array.Empty<Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
    
            var info9 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).LetterSpacing,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).LetterSpacing = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LetterSpacing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("LetterSpacing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), Array.Empty<Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
    
            // Capitalization is held as a free string, so the serializer accepts any string value
            // here without checking it against a fixed set.
            var info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Capitalization,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).Capitalization = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Capitalization",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("Capitalization", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
    
            // BaselineShift is the last of the twelve members and fills the final index, 11.
            var info11 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).BaselineShift,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.EditTextRun)obj).BaselineShift = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaselineShift",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.EditTextRun).GetProperty("BaselineShift", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), Array.Empty<Type>(), null),
            };
            // Filling index 11 completes the array. Every slot from 0 to 11 now holds a
            // JsonPropertyInfo.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
    
            // The array is built fresh on each call. The serializer calls it through a
            // PropertyMetadataInitializer when it first needs EditTextRun's members.
            return properties;
        }
    
        /// <summary>
        /// Writes one EditTextRun as a JSON object without going through the property metadata. For
        /// each member, it reads the value once into a local, tests it, and writes it only when it
        /// is not null. A member that is null is left out entirely, not written as null. For
        /// example, a run with Text "Hi", Bold true and everything else null produces an object
        /// with exactly two members: the text, then the bold flag.
        /// </summary>
        private void EditTextRunSerializeHandler(Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.EditTextRun value)
        {
            // A null run becomes the JSON literal null instead of an empty object. This lets a
            // caller write the run inside an array or as a property value without checking for
            // null first.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            // Every member write below must sit between this call and the WriteEndObject at the
            // end. By default, Utf8JsonWriter throws if a property is written outside an open
            // object.
            writer.WriteStartObject();
            // Each value is read once into a local, so a getter with side effects or a changing
            // value is seen once. The same value is used both for the null test and for the write.
            var __value_text = value.Text;
            if (__value_text != null)
            {
                // String members use WriteString, which writes the name and the escaped string
                // value in one call. The name comes from the PropName_text member.
                writer.WriteString(PropName_text, __value_text);
            }
    
            var __value_fontFamily = value.FontFamily;
            if (__value_fontFamily != null)
            {
                writer.WriteString(PropName_fontFamily, __value_fontFamily);
            }
    
            // Nullable numbers take two steps: WritePropertyName first, then a value written
            // through the NullableDouble type info. Because the null case was already skipped, the
            // value written is always a number.
            var __value_fontSize = value.FontSize;
            if (__value_fontSize != null)
            {
                writer.WritePropertyName(PropName_fontSize);
                // Passing the NullableDouble type info keeps this call free of runtime type
                // lookup. Any number handling set on that info applies to the written value.
                JsonSerializer.Serialize(writer, __value_fontSize, NullableDouble);
            }
    
            var __value_bold = value.Bold;
            if (__value_bold != null)
            {
                writer.WritePropertyName(PropName_bold);
                JsonSerializer.Serialize(writer, __value_bold, NullableBoolean);
            }
    
            var __value_italic = value.Italic;
            if (__value_italic != null)
            {
                writer.WritePropertyName(PropName_italic);
                JsonSerializer.Serialize(writer, __value_italic, NullableBoolean);
            }
    
            var __value_underline = value.Underline;
            if (__value_underline != null)
            {
                writer.WritePropertyName(PropName_underline);
                JsonSerializer.Serialize(writer, __value_underline, NullableBoolean);
            }
    
            // Color is an object, so it is written as a nested JSON object after its property
            // name, again only when it is non-null.
            var __value_color = value.Color;
            if (__value_color != null)
            {
                writer.WritePropertyName(PropName_color);
                // Calling ColorValueSerializeHandler directly keeps the whole run on the direct
                // writing path. That handler must write exactly one JSON value, or the writer is
                // left in an invalid state for the next member.
                ColorValueSerializeHandler(writer, __value_color);
            }
    
            var __value_hyperlink = value.Hyperlink;
            if (__value_hyperlink != null)
            {
                // Hyperlink is written as text with the writer's escaping, the same as Text,
                // FontFamily and Capitalization.
                writer.WriteString(PropName_hyperlink, __value_hyperlink);
            }
    
            var __value_fontWeight = value.FontWeight;
            if (__value_fontWeight != null)
            {
                writer.WritePropertyName(PropName_fontWeight);
                JsonSerializer.Serialize(writer, __value_fontWeight, NullableDouble);
            }
    
            var __value_letterSpacing = value.LetterSpacing;
            if (__value_letterSpacing != null)
            {
                writer.WritePropertyName(PropName_letterSpacing);
                JsonSerializer.Serialize(writer, __value_letterSpacing, NullableDouble);
            }
    
            var __value_capitalization = value.Capitalization;
            if (__value_capitalization != null)
            {
                writer.WriteString(PropName_capitalization, __value_capitalization);
            }
    
            // BaselineShift is the last member written, matching its final slot in
            // EditTextRunPropInit.
            var __value_baselineShift = value.BaselineShift;
            if (__value_baselineShift != null)
            {
                writer.WritePropertyName(PropName_baselineShift);
                JsonSerializer.Serialize(writer, __value_baselineShift, NullableDouble);
            }
    
            // Closes the object opened above. Leaving it out would leave the writer in an
            // unfinished state and leave the JSON invalid.
            writer.WriteEndObject();
        }
    
        /// <summary>
        /// Returns metadata about <see cref="global::RALVALIA.Core.Slides.Contracts.InsetsValue"/>.
        /// </summary>
        public JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.InsetsValue> InsetsValue => _InsetsValue ??= (JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.InsetsValue>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue));
    
        /// <summary>
        /// Builds the JsonTypeInfo that the InsetsValue accessor receives through
        /// Options.GetTypeInfo. It is called with the options being resolved, and that same options
        /// object is captured for the property initializer.
        /// </summary>
        private JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.InsetsValue> Create_InsetsValue(JsonSerializerOptions options)
        {
            // If the options carry a converter for InsetsValue registered at runtime,
            // TryGetTypeInfoForRuntimeCustomConverter returns type info built around that
            // converter. In that case the object metadata below is never built, and the custom
            // converter takes over both reading and writing.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.InsetsValue>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.InsetsValue> jsonTypeInfo))
            {
                // The object info links four pieces: how to create an instance, how to get its
                // properties, which constructor to report attributes for, and the direct writer.
                var objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.InsetsValue>
                {
                    // Reading always starts from the parameterless constructor and then assigns
                    // properties one by one. A member absent from the JSON keeps whatever value
                    // that constructor left in it.
                    ObjectCreator = () => new global::RALVALIA.Core.Slides.Contracts.InsetsValue(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InsetsValuePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = InsetsValueSerializeHandler,
                };
                // CreateObjectInfo combines the pieces with the options. The properties are not
                // yet built, because PropertyMetadataInitializer is a lambda that runs
                // InsetsValuePropInit only when needed.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Setting NumberHandling to default means no special rule at the type level.
                // Unless the options say otherwise, the four insets must be JSON numbers and are
                // not read from quoted strings.
                jsonTypeInfo.NumberHandling = default;
            }
            // This is set in both branches, including the runtime-converter case, so the type info
            // always reports this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        /// <summary>
        /// Supplies the four member descriptions for InsetsValue, in the order Left, Top, Right,
        /// Bottom.
        /// </summary>
        private static JsonPropertyInfo[] InsetsValuePropInit(JsonSerializerOptions options)
        {
            // Four slots, one per edge. The size must match the four assignments below.
            var properties = new JsonPropertyInfo[4];
    
            // Each edge is a non-nullable double. A JSON null for any of them fails to read,
            // because null cannot be stored in a double, while an absent edge keeps its
            // constructed value.
            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Left,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Left = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Left",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue).GetProperty("Left", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            // Left takes slot 0 and is read and written through the casting lambdas, so
            // InsetsValue needs a public setter for each edge.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
    
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Top,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Top = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Top",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue).GetProperty("Top", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
    
            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Right,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Right = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Right",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue).GetProperty("Right", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
    
            // Bottom is the last edge, and its GetProperty lookup expects the property's type to
            // be exactly double.
            var info3 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue),
                Converter = null,
                Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Bottom,
                Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.InsetsValue)obj).Bottom = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bottom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.InsetsValue).GetProperty("Bottom", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
    
            // The completed array goes back to the serializer through the lambda in
            // Create_InsetsValue. The serializer stores it as part of the InsetsValue type info.
            return properties;
        }
    }
}
