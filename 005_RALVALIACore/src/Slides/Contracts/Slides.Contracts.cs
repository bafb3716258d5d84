/*
 * Turns slide-editing contract objects into JSON by writing each property straight to a
 * Utf8JsonWriter, and supplies cached serializer metadata for element patches. A text-run edit is
 * written as one object in which each optional member appears only when set. A nested colour is
 * handed to its own handler, and nullable numbers and flags go through JsonSerializer with this
 * context's nullable type info. The patch metadata is fetched once through Options, then kept in a
 * field. It is built from a parameterless constructor and a property initializer unless a runtime
 * custom converter claims the type.
 */
namespace RALVALIA.Core.Slides.Contracts {
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    public sealed partial class SlidesJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
        
        /// <summary>
        /// Any unset member is left out of the output rather than written as JSON null. For
        /// example, a run with only Text set and Bold set to true yields an object holding just
        /// those two properties, in the fixed order used below.
        /// </summary>
        private void EditTextRunSerializeHandler(System.Text.Json.Utf8JsonWriter writer, EditTextRun value)
        {
            // A null run becomes a bare JSON null, and the early return keeps WriteStartObject
            // from running, so no object is left open.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Each member is read into a local once, so its getter runs a single time whether or
            // not it is written.
            var __value_Text = value.Text;
              if (__value_Text != null)
              {
                  writer.WriteString(PropName_text, __value_Text);
              }
            var __value_FontFamily = value.FontFamily;
              if (__value_FontFamily != null)
              {
                  writer.WriteString(PropName_fontFamily, __value_FontFamily);
              }
            var __value_FontSize = value.FontSize;
              // Nullable numbers and flags are tested with HasValue, and then serialized with the
              // matching nullable type info from this context.
              if (__value_FontSize.HasValue)
              {
                writer.WritePropertyName(PropName_fontSize);
                JsonSerializer.Serialize(writer, __value_FontSize, NullableDouble);
              }
            var __value_Bold = value.Bold;
              if (__value_Bold.HasValue)
              {
                writer.WritePropertyName(PropName_bold);
                JsonSerializer.Serialize(writer, __value_Bold, NullableBoolean);
              }
            var __value_Italic = value.Italic;
              if (__value_Italic.HasValue)
              {
                writer.WritePropertyName(PropName_italic);
                JsonSerializer.Serialize(writer, __value_Italic, NullableBoolean);
              }
            var __value_Underline = value.Underline;
              if (__value_Underline.HasValue)
              {
                writer.WritePropertyName(PropName_underline);
                JsonSerializer.Serialize(writer, __value_Underline, NullableBoolean);
              }
            var __value_Color = value.Color;
              if (__value_Color != null)
              {
                // The property name is written first, so the colour handler must write exactly one
                // JSON value after it.
                writer.WritePropertyName(PropName_color);
                ColorValueSerializeHandler(writer, __value_Color);
              }
            var __value_Hyperlink = value.Hyperlink;
              if (__value_Hyperlink != null)
              {
                  writer.WriteString(PropName_hyperlink, __value_Hyperlink);
              }
            var __value_FontWeight = value.FontWeight;
              if (__value_FontWeight.HasValue)
              {
                writer.WritePropertyName(PropName_fontWeight);
                JsonSerializer.Serialize(writer, __value_FontWeight, NullableDouble);
              }
            var __value_LetterSpacing = value.LetterSpacing;
              if (__value_LetterSpacing.HasValue)
              {
                writer.WritePropertyName(PropName_letterSpacing);
                JsonSerializer.Serialize(writer, __value_LetterSpacing, NullableDouble);
              }
            var __value_Capitalization = value.Capitalization;
              if (__value_Capitalization != null)
              {
                  writer.WriteString(PropName_capitalization, __value_Capitalization);
              }
            var __value_BaselineShift = value.BaselineShift;
              if (__value_BaselineShift.HasValue)
              {
                writer.WritePropertyName(PropName_baselineShift);
                JsonSerializer.Serialize(writer, __value_BaselineShift, NullableDouble);
              }
            // This closes the object opened at the start, and it is reached on every non-null
            // path.
            writer.WriteEndObject();
        }
        
        public JsonTypeInfo<ElementPatch> ElementPatch {
            get {
                // The first call resolves the metadata through Options and casts it to the typed
                // form; later calls return the cached field.
                return (this._ElementPatch ?? (this._ElementPatch = ((JsonTypeInfo<ElementPatch>)(this.Options.GetTypeInfo(typeof(global::RALVALIA.Core.Slides.Contracts.ElementPatch))))));
            }
        }
        
        private JsonTypeInfo<ElementPatch> Create_ElementPatch(JsonSerializerOptions options) {
            // When a custom converter is registered at runtime for this type, its type info is
            // used as is and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RALVALIA.Core.Slides.Contracts.ElementPatch>(options, out JsonTypeInfo<global::RALVALIA.Core.Slides.Contracts.ElementPatch> jsonTypeInfo)) {
                JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.ElementPatch> objectInfo = new JsonObjectInfoValues<global::RALVALIA.Core.Slides.Contracts.ElementPatch>() {
                    // Instances are made with the parameterless constructor, and property metadata
                    // is produced only when ElementPatchPropInit is invoked.
                    ObjectCreator = () => new global::RALVALIA.Core.Slides.Contracts.ElementPatch(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ElementPatchPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::RALVALIA.Core.Slides.Contracts.ElementPatch).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, System.Type.EmptyTypes),
                    SerializeHandler = ElementPatchSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RALVALIA.Core.Slides.Contracts.ElementPatch>(options, objectInfo);
                // A null setting means number handling falls back to the one configured on the
                // serializer options.
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs on both paths, so the type info records this context as the resolver it
            // came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
