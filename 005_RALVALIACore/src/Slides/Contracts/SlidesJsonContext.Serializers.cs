/*
 * Turns slide edit commands into JSON and supplies the metadata for serializing edit results, as
 * part of a JSON serializer context that also acts as a type info resolver.
 * EditCommandSerializeHandler writes one EditCommand as a JSON object by hand. Nested values are
 * handed to sibling handlers of the same context, and nullable numbers and booleans go through the
 * context's own type infos. The EditResult accessor resolves and caches type info through Options.
 * Create_EditResult builds that info, falling back to a custom converter when one is registered
 * for EditResult.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RALVALIA.Core.Slides.Contracts;

public sealed partial class SlidesJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes every set member of the command as one flat JSON object, so a command carries only
    /// the fields its operation uses. String and reference members are skipped when null. Nullable
    /// value members are skipped when they have no value. No property is ever written with a JSON
    /// null.
    /// </summary>
    private void EditCommandSerializeHandler(Utf8JsonWriter writer, EditCommand? value)
    {
        // A null command becomes a bare JSON null instead of an empty object, so readers can tell
        // "no command" from "command with no fields".
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        {
            // Each member sits in its own braces so that the local v can be reused with a
            // different type per member. The null check means an "op" property is simply absent
            // when Op is unset.
            var v = value.Op;
            if (v is not null)
            {
                writer.WriteString(PropName_op, v);
            }
        }

        {
            var v = value.SlideId;
            if (v is not null)
            {
                writer.WriteString(PropName_slideId, v);
            }
        }

        {
            // For example, Index = 3 yields "index":3. Index = null yields no "index" key at all,
            // and the value is not written as 0.
            var v = value.Index;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_index);
                // The int? goes through the context's NullableInt32 type info, not a raw
                // WriteNumber call, so the value follows the same metadata path as other int?
                // values in this context.
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.AfterIndex;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_afterIndex);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.To;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_to);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Hidden;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_hidden);
                JsonSerializer.Serialize(writer, v, NullableBoolean);
            }
        }

        {
            var v = value.Text;
            if (v is not null)
            {
                writer.WriteString(PropName_text, v);
            }
        }

        {
            // The property name is written here, so ColorValueSerializeHandler has to write only
            // the value that follows it.
            var v = value.Color;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_color);
                ColorValueSerializeHandler(writer, v);
            }
        }

        {
            var v = value.Offset;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_offset);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Start;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_start);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Length;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_length);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.As;
            if (v is not null)
            {
                writer.WriteString(PropName_as, v);
            }
        }

        {
            var v = value.TargetSlideId;
            if (v is not null)
            {
                writer.WriteString(PropName_targetSlideId, v);
            }
        }

        {
            // Minutes is a double, so it uses NullableDouble. Fractional values such as 1.5 keep
            // their fraction.
            var v = value.Minutes;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_minutes);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.Look;
            if (v is not null)
            {
                writer.WriteString(PropName_look, v);
            }
        }

        {
            var v = value.Field;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_field);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.ThemeIndex;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_themeIndex);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Name;
            if (v is not null)
            {
                writer.WriteString(PropName_name, v);
            }
        }

        {
            var v = value.LayoutId;
            if (v is not null)
            {
                writer.WriteString(PropName_layoutId, v);
            }
        }

        {
            var v = value.MasterId;
            if (v is not null)
            {
                writer.WriteString(PropName_masterId, v);
            }
        }

        {
            // Only null skips the key. An empty list is still written, and it comes out as
            // whatever ListStringSerializeHandler emits for zero items.
            var v = value.Ids;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_ids);
                ListStringSerializeHandler(writer, v);
            }
        }

        {
            // Boolean flags are omitted when unset. A false value is still written, so false and
            // absent stay distinguishable.
            var v = value.Extending;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_extending);
                JsonSerializer.Serialize(writer, v, NullableBoolean);
            }
        }

        {
            var v = value.Id;
            if (v is not null)
            {
                writer.WriteString(PropName_id, v);
            }
        }

        {
            var v = value.AssetId;
            if (v is not null)
            {
                writer.WriteString(PropName_assetId, v);
            }
        }

        {
            var v = value.Poster;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_poster);
                JsonSerializer.Serialize(writer, v, NullableBoolean);
            }
        }

        {
            var v = value.Preset;
            if (v is not null)
            {
                writer.WriteString(PropName_preset, v);
            }
        }

        {
            var v = value.Rows;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_rows);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Columns;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_columns);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Dx;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_dx);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.Dy;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_dy);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.Alignment;
            if (v is not null)
            {
                writer.WriteString(PropName_alignment, v);
            }
        }

        {
            var v = value.Axis;
            if (v is not null)
            {
                writer.WriteString(PropName_axis, v);
            }
        }

        {
            var v = value.Order;
            if (v is not null)
            {
                writer.WriteString(PropName_order, v);
            }
        }

        {
            // Frames maps string keys to rectangles, and DictionaryStringRectValueSerializeHandler
            // writes that object. Only a null dictionary is left out.
            var v = value.Frames;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_frames);
                DictionaryStringRectValueSerializeHandler(writer, v);
            }
        }

        {
            // Runs and Patch are nested structures, each written by its own handler right after
            // its property name.
            var v = value.Runs;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_runs);
                ListEditTextRunSerializeHandler(writer, v);
            }
        }

        {
            var v = value.Patch;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_patch);
                ElementPatchSerializeHandler(writer, v);
            }
        }

        {
            var v = value.Kind;
            if (v is not null)
            {
                writer.WriteString(PropName_kind, v);
            }
        }

        {
            var v = value.Title;
            if (v is not null)
            {
                writer.WriteString(PropName_title, v);
            }
        }

        {
            // Choices reuses the same string-list handler as Ids, so both lists come out in the
            // same shape.
            var v = value.Choices;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_choices);
                ListStringSerializeHandler(writer, v);
            }
        }

        {
            var v = value.Approved;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_approved);
                JsonSerializer.Serialize(writer, v, NullableBoolean);
            }
        }

        {
            var v = value.ImageAssetId;
            if (v is not null)
            {
                writer.WriteString(PropName_imageAssetId, v);
            }
        }

        {
            var v = value.Caret;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_caret);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Seconds;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_seconds);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.TransitionKind;
            if (v is not null)
            {
                writer.WriteString(PropName_transitionKind, v);
            }
        }

        {
            var v = value.TransitionDuration;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_transitionDuration);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.AdvanceAfter;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_advanceAfter);
                JsonSerializer.Serialize(writer, v, NullableDouble);
            }
        }

        {
            var v = value.Advance;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_advance);
                JsonSerializer.Serialize(writer, v, NullableBoolean);
            }
        }

        {
            // Builds is a list of build values, handed to ListBuildValueSerializeHandler once the
            // "builds" name is written.
            var v = value.Builds;
            if (v is not null)
            {
                writer.WritePropertyName(PropName_builds);
                ListBuildValueSerializeHandler(writer, v);
            }
        }

        {
            var v = value.Row;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_row);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        {
            var v = value.Column;
            if (v.HasValue)
            {
                writer.WritePropertyName(PropName_column);
                JsonSerializer.Serialize(writer, v, NullableInt32);
            }
        }

        // Properties appear in the fixed order of the blocks above, whatever subset of them is
        // set. Moving a block changes the output order but not its content.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Type info for EditResult is resolved once through Options and cached in _EditResult. The
    /// cast assumes Options returns info built for EditResult. The ??= is not synchronized, so two
    /// threads reading it first at the same moment may both resolve it, and one result wins.
    /// </summary>
    public JsonTypeInfo<EditResult> EditResult => _EditResult ??= (JsonTypeInfo<EditResult>)Options.GetTypeInfo(typeof(EditResult));

    /// <summary>
    /// Builds the serialization metadata for EditResult against the given options. A converter
    /// registered for EditResult at run time takes priority over the object contract built here.
    /// </summary>
    private JsonTypeInfo<EditResult> Create_EditResult(JsonSerializerOptions options)
    {
        // When a converter is found, jsonTypeInfo already wraps it and the object contract below
        // is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<EditResult>(options, out JsonTypeInfo<EditResult> jsonTypeInfo))
        {
            // EditResult is created through its parameterless constructor. Its property metadata
            // is produced only on demand, by EditResultPropInit with the same options. The
            // attribute provider looks up that parameterless instance constructor whether it is
            // public or not. Serialization goes straight to EditResultSerializeHandler.
            var objectInfo = new JsonObjectInfoValues<EditResult>
            {
                ObjectCreator = static () => new EditResult(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => EditResultPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(EditResult).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Array.Empty<Type>(), null),
                SerializeHandler = EditResultSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null means EditResult sets no number handling of its own, so the option-level
            // setting applies to its numeric members.
            jsonTypeInfo.NumberHandling = null;
        }

        // This is set on both paths, converter or object contract, so the returned info always
        // reports this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
