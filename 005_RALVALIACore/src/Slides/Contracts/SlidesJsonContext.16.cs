/*
 * Supplies System.Text.Json metadata for MatchLink and MatchResult as one part of the
 * SlidesJsonContext partial class. MatchLinkPropInit builds seven property descriptors that tell
 * the serializer how to read and set each MatchLink member, and MatchLinkSerializeHandler writes a
 * MatchLink directly to a Utf8JsonWriter without going through those descriptors. The MatchResult
 * property caches a type info that it obtains from Options. Create_MatchResult builds that type
 * info unless a runtime custom converter takes over, and it wires in MatchResultPropInit and
 * MatchResultSerializeHandler.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RALVALIA.Core.Slides.Contracts;

public sealed partial class SlidesJsonContext : JsonSerializerContext
{
    /// <summary>
    /// The slot order in the returned array sets the order in which the serializer sees the
    /// properties. Each AttributeProviderFactory puts off the reflection lookup of the matching CLR
    /// property until attributes are actually requested.
    /// </summary>
    private static JsonPropertyInfo[] MatchLinkPropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled below, because each one is stored
        // at a fixed index from 0 to 6.
        var properties = new JsonPropertyInfo[7];

        // A null Converter makes the serializer take the int converter from options. A null
        // JsonPropertyName means the JSON name comes from PropertyName, after any naming policy in
        // options is applied.
        var info0 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).Paragraph,
            Setter = static (obj, value) => ((MatchLink)obj).Paragraph = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Paragraph",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("Paragraph", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        // CreatePropertyInfo binds these values to the given options, so the descriptor follows
        // that options instance's settings.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).Slide,
            Setter = static (obj, value) => ((MatchLink)obj).Slide = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Slide",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("Slide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        // Sure is a non-nullable bool, so false is a real value and is never treated as missing.
        var info2 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).Sure,
            Setter = static (obj, value) => ((MatchLink)obj).Sure = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Sure",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("Sure", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        // Margin is double?, so JSON null and an absent property both leave it null on read.
        var info3 = new JsonPropertyInfoValues<double?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).Margin,
            Setter = static (obj, value) => ((MatchLink)obj).Margin = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Margin",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("Margin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).Kept,
            Setter = static (obj, value) => ((MatchLink)obj).Kept = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Kept",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("Kept", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        // ParagraphText is described with the same pattern as the numeric properties, and only its
        // value type differs.
        var info5 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).ParagraphText,
            Setter = static (obj, value) => ((MatchLink)obj).ParagraphText = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "ParagraphText",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("ParagraphText", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
        // These flags mark the property as non-nullable for reads and writes. When options respect
        // nullable annotations, a null value here raises an error instead of passing through.
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        var info6 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(MatchLink),
            Converter = null,
            Getter = static obj => ((MatchLink)obj).FirstSpokenLine,
            Setter = static (obj, value) => ((MatchLink)obj).FirstSpokenLine = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "FirstSpokenLine",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(MatchLink).GetProperty("FirstSpokenLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
        // FirstSpokenLine gets the same non-null marking as ParagraphText.
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Writes a MatchLink in a fixed property order that matches the descriptor array. A null
    /// instance produces the JSON literal null instead of an object.
    /// </summary>
    private void MatchLinkSerializeHandler(Utf8JsonWriter writer, MatchLink? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Paragraph, Slide and Sure are written on every call, including zero or false, so a
        // reader always finds these keys.
        writer.WriteNumber(PropName_paragraph, value.Paragraph);
        writer.WriteNumber(PropName_slide, value.Slide);
        writer.WriteBoolean(PropName_sure, value.Sure);

        // A null Margin leaves the key out entirely instead of writing null. For example, a Margin
        // of 0.25 writes the key followed by 0.25, while null writes nothing.
        if (value.Margin is double __value_Margin)
        {
            writer.WritePropertyName(PropName_margin);
            // The non-null double goes through the NullableDouble type info, so any number
            // handling set for that type in options applies here too.
            JsonSerializer.Serialize(writer, __value_Margin, NullableDouble);
        }

        // Kept comes after Margin, so its position in the output does not depend on whether Margin
        // was written.
        writer.WriteBoolean(PropName_kept, value.Kept);

        // The getter is read once into a local, and the null check and the write then use that
        // same value.
        string? __value_ParagraphText = value.ParagraphText;
        if (__value_ParagraphText != null)
        {
            writer.WriteString(PropName_paragraphText, __value_ParagraphText);
        }

        // Like ParagraphText, a null FirstSpokenLine is left out instead of being written as null.
        string? __value_FirstSpokenLine = value.FirstSpokenLine;
        if (__value_FirstSpokenLine != null)
        {
            writer.WriteString(PropName_firstSpokenLine, __value_FirstSpokenLine);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// The first access asks Options for the type info, which resolves through this context, and
    /// the result is stored in _MatchResult for later calls.
    /// </summary>
    public JsonTypeInfo<MatchResult> MatchResult => _MatchResult ??= (JsonTypeInfo<MatchResult>)Options.GetTypeInfo(typeof(MatchResult));

    private JsonTypeInfo<MatchResult> Create_MatchResult(JsonSerializerOptions options)
    {
        // If options contain a custom converter for MatchResult, the type info built around it is
        // used, and none of the object metadata below is created.
        if (!TryGetTypeInfoForRuntimeCustomConverter<MatchResult>(options, out JsonTypeInfo<MatchResult> jsonTypeInfo))
        {
            // Deserialization uses the parameterless constructor and then assigns members through
            // the setters from MatchResultPropInit, because no parameterized constructor creator
            // is supplied.
            var objectInfo = new JsonObjectInfoValues<MatchResult>
            {
                ObjectCreator = static () => new MatchResult(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => MatchResultPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(MatchResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = MatchResultSerializeHandler
            };

            // NumberHandling is reset to default, so only the per-property settings and the
            // options apply to number handling.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<MatchResult>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }
        // Both paths set this context as the originating resolver, including the one where a
        // custom converter was found.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
