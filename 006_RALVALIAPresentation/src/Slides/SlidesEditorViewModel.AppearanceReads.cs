/*
 * Reads the current slide's authored JSON for the object and slide appearance panels and for the
 * animation preview. Each read starts from CurrentSlideSnapshotReader, stops on cancellation or
 * disposal, and decodes the fields it needs, using defaults for missing ones. It then reads the
 * deck summary again and throws when the revision moved or the source no longer matches, so a
 * panel never shows a mix of two deck states. The preview read also requires the slide and
 * revision taken by an earlier slide appearance read.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>The one selected object as authored: shape, colours, stroke, media settings and asset.</summary>
    private async Task<SlidesAppearanceSnapshot> ReadAppearanceSnapshotCoreAsync(CancellationToken cancellationToken)
    {
        var source = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
        // Checked after the await, since cancellation or disposal may have happened while the
        // slide was being read.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Exactly one selected object with a primary id is required. Two selected objects, or
        // none, fail with this message.
        if (source.PrimaryId is null || source.SelectedElementIds.Count != 1)
            throw AppearanceFailure("Select one object.");
        var matches = AppearanceRequired(source.Slide, "elements", JsonValueKind.Array).EnumerateArray()
            .Where(element => element.ValueKind == JsonValueKind.Object && AppearanceOptional(element, "id")?.GetString() == source.PrimaryId)
            .ToArray();
        // No match, or several elements sharing the primary id, both fail rather than picking one.
        if (matches.Length != 1)
            throw AppearanceFailure("The selected object's authored settings are unavailable.");
        var element = matches[0];
        var kind = AppearanceRequired(element, "kind", JsonValueKind.String).GetString()!;
        string? preset = null;
        ColorValue? fill = null, stroke = null;
        // Without a shape object, preset, fill and stroke stay null and strokeWidth stays 0.
        double strokeWidth = 0;
        if (AppearanceOptional(element, "shape") is { ValueKind: JsonValueKind.Object } shape)
        {
            preset = AppearanceOptional(shape, "preset")?.GetString();
            if (AppearanceOptional(shape, "fill") is { } shapeFill) fill = AppearanceColor(shapeFill);
            if (AppearanceOptional(shape, "stroke") is { } shapeStroke) stroke = AppearanceColor(shapeStroke);
            if (AppearanceOptional(shape, "strokeWidth") is { } width) strokeWidth = AppearanceNumber(width);
        }
        var editing = AppearanceOptional(element, "editing");
        var mediaSettings = editing is { ValueKind: JsonValueKind.Object } ? AppearanceOptional(editing.Value, "media") : null;
        // Missing media settings give a default with volume 1. Whether settings were authored is
        // passed on separately, so the snapshot can tell authored values from this default.
        var media = mediaSettings is { } settings ? DecodeAppearanceMedia(settings) : new MediaEditingValue { Volume = 1 };
        var assetId = AppearanceOptional(element, "assetID")?.GetString();
        // The object is read against the deck as it stands now, so a change meanwhile fails the read.
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        // A higher document revision, or a summary that no longer matches the source, means the
        // slide or selection moved during the reads.
        if (_document.Revision > source.Revision || !source.Matches(summary))
            throw AppearanceFailure("The slide or selection changed. Reopen the object's settings.");
        return new SlidesAppearanceSnapshot(this, source, kind, preset, fill, stroke, strokeWidth, media, mediaSettings is not null, assetId);
    }

    /// <summary>The current slide's background, transition and builds, with the objects builds can target.</summary>
    private async Task<SlidesSlideAppearanceSnapshot> ReadSlideAppearanceCoreAsync(CancellationToken cancellationToken)
    {
        var source = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var slide = source.Slide;
        // Opaque white is used when the theme gives no background colour.
        var themeBackground = SlideAppearanceThemeColor(source.Theme, "background") ?? new ColorValue { Hex = "FFFFFF", Opacity = 1 };
        var fill = SlideAppearanceOptional(slide, "background", JsonValueKind.Object);
        // Only a plain colour background can be changed here; an imported picture or gradient fill is kept as it is.
        var solid = fill is null || SlideAppearanceOptional(fill.Value, "hex", JsonValueKind.String) is not null;
        // A missing background counts as solid and shows the theme colour. A fill without a hex
        // also shows the theme colour, and solid is passed on as false.
        var background = fill is { } color && solid ? SlideAppearanceColor(color) : themeBackground;
        var transition = SlideAppearanceOptional(slide, "transition", JsonValueKind.Object);
        // A missing transition or kind reads as "none", and a missing duration reads as 0.
        var kind = transition is { } move ? SlideAppearanceOptional(move, "kind", JsonValueKind.String)?.GetString() ?? "none" : "none";
        var duration = transition is { } timing ? SlideAppearanceNumber(timing, "duration", 0) : 0;
        // advanceAfter stays null unless the transition holds a number under that name.
        double? advanceAfter = transition is { } advance && SlideAppearanceOptional(advance, "advanceAfter", JsonValueKind.Number) is { } after
            ? SlideAppearanceFinite(after) : null;
        var editing = SlideAppearanceOptional(slide, "editing", JsonValueKind.Object);
        // Builds come only from editing.builds, each decoded in order; without that array the list
        // is empty.
        var builds = editing is { } authored && SlideAppearanceOptional(authored, "builds", JsonValueKind.Array) is { } list
            ? list.EnumerateArray().Select(DecodeSlideAppearanceBuild).ToList() : [];
        // Only elements whose id parses as a GUID in the hyphenated D form become build targets.
        // An id in any other form is skipped.
        var targets = SlideAppearanceRequired(slide, "elements", JsonValueKind.Array).EnumerateArray()
            .Where(element => SlideAppearanceOptional(element, "id", JsonValueKind.String)?.GetString() is { } id && Guid.TryParseExact(id, "D", out _))
            .Select(element => new SlidesBuildTarget(SlideAppearanceRequired(element, "id", JsonValueKind.String).GetString()!, SlideAppearanceTargetName(element)))
            .ToList();
        var imported = SlideAppearanceOptional(slide, "importMetadata", JsonValueKind.Object);
        // Counts the imported builds. An imported animation is flagged only when the value is the
        // JSON literal true.
        var importedBuilds = imported is { } metadata && SlideAppearanceOptional(metadata, "builds", JsonValueKind.Array) is { } importedList
            ? importedList.GetArrayLength() : 0;
        var importedAnimation = imported is { } animation && SlideAppearanceOptional(animation, "animation", JsonValueKind.True) is not null;
        return new SlidesSlideAppearanceSnapshot(this, source, background, themeBackground, solid, kind, duration, advanceAfter,
            builds, targets, importedBuilds, importedAnimation,
            SlideAppearanceThemeColor(source.Theme, "text"), SlideAppearanceThemeColor(source.Theme, "accent"));
    }

    /// <summary>
    /// The current slide and the next shown slide as drawn, with each object's frame, for the
    /// preview of the slide's builds and its transition.
    /// </summary>
    private async Task<SlidesAnimationPreviewSnapshot> ReadAnimationPreviewSnapshotCoreAsync(
        SlidesSlideAppearanceSnapshot start, CancellationToken cancellationToken)
    {
        var source = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
        // The preview belongs to the appearance snapshot it starts from, so a different slide or
        // revision fails at once.
        if (source.SlideId != start.SlideId || source.Revision != start.Revision)
            throw AnimationPreviewChanged();
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        // The next shown slide is the lowest index above the current one that is not hidden. With
        // current 2, hidden 3 and shown 4, it is slide 4. At the deck's end it is null.
        var nextSlide = summary.Slides.Where(slide => slide.Index > source.SlideIndex && !slide.Hidden)
            .OrderBy(slide => slide.Index).FirstOrDefault();
        var current = await _document.SlideDisplayListAsync(source.SlideId, 1, 0, cancellationToken);
        var next = nextSlide is null ? null : await _document.SlideDisplayListAsync(nextSlide.Id, 1, 0, cancellationToken);
        // && binds before ||, so the next display list is checked only when there is a next slide.
        if (!ValidAnimationDisplay(current) || next is not null && !ValidAnimationDisplay(next))
            throw AnimationPreviewChanged();
        var frames = new Dictionary<string, AnimationElementFrame>(StringComparer.Ordinal);
        foreach (var element in SlideAppearanceRequired(source.Slide, "elements", JsonValueKind.Array).EnumerateArray())
        {
            // Elements without a string id or an object frame get no entry. Missing coordinates
            // and rotation read as 0.
            if (SlideAppearanceOptional(element, "id", JsonValueKind.String)?.GetString() is not { } id
                || SlideAppearanceOptional(element, "frame", JsonValueKind.Object) is not { } box) continue;
            var frame = new RectValue
            {
                X = SlideAppearanceNumber(box, "x", 0),
                Y = SlideAppearanceNumber(box, "y", 0),
                Width = SlideAppearanceNumber(box, "width", 0),
                Height = SlideAppearanceNumber(box, "height", 0),
            };
            // A later element with the same id replaces the earlier frame.
            frames[id] = new AnimationElementFrame(frame, SlideAppearanceNumber(element, "rotation", 0), AnimationMaskReach(element, frame));
        }
        // The slide must be unchanged after all the reads, or the preview would mix two states.
        var after = await _document.DeckSummaryAsync(cancellationToken);
        if (_document.Revision > source.Revision || !source.Matches(after))
            throw AnimationPreviewChanged();
        // Builds and transition come from the start snapshot, not from this read. The revision
        // checks above tie the two reads together.
        return new SlidesAnimationPreviewSnapshot(current, next, start.Builds, start.TransitionKind, start.TransitionDuration, frames, source);
    }
}
