/*
 * Supplies System.Text.Json source-generated metadata and a direct writer for the table edit
 * request contract, so requests can be serialized and deserialized without reflecting over members
 * at run time. Callers reach the metadata through the TableApplyRequest property, which asks the
 * context's Options for the type info once and then caches it. That lookup ends in
 * Create_TableApplyRequest, which either defers to a custom converter registered in the options or
 * builds object metadata whose property list comes lazily from TableApplyRequestPropInit. The
 * metadata also carries TableApplyRequestSerializeHandler, which writes the object directly and
 * hands nested values to sibling handlers for ranges, text, cells, clipboard, sizes, formats and
 * styles.
 */
using RALVALIA.Core.Slides.DocumentModel;
using RALVALIA.Core.Slides.StyleMapping;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RALVALIA.Core.Slides.Contracts;


public partial class TableJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
/// <summary>
/// Writes an insets value as a flat JSON object of four numbers, in the order left, top, right,
/// bottom; a zero is written like any other number, so every member is always present.
/// </summary>
private void InsetsValueSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.InsetsValue? value)
{
// A null inset becomes a JSON null literal rather than an empty object, so a reader sees the
// absence rather than four zeros.
if (value == null)
{
    writer.WriteNullValue();
    return;
}
// There are no per-member null checks here because all four sides are numbers that always have a
// value.
writer.WriteStartObject();
writer.WriteNumber(PropName_left, value.Left);
writer.WriteNumber(PropName_top, value.Top);
writer.WriteNumber(PropName_right, value.Right);
writer.WriteNumber(PropName_bottom, value.Bottom);
writer.WriteEndObject();
}
/// <summary>
/// Defines the source generated JSON serialization contract metadata for a given type. Gets the JsonTypeInfo for TableApplyRequest.
/// </summary>
public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest> TableApplyRequest
{
    // The ??= caches the first result in the backing field, so later reads skip the options
    // lookup; the lookup itself goes through Options, which routes back into this context and so
    // reaches Create_TableApplyRequest.
    get => _TableApplyRequest ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest));
}

