/*
 * Supplies System.Text.Json metadata for the TalkParagraphsRequest, TalkProjection and
 * TalkProjectionRequest contracts, plus a cached accessor for TemplateSetCatalog. Each Create_
 * method first defers to any runtime custom converter registered in the options. Otherwise it
 * builds object metadata from a parameterless constructor, a PropInit method listing the
 * serializable properties, and a SerializeHandler that writes JSON directly. The public properties
 * resolve these through Options.GetTypeInfo once and keep the result in a backing field. The
 * handlers share the PropName_ fields for property names and pass TalkProjection's paragraph list
 * to ListTalkParagraphSerializeHandler.
 */
namespace RALVALIA.Core.Slides.Contracts {
  using System.Text.Json;
  using System.Text.Json.Serialization;

  public sealed partial class SlidesJsonContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
    /// <summary>
    /// Builds the JsonTypeInfo for TalkParagraphsRequest against the given options; whichever
    /// branch runs, the returned info is tagged with this context as its origin.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest> Create_TalkParagraphsRequest(global::System.Text.Json.JsonSerializerOptions options) {
      // If the options carry a custom converter for this type, the converter-backed info returned
      // here is used as is, and none of the object metadata or fast-path handler below takes part.
      if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest> jsonTypeInfo)) {
        global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest> objectInfo = new() {
          ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest(),
          ObjectWithParameterizedConstructorCreator = null,
          PropertyMetadataInitializer = _ => TalkParagraphsRequestPropInit(options),
          ConstructorParameterMetadataInitializer = null,
          ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
          SerializeHandler = TalkParagraphsRequestSerializeHandler
        };
        // CreateObjectInfo combines the creator, the lazy property initializer and the serialize
        // handler. PropertyMetadataInitializer is a delegate, so TalkParagraphsRequestPropInit
        // runs only when the property list is first needed, not during this call.
        jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest>(options, objectInfo);
        // A null type-level NumberHandling leaves number handling to whatever the options specify.
        jsonTypeInfo.NumberHandling = null;
      }
      // Set outside the if so converter-backed info is also marked as coming from this resolver.
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the single serializable property, Text. JsonPropertyName is null, so the JSON name
    /// is derived from "Text" under the options' naming policy. The getter and setter are static
    /// lambdas that cast the boxed object, so no reflection is needed at run time.
    /// AttributeProviderFactory uses reflection only when attributes are actually requested.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TalkParagraphsRequestPropInit(global::System.Text.Json.JsonSerializerOptions options) {
      var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
      var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest)obj).Text,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest)obj).Text = value,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Text",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest).GetProperty("Text", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
      };
      properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
      // Both flags mark Text as a non-nullable string. When the options are set to respect
      // nullable annotations, reading or writing a null Text raises an error; otherwise the flags
      // have no effect.
      properties[0].IsGetNullable = false;
      properties[0].IsSetNullable = false;
      return properties;
    }

    /// <summary>
    /// Fast path that writes TalkParagraphsRequest straight to the writer without per-property
    /// metadata lookups. A null instance becomes a JSON null literal instead of an object.
    /// </summary>
    private void TalkParagraphsRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.TalkParagraphsRequest value) {
      if (value is null) {
        writer.WriteNullValue();
        return;
      }

      writer.WriteStartObject();
      string __value_Text = value.Text;
      // A null Text leaves the property out rather than writing an explicit null. For example, a
      // request with Text = null serializes as an empty object {}, and with Text = "hi" it has one
      // string member.
      if (__value_Text != null) {
        writer.WriteString(PropName_text, __value_Text);
      }

      writer.WriteEndObject();
    }

    /// <summary>
    /// Lazily caches the TalkProjection type info. The first read asks Options.GetTypeInfo, which
    /// resolves through this context's Create_TalkProjection, and later reads reuse the stored
    /// field. The cast holds because the lookup is made for exactly this type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjection> TalkProjection => _TalkProjection ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjection>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection));

    /// <summary>
    /// Same pattern as Create_TalkParagraphsRequest: a registered custom converter takes
    /// precedence, and otherwise object metadata is assembled from the default constructor,
    /// TalkProjectionPropInit and TalkProjectionSerializeHandler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjection> Create_TalkProjection(global::System.Text.Json.JsonSerializerOptions options) {
      if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TalkProjection>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjection> jsonTypeInfo)) {
        global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TalkProjection> objectInfo = new() {
          ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TalkProjection(),
          ObjectWithParameterizedConstructorCreator = null,
          PropertyMetadataInitializer = _ => TalkProjectionPropInit(options),
          ConstructorParameterMetadataInitializer = null,
          ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
          SerializeHandler = TalkProjectionSerializeHandler
        };
        jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjection>(options, objectInfo);
        jsonTypeInfo.NumberHandling = null;
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    /// <summary>
    /// Lists four properties, and their array positions fix the order: Revision, Text, Paragraphs,
    /// IsEmpty. None sets an ignore condition, a custom converter or an explicit JSON name, so
    /// serialization follows the options' defaults for each.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TalkProjectionPropInit(global::System.Text.Json.JsonSerializerOptions options) {
      var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
      var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Revision,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Revision = value,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Revision",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection).GetProperty("Revision", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
      };
      // Revision is a long, a value type, so it gets no nullability flags and the default integer
      // converter from the options.
      properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
      var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Text,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Text = value,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Text",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection).GetProperty("Text", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
      };
      properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
      // Text is marked non-nullable in both directions, with the same effect as on
      // TalkParagraphsRequest.Text when the options respect nullable annotations.
      properties[1].IsGetNullable = false;
      properties[1].IsSetNullable = false;
      // Paragraphs is typed as the concrete List<TalkParagraph>, so on read the list is created
      // and filled by the collection metadata for that list type.
      var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TalkParagraph>> {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Paragraphs,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).Paragraphs = value,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "Paragraphs",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection).GetProperty("Paragraphs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TalkParagraph>), global::System.Array.Empty<global::System.Type>(), null)
      };
      properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
      // Paragraphs is also treated as non-nullable, so a null list is only rejected when nullable
      // annotations are respected.
      properties[2].IsGetNullable = false;
      properties[2].IsSetNullable = false;
      // IsEmpty has both a getter and a setter here, so on read it is assigned from JSON like any
      // other property.
      var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection),
        Converter = null,
        Getter = static obj => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).IsEmpty,
        Setter = static (obj, value) => ((global::RALVALIA.Core.Slides.Contracts.TalkProjection)obj).IsEmpty = value,
        IgnoreCondition = null,
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = null,
        PropertyName = "IsEmpty",
        JsonPropertyName = null,
        AttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjection).GetProperty("IsEmpty", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
      };
      properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
      return properties;
    }

    /// <summary>
    /// Writes members in the same order as the property list. Revision and IsEmpty are always
    /// written, while Text and Paragraphs are skipped when null. For example, Revision = 2, Text =
    /// null, Paragraphs = null and IsEmpty = true yields an object with only the revision number 2
    /// and isEmpty set to true.
    /// </summary>
    private void TalkProjectionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.TalkProjection value) {
      if (value is null) {
        writer.WriteNullValue();
        return;
      }

      writer.WriteStartObject();
      // The long is written as a plain JSON number. This path applies no NumberHandling,
      // consistent with the null settings above.
      writer.WriteNumber(PropName_revision, value.Revision);
      string __value_Text = value.Text;
      if (__value_Text != null) {
        writer.WriteString(PropName_text, __value_Text);
      }

      // The list is read into a local once, so the null check and the write both see the same
      // reference.
      global::System.Collections.Generic.List<global::RALVALIA.Core.Slides.Contracts.TalkParagraph> __value_Paragraphs = value.Paragraphs;
      if (__value_Paragraphs != null) {
        // The property name must be written before the list handler emits the array value. Calling
        // the handler without it would put an unnamed value inside the object and the writer would
        // reject it.
        writer.WritePropertyName(PropName_paragraphs);
        ListTalkParagraphSerializeHandler(writer, __value_Paragraphs);
      }

      // IsEmpty is written last, just before the closing brace, from whatever value the property
      // currently holds.
      writer.WriteBoolean(PropName_isEmpty, value.IsEmpty);
      writer.WriteEndObject();
    }

    /// <summary>
    /// Cached accessor for TalkProjectionRequest, filled on first read through Options.GetTypeInfo
    /// in the same way as TalkProjection.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest> TalkProjectionRequest => _TalkProjectionRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest));

    /// <summary>
    /// Builds metadata for TalkProjectionRequest with the same converter check, default constructor
    /// and fast-path handler as the other contracts.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest> Create_TalkProjectionRequest(global::System.Text.Json.JsonSerializerOptions options) {
      if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest> jsonTypeInfo)) {
        global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest> objectInfo = new() {
          ObjectCreator = static () => new global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest(),
          ObjectWithParameterizedConstructorCreator = null,
          PropertyMetadataInitializer = _ => TalkProjectionRequestPropInit(options),
          ConstructorParameterMetadataInitializer = null,
          ConstructorAttributeProviderFactory = static () => typeof(global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
          SerializeHandler = TalkProjectionRequestSerializeHandler
        };
        jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest>(options, objectInfo);
        jsonTypeInfo.NumberHandling = null;
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    /// <summary>
    /// Returns an empty array, because TalkProjectionRequest exposes no serializable properties.
    /// Deserializing it only runs the parameterless constructor, and any members in the input JSON
    /// have no property to bind to.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TalkProjectionRequestPropInit(global::System.Text.Json.JsonSerializerOptions options) {
      var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[0];
      return properties;
    }

    /// <summary>
    /// With no properties to write, a non-null request always serializes as {} and a null one as
    /// null.
    /// </summary>
    private void TalkProjectionRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RALVALIA.Core.Slides.Contracts.TalkProjectionRequest value) {
      if (value is null) {
        writer.WriteNullValue();
        return;
      }

      writer.WriteStartObject();
      writer.WriteEndObject();
    }

    /// <summary>
    /// Cached accessor for TemplateSetCatalog. The first read resolves the type info through
    /// Options.GetTypeInfo and stores it in _TemplateSetCatalog for reuse.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TemplateSetCatalog> TemplateSetCatalog => _TemplateSetCatalog ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.TemplateSetCatalog>)Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.TemplateSetCatalog));
  }
}
