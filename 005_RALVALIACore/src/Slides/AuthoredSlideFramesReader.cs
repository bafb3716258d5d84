/*
 * Reads the element frames of one slide and makes sure the deck's current slide and selection did
 * not change during the read. A deck summary is taken first and captured as a scope, and the
 * requested slide must be the selected one. The document is then asked for frames directly. If it
 * reports an unknown function, a current-slide snapshot is read instead and its JSON element list
 * is decoded into frames, rejecting malformed, duplicated or wrongly typed members. A second
 * summary and revision checks then confirm nothing moved, and a shared validation runs on both
 * paths.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>Reads authored selection facts without leaking native names or values to callers.</summary>
public static class AuthoredSlideFramesReader
{
    public static async Task<SlideFrames> ReadAsync(
        ISlidesDocument document,
        string slideId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        var before = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        var scope = CurrentSlideSnapshotScope.Capture(before);
        // Only the currently selected slide can be read; asking for any other id is reported as a
        // state change rather than a bad argument.
        if (scope.SlideId != slideId) throw CurrentSlideSnapshotScope.Changed();

        SlideFrames facts;
        try
        {
            facts = await document.SlideFramesAsync(slideId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SlidesException exception) when (exception.Code == SlidesErrorCode.UnknownFunction)
        {
            // Fallback path: the snapshot reader does its own before/after checks under a fresh
            // scope.
            var snapshot = await CurrentSlideSnapshotReader.ReadAsync(document, cancellationToken)
                .ConfigureAwait(false);
            // The snapshot's scope must equal the first summary here, so the fallback describes
            // the same revision, slide and selection as the direct path would.
            if (!snapshot.Matches(before)) throw CurrentSlideSnapshotScope.Changed();
            // The slide size comes from the first summary because the snapshot exposes no slide
            // size.
            facts = Decode(snapshot, before.Width, before.Height);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var after = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        // Besides the summary, the document's live revision and the returned facts must still
        // point at the captured revision and requested slide; any mismatch discards the result.
        if (!scope.Matches(after) ||
            document.Revision > scope.Revision ||
            facts.Revision != scope.Revision ||
            facts.SlideId != slideId) throw CurrentSlideSnapshotScope.Changed();
        // Validation also covers frames returned directly by the document, not only decoded ones.
        Validate(facts);
        return facts;
    }

    private static SlideFrames Decode(
        CurrentSlideSnapshot source,
        double width,
        double height)
    {
        // Any JsonException raised while reading values is reported as the same invalid-facts
        // error that the shape checks use.
        try
        {
        var elements = Member(source.Slide, "elements");
        if (elements.ValueKind != JsonValueKind.Array) throw InvalidFacts();
        // isHidden may be absent; only an explicit true marks the slide hidden.
        var hidden = Member(source.Slide, "isHidden");
        if (hidden.ValueKind is not (JsonValueKind.Undefined
                or JsonValueKind.True or JsonValueKind.False))
            throw InvalidFacts();
        var result = new SlideFrames
        {
            SlideId = source.SlideId,
            Revision = source.Revision,
            Width = width,
            Height = height,
            Hidden = hidden.ValueKind == JsonValueKind.True
        };

        foreach (var raw in elements.EnumerateArray())
        {
            var id = Member(raw, "id");
            var kind = Member(raw, "kind");
            var frame = Member(raw, "frame");
            var rotation = Member(raw, "rotation");
            var editing = Member(raw, "editing");
            // Returns true only when editing is an object holding a non-null value under the given
            // name; an absent or null editing block counts as no value.
            bool HasEditingValue(string name)
            {
                if (editing.ValueKind != JsonValueKind.Object) return false;
                var member = Member(editing, name);
                return member.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
            }
            var text = Member(raw, "text");
            if (id.ValueKind != JsonValueKind.String ||
                kind.ValueKind != JsonValueKind.String ||
                frame.ValueKind != JsonValueKind.Object ||
                rotation.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Number) ||
                editing.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object
                    or JsonValueKind.Null) ||
                text.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object
                    or JsonValueKind.Null))
                throw InvalidFacts();
            // A default JsonElement has ValueKind Undefined, so an element without an editing
            // object ends up unlocked and with no placeholder role.
            var authoredLocked = editing.ValueKind == JsonValueKind.Object
                ? Member(editing, "isLocked")
                : default;
            var placeholder = editing.ValueKind == JsonValueKind.Object
                ? Member(editing, "placeholderRole")
                : default;
            // A null isLocked or placeholderRole is accepted and treated the same as an absent
            // one.
            if (authoredLocked.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False
                    or JsonValueKind.True or JsonValueKind.Null) ||
                placeholder.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.String
                    or JsonValueKind.Null))
                throw InvalidFacts();
            var locked = authoredLocked.ValueKind == JsonValueKind.True;
            var role = placeholder.ValueKind == JsonValueKind.String
                ? placeholder.GetString() : null;
            // Only the exact role "decoration" makes an element non-editable. Inline text needs a
            // text object, no equation or chart editing value, and no lock. For example, text {}
            // with editing {"chart": {}} gives SupportsInlineText false, and a missing rotation
            // becomes 0.
            result.Elements.Add(new SlideFrameElement
            {
                Id = id.GetString()!,
                Kind = kind.GetString()!,
                Frame = new RectValue
                {
                    X = FrameNumber(frame, "x"),
                    Y = FrameNumber(frame, "y"),
                    Width = FrameNumber(frame, "width"),
                    Height = FrameNumber(frame, "height")
                },
                Rotation = rotation.ValueKind == JsonValueKind.Number ? rotation.GetDouble() : 0,
                Locked = locked,
                PlaceholderRole = role,
                Editable = role != "decoration",
                SupportsInlineText = text.ValueKind == JsonValueKind.Object &&
                    !HasEditingValue("equation") && !HasEditingValue("chart") && !locked
            });
        }
            return result;
        }
        catch (JsonException)
        {
            throw InvalidFacts();
        }
    }

    /// <summary>
    /// Returns an Undefined element when the name is absent, and throws when it appears more than
    /// once, so a repeated key can never decide which value is used.
    /// </summary>
    private static JsonElement Member(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object) throw InvalidFacts();
        JsonElement value = default;
        var found = false;
        foreach (var property in parent.EnumerateObject())
        {
            if (!property.NameEquals(name)) continue;
            if (found) throw InvalidFacts();
            found = true;
            value = property.Value;
        }
        return value;
    }

    /// <summary>
    /// All four frame members are required, and each must be a finite number.
    /// </summary>
    private static double FrameNumber(JsonElement frame, string name)
    {
        var value = Member(frame, name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) ||
            !double.IsFinite(number)) throw InvalidFacts();
        return number;
    }

    /// <summary>
    /// Slide size must be finite and positive. Frame extents must be finite and may be zero but not
    /// negative. Element ids must be unique under ordinal comparison.
    /// </summary>
    private static void Validate(SlideFrames facts)
    {
        if (!double.IsFinite(facts.Width) || !double.IsFinite(facts.Height) ||
            facts.Width <= 0 || facts.Height <= 0 || facts.Elements == null ||
            facts.Elements.Any(element => element == null ||
                string.IsNullOrEmpty(element.Id) || string.IsNullOrEmpty(element.Kind) ||
                element.Frame == null || !double.IsFinite(element.Rotation) ||
                !double.IsFinite(element.Frame.X) ||
                !double.IsFinite(element.Frame.Y) ||
                !double.IsFinite(element.Frame.Width) ||
                !double.IsFinite(element.Frame.Height) ||
                element.Frame.Width < 0 || element.Frame.Height < 0) ||
            facts.Elements.Select(element => element.Id).Distinct(StringComparer.Ordinal).Count() !=
                facts.Elements.Count)
            throw InvalidFacts();
    }

    private static SlidesException InvalidFacts() => new(
        SlidesErrorCode.InvalidDocument,
        "The slide's authored editing data is incomplete or invalid.");
}