/// <summary>
/// Builds the type info for TableApplyRequest against the given options; the options decide whether
/// the generated object metadata below is used at all.
/// </summary>
private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest> Create_TableApplyRequest(global::System.Text.Json.JsonSerializerOptions options)
{
    // If the options hold a converter for TableApplyRequest, the helper returns type info built
    // around that converter and this whole block is skipped, so none of the property metadata or
    // the serialize handler applies.
    if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest> jsonTypeInfo))
    {
        // Describes how to create and walk the object: a parameterless constructor for
        // deserialization, no constructor parameters to bind, and properties supplied on demand.
        global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest> objectInfo = new()
        {
            ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TableApplyRequest(),
            ObjectWithParameterizedConstructorCreator = null,
            PropertyMetadataInitializer = _ => TableApplyRequestPropInit(options),
            ConstructorParameterMetadataInitializer = null,
            ConstructorAttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
            SerializeHandler = TableApplyRequestSerializeHandler,
        };

        // Turns the description into live type info; PropertyMetadataInitializer is a callback, so
        // the fifteen property infos are only built when the serializer first needs them.
        jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TableApplyRequest>(options, objectInfo);
        // A null here means the type sets no number handling of its own, so the setting on the
        // options applies to its numeric members.
        jsonTypeInfo.NumberHandling = null;
    }

    // Set on both paths, the converter one included, so the returned type info records this
    // context as the resolver it came from.
    jsonTypeInfo.OriginatingResolver = this;
    return jsonTypeInfo;
}
/// <summary>
/// Builds one JsonPropertyInfo per public property of TableApplyRequest, each with a static getter
/// and setter that cast the boxed object back to the request type.
/// </summary>
private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TableApplyRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
{
    // Fifteen slots, one per property, filled at indexes 0 to 14 in the order the properties are
    // declared below; a property added to the request type needs its own slot and a larger array.
    var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];

    // Id is a string exposed through a public, non-virtual property with no custom converter,
    // ignore rule or JSON name override.
    var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
    {
        // PropertyName holds the CLR name; JsonPropertyName stays null, so the name used in JSON
        // comes from that name and any naming policy on the options.
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Id,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Id = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Id",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    // Creates the runtime property info from the description above, bound to the same options as
    // the owning type.
    properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
// Marks Id as not nullable for both getting and setting, matching a non-nullable string
// annotation, so the serializer can reject a null there when nullable annotations are respected.
properties[0].IsGetNullable = false;
properties[0].IsSetNullable = false;

    // SlideId follows the same pattern as Id: a plain string property, also flagged below as not
    // nullable in either direction.
    var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).SlideId,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).SlideId = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "SlideId",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("SlideId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
properties[1].IsGetNullable = false;
properties[1].IsSetNullable = false;

    // ExpectedRevision is a long value type, so it can never be null and needs no nullability
    // flags after its info is created.
    var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).ExpectedRevision,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).ExpectedRevision = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "ExpectedRevision",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("ExpectedRevision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    // No IsGetNullable or IsSetNullable lines follow here, because a value type has no null to
    // allow or reject.
    properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

    // Operation is the third string property, and like Id and SlideId it is flagged as not
    // nullable in both directions.
    var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Operation,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Operation = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Operation",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Operation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
properties[3].IsGetNullable = false;
properties[3].IsSetNullable = false;

    // Range holds a nested TableRangeValue; unlike the three strings, its info leaves the
    // nullability flags at their defaults, so a null range passes through.
    var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableRangeValue?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Range,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Range = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Range",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Range", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableRangeValue), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableRangeValue?>(options, info4);

    // Row is an int? property, so a JSON null or an absent member leaves it without a value.
    var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Row,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Row = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Row",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Row", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info5);

    // Column uses the same int? shape as Row, with its own getter, setter and reflection lookup.
    var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Column,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Column = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Column",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Column", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info6);

    // Index is another optional int?, described exactly like Row and Column.
    var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Index,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Index = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Index",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Index", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info7);

    // Count is the last of the four optional int? properties.
    var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Count,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Count = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Count",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Count", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info8);

    // Text holds a single nested TableTextValue, left nullable like the other object-valued
    // properties.
    var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableTextValue?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Text,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Text = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Text",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableTextValue), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableTextValue?>(options, info9);

    // Cells is a list of rows, each row a list of TableTextValue, so the JSON shape is an array of
    // arrays of objects.
    var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TableTextValue>>?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Cells,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Cells = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Cells",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Cells", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TableTextValue>>), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TableTextValue>>?>(options, info10);

    // Clipboard holds a nested TableClipboardValue and keeps the default nullability.
    var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Clipboard,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Clipboard = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Clipboard",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Clipboard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableClipboardValue), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableClipboardValue?>(options, info11);

    // Sizes is a list of doubles, written as a JSON array of numbers.
    var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<double>?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Sizes,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Sizes = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Sizes",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Sizes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<double>), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<double>?>(options, info12);

    // Format holds a nested TableCellFormatValue and keeps the default nullability.
    var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Format,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Format = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Format",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Format", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableCellFormatValue?>(options, info13);

    // Style holds a nested TableStyleValue; it is the last property, at index 14.
    var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RALVALIA.Core.Slides.Contracts.TableStyleValue?>
    {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Style,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TableApplyRequest)obj).Style = value!,
        IgnoreCondition  = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Style",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest).GetProperty("Style", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::RALVALIA.Core.Slides.Contracts.TableStyleValue), global::System.Array.Empty<global::System.Type>(), modifiers: null)!,
    };
    properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::RALVALIA.Core.Slides.Contracts.TableStyleValue?>(options, info14);

    // The array is handed back to the metadata callback, which attaches these property infos to
    // the TableApplyRequest type info.
    return properties;
}

