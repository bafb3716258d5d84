/*
 * Describes the JSON contract for three slide contract types, ClipPasteResult, ColorValue and
 * ComposerTitlePreview, so System.Text.Json can read and write them without reflecting over their
 * members. Each Create_ method either takes the type info built on a custom converter that the
 * options register, or builds object metadata from a parameterless creator, a lazy property
 * initializer and a direct-write serialize handler. The PropInit methods return property
 * descriptors whose static getter and setter lambdas cast the boxed instance to the declaring
 * type. The serialize handlers write straight to a Utf8JsonWriter using the shared PropName_
 * encoded names. The public ColorValue and ComposerTitlePreview properties fetch their info once
 * through Options.GetTypeInfo and cache it in a field.
 */
#pragma warning disable CS8618
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed partial class SlidesJsonContext : JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns the three descriptors in the fixed order Revision, NewSlideIds, NewElementIds. The
    /// AttributeProviderFactory lambdas look up the PropertyInfo only when attributes are actually
    /// requested, so ordinary reads and writes never use reflection.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ClipPasteResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of descriptors filled below, or an index write
        // throws.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult),
            Converter = null,
            Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).Revision,
            Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).Revision = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Revision",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
        };
        // With Converter left null, the converter for long is taken from the options when the
        // property is bound.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult),
            Converter = null,
            Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).NewSlideIds,
            Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).NewSlideIds = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NewSlideIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult).GetProperty("NewSlideIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
        // Marks both directions as non-nullable, so null in NewSlideIds is rejected on read or
        // write when the options respect nullable annotations, and is otherwise permitted.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult),
            Converter = null,
            Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).NewElementIds,
            Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.ClipPasteResult)obj).NewElementIds = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NewElementIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ClipPasteResult).GetProperty("NewElementIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Writes ClipPasteResult without consulting the property metadata, and writes a null instance
    /// as a JSON null literal. Revision is always emitted, but a null list is left out rather than
    /// written as null. For example, Revision 5, NewSlideIds ["a"] and NewElementIds null give an
    /// object holding only the revision number and a one-element array. On read, such an omitted
    /// property keeps whatever the parameterless constructor assigned.
    /// </summary>
    private void ClipPasteResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.ClipPasteResult? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_revision, value.Revision);
        {
            // Reads the getter once, so the null check and the write use the same reference.
            var __value_NewSlideIds = value.NewSlideIds;
            if (__value_NewSlideIds is not null)
            {
                writer.WritePropertyName(PropName_newSlideIds);
                // The list body is handed to the shared List<string> handler, so every string list
                // in this context is written the same way.
                ListStringSerializeHandler(writer, __value_NewSlideIds);
            }
        }
        {
            var __value_NewElementIds = value.NewElementIds;
            if (__value_NewElementIds is not null)
            {
                writer.WritePropertyName(PropName_newElementIds);
                ListStringSerializeHandler(writer, __value_NewElementIds);
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue> ColorValue => _ColorValue ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue));

    /// <summary>
    /// When the options register a custom converter for ColorValue, the try call returns info built
    /// on that converter and all of the object metadata below is skipped. Otherwise the info is
    /// assembled from the creator, the property initializer and the direct-write handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue> Create_ColorValue(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.ColorValue>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.ColorValue>
            {
                // Deserialization uses this creator, so ColorValue is always read by constructing
                // it empty and then setting its properties one by one.
                ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.ColorValue(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ColorValuePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = ColorValueSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.ColorValue>(options, objectInfo);
            // A null NumberHandling means the type inherits the number handling set on the
            // options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so the info reports this context as its resolver even when a
        // custom converter supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Gives two descriptors: Hex as a non-nullable string at index 0 and Opacity as a double at
    /// index 1.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ColorValuePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue),
            Converter = null,
            Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.ColorValue)obj).Hex,
            Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.ColorValue)obj).Hex = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Hex",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue).GetProperty("Hex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // A null Hex is rejected on read or write only when the options respect nullable
        // annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue),
            Converter = null,
            Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.ColorValue)obj).Opacity,
            Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.ColorValue)obj).Opacity = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Opacity",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ColorValue).GetProperty("Opacity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Opacity is a value type, so no nullability flags are set for it.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

        return properties;
    }

    /// <summary>
    /// Writes a null ColorValue as a JSON null literal. Hex is left out when it is null, and
    /// Opacity is always written, so Hex null with Opacity 0.5 yields an object holding only the
    /// opacity number 0.5.
    /// </summary>
    private void ColorValueSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.ColorValue? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        {
            // The value is taken into a local, so the property getter runs once for both the check
            // and the write.
            var __value_Hex = value.Hex;
            if (__value_Hex is not null)
            {
                writer.WriteString(PropName_hex, __value_Hex);
            }
        }
        // WriteNumber throws when given NaN or an infinity, so such an Opacity makes serialization
        // fail.
        writer.WriteNumber(PropName_opacity, value.Opacity);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview> ComposerTitlePreview => _ComposerTitlePreview ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview));

    /// <summary>
    /// Follows the same pattern as Create_ColorValue, with ComposerTitlePreviewPropInit supplying
    /// the properties and ComposerTitlePreviewSerializeHandler writing the object.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview> Create_ComposerTitlePreview(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options hold a custom converter for ComposerTitlePreview, its type info is used
        // unchanged apart from the resolver assignment below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview>
            {
                ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ComposerTitlePreviewPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = ComposerTitlePreviewSerializeHandler
            };

            // The info is bound to the passed options, and its properties are created only when
            // the initializer first runs.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.ComposerTitlePreview>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Assigned whether the info came from the converter branch or the metadata branch.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