/// <summary>
/// Writes a request straight to the writer without walking the property metadata, emitting members
/// in declaration order and leaving out any that are null or have no value.
/// </summary>
private void TableApplyRequestSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.TableApplyRequest? value)
{
// A null request becomes a JSON null literal instead of an object.
if (value == null)
{
    writer.WriteNullValue();
    return;
}
writer.WriteStartObject();
{
    // Each member sits in its own block with a local copy, so every property getter runs once and
    // the same local name can be reused per block without clashing.
    var id = value.Id;
    // A null Id is left out entirely rather than written as null, so a reader sees the member as
    // absent.
    if (id != null)
    {
        writer.WriteString(PropName_id, id);
    }
}
{
    // SlideId follows the same rule: it is written only when it is not null.
    var slideId = value.SlideId;
    if (slideId != null)
    {
        writer.WriteString(PropName_slideId, slideId);
    }
}
// ExpectedRevision has no guard and is always written; for a request whose only set member is Id
// "t1", the output object holds exactly two members, Id and ExpectedRevision with the number 0.
writer.WriteNumber(PropName_expectedRevision, value.ExpectedRevision);
{
    // Operation is also skipped when null, like the other strings.
    var operation = value.Operation;
    if (operation != null)
    {
        writer.WriteString(PropName_operation, operation);
    }
}
{
    // The property name is written first and the nested range is then handed to its own handler,
    // which writes the value for that name.
    var range = value.Range;
    if (range != null)
    {
        writer.WritePropertyName(PropName_range);
        TableRangeValueSerializeHandler(writer, range);
    }
}
{
    // An int? without a value is skipped, so an unset Row, Column, Index or Count never appears,
    // while an explicit 0 is still written.
    var row = value.Row;
    if (row.HasValue)
    {
        writer.WritePropertyName(PropName_row);
        // The nullable int is written through the NullableInt32 type info of this context, so the
        // number follows that type info's settings rather than a hand-coded write.
        global::System.Text.Json.JsonSerializer.Serialize(writer, row, NullableInt32);
    }
}
{
    var column = value.Column;
    if (column.HasValue)
    {
        writer.WritePropertyName(PropName_column);
        global::System.Text.Json.JsonSerializer.Serialize(writer, column, NullableInt32);
    }
}
{
    var index = value.Index;
    if (index.HasValue)
    {
        writer.WritePropertyName(PropName_index);
        global::System.Text.Json.JsonSerializer.Serialize(writer, index, NullableInt32);
    }
}
{
    var count = value.Count;
    if (count.HasValue)
    {
        writer.WritePropertyName(PropName_count);
        global::System.Text.Json.JsonSerializer.Serialize(writer, count, NullableInt32);
    }
}
{
    // Text is written only when present and is delegated to the text value handler.
    var text = value.Text;
    if (text != null)
    {
        writer.WritePropertyName(PropName_text);
        TableTextValueSerializeHandler(writer, text);
    }
}
{
    // Cells is skipped when the list is null; a non-null but empty list is passed on and written
    // by the nested list handler.
    var cells = value.Cells;
    if (cells != null)
    {
        writer.WritePropertyName(PropName_cells);
        ListListTableTextValueSerializeHandler(writer, cells);
    }
}
{
    // Clipboard is delegated to its own handler and left out when null.
    var clipboard = value.Clipboard;
    if (clipboard != null)
    {
        writer.WritePropertyName(PropName_clipboard);
        TableClipboardValueSerializeHandler(writer, clipboard);
    }
}
{
    // Sizes is handed to the list-of-double handler only when the list itself is not null.
    var sizes = value.Sizes;
    if (sizes != null)
    {
        writer.WritePropertyName(PropName_sizes);
        ListDoubleSerializeHandler(writer, sizes);
    }
}
{
    // Format is left out when null and otherwise delegated to the cell format handler.
    var format = value.Format;
    if (format != null)
    {
        writer.WritePropertyName(PropName_format);
        TableCellFormatValueSerializeHandler(writer, format);
    }
}
{
    // Style is the last member written, so it always appears after every other member that is
    // present.
    var style = value.Style;
    if (style != null)
    {
        writer.WritePropertyName(PropName_style);
        TableStyleValueSerializeHandler(writer, style);
    }
}
// Closes the object opened at the top; every path that opened it reaches this line, because the
// null case returns before anything is opened.
writer.WriteEndObject();
}
}
