/*
 * Produces a revision-stable copy of the current slide's authored JSON. ReadAsync captures a scope
 * from a deck summary, requests a clip copy, and decodes its base64 payload into a single slide
 * plus theme. It then re-reads the summary and the document revision, and the snapshot is built
 * only if both still match the scope. CurrentSlideSnapshotScope holds the revision, slide index
 * and id, the selection and its primary id, and compares later summaries against them. Its Changed
 * exception is the signal used whenever state moved during a read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>A typed, revision-scoped copy of one current-slide element subtree.</summary>
public sealed class CurrentSlideSnapshot
{
    private readonly CurrentSlideSnapshotScope _scope;

    /// <summary>
    /// The slide and theme elements are expected to be clones that outlive the JsonDocument they
    /// were parsed from.
    /// </summary>
    internal CurrentSlideSnapshot(
        CurrentSlideSnapshotScope scope,
        JsonElement slide,
        JsonElement theme)
    {
        _scope = scope;
        Slide = slide;
        Theme = theme;
    }

    public long Revision => _scope.Revision;
    public int SlideIndex => _scope.SlideIndex;
    public string SlideId => _scope.SlideId;
    public IReadOnlyList<string> SelectedElementIds => _scope.SelectedElementIds;
    public string? PrimaryId => _scope.PrimaryId;
    public JsonElement Slide { get; }
    public JsonElement Theme { get; }
    public bool Matches(DeckSummary summary) => _scope.Matches(summary);
}

/// <summary>Reads one revision-stable current-slide authored snapshot.</summary>
public static class CurrentSlideSnapshotReader
{
    public const int MaximumPayloadBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Longest base64 text whose decoded size can stay within the byte limit: (33554432 + 2) / 3 =
    /// 11184811, times 4 gives 44739244 characters.
    /// </summary>
    private const int MaximumEncodedCharacters = (MaximumPayloadBytes + 2) / 3 * 4;

    public static async Task<CurrentSlideSnapshot> ReadAsync(
        ISlidesDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        var before = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        var scope = CurrentSlideSnapshotScope.Capture(before);
        // The document's live revision must already agree with the summary before copying, or the
        // copy could describe a different revision.
        if (document.Revision != scope.Revision) throw CurrentSlideSnapshotScope.Changed();
        // The clip copy is requested with a default-constructed request; the selected slide is
        // identified afterwards by matching its id.
        var clip = await document.ClipCopyAsync(new(), cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var (slide, theme) = Decode(clip, scope.SlideId);
        cancellationToken.ThrowIfCancellationRequested();
        var after = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A revision change or a changed slide or selection during the copy discards the decoded
        // data.
        if (document.Revision != scope.Revision || !scope.Matches(after))
            throw CurrentSlideSnapshotScope.Changed();
        return new(scope, slide, theme);
    }

    private static (JsonElement Slide, JsonElement Theme) Decode(
        ClipCopyResult? fragment,
        string slideId)
    {
        // Format must be exactly "slide.v1" with a non-empty payload, and oversized text is
        // rejected before any decoding is attempted.
        if (fragment is not { Format: "slide.v1", Payload: { Length: > 0 } encoded } ||
            encoded.Length > MaximumEncodedCharacters) throw InvalidFragment();
        try
        {
            var payload = Convert.FromBase64String(encoded);
            // The character limit decodes to at most 44739244 / 4 * 3 = 33554433 bytes, one byte
            // over the limit, so this check catches that case.
            if (payload.Length > MaximumPayloadBytes) throw InvalidFragment();
            using var document = JsonDocument.Parse(payload,
                new JsonDocumentOptions { MaxDepth = 128 });
            var slides = Property(document.RootElement, "slides", JsonValueKind.Array);
            // The fragment must hold exactly one slide.
            if (slides.GetArrayLength() != 1) throw InvalidFragment();
            var slide = slides[0];
            // Ids are compared as parsed GUIDs, so letter case does not matter. A FormatException
            // from either parse is turned into an invalid-fragment error below.
            if (!Guid.TryParseExact(Property(slide, "id", JsonValueKind.String).GetString(),
                    "D", out var actualGuid) ||
                actualGuid != Guid.ParseExact(slideId, "D")) throw InvalidFragment();
            var theme = Property(document.RootElement, "theme", JsonValueKind.Object);
            // Cloning is required because the JsonDocument is disposed when this method returns.
            return (slide.Clone(), theme.Clone());
        }
        catch (FormatException)
        {
            throw InvalidFragment();
        }
        catch (JsonException)
        {
            throw InvalidFragment();
        }
    }

    /// <summary>
    /// Requires the property to appear exactly once and to have the given kind; a missing,
    /// duplicated or mistyped property is rejected.
    /// </summary>
    private static JsonElement Property(JsonElement parent, string name, JsonValueKind kind)
    {
        if (parent.ValueKind != JsonValueKind.Object) throw InvalidFragment();
        JsonElement result = default;
        var found = false;
        foreach (var property in parent.EnumerateObject())
        {
            if (!property.NameEquals(name)) continue;
            if (found || property.Value.ValueKind != kind) throw InvalidFragment();
            result = property.Value;
            found = true;
        }
        if (!found) throw InvalidFragment();
        return result;
    }

    private static SlidesException InvalidFragment() => new(
        SlidesErrorCode.InvalidDocument,
        "The current slide's authored data is unavailable or exceeds the 32 MB limit.");
}

/// <summary>
/// Immutable record of what was current when a read began, used to detect changes during that read.
/// </summary>
internal sealed class CurrentSlideSnapshotScope
{
    private readonly HashSet<string> _selected;

    private CurrentSlideSnapshotScope(
        long revision,
        int slideIndex,
        string slideId,
        string[] selected,
        string? primaryId)
    {
        Revision = revision;
        SlideIndex = slideIndex;
        SlideId = slideId;
        // Wraps the array that Capture already copied, so callers cannot change the stored
        // selection.
        SelectedElementIds = Array.AsReadOnly(selected);
        PrimaryId = primaryId;
        // The ordinal set lets Matches compare selections regardless of order.
        _selected = new(selected, StringComparer.Ordinal);
    }

    public long Revision { get; }
    public int SlideIndex { get; }
    public string SlideId { get; }
    public IReadOnlyList<string> SelectedElementIds { get; }
    public string? PrimaryId { get; }

    /// <summary>
    /// Any summary that lacks a selection or slide list, or whose selected index is out of range,
    /// is treated as a change.
    /// </summary>
    public static CurrentSlideSnapshotScope Capture(DeckSummary summary)
    {
        if (summary?.Selection?.ElementIds is not { } selected ||
            summary.Slides is null ||
            summary.Selection.SlideIndex < 0 ||
            summary.Selection.SlideIndex >= summary.Slides.Count)
            throw Changed();
        // Exactly one slide must carry the selected index, and its id must be a hyphenated GUID.
        // Selected ids must be non-empty and distinct, and the primary id, when present, must be
        // one of them. For example, ["a","a"] is rejected.
        var slides = summary.Slides.Where(
            slide => slide.Index == summary.Selection.SlideIndex).ToArray();
        if (slides.Length != 1 || !Guid.TryParseExact(slides[0].Id, "D", out _) ||
            selected.Any(string.IsNullOrEmpty) ||
            selected.Distinct(StringComparer.Ordinal).Count() != selected.Count ||
            summary.Selection.PrimaryId is { } primaryId &&
                !selected.Contains(primaryId, StringComparer.Ordinal)) throw Changed();
        return new(summary.Revision, summary.Selection.SlideIndex, slides[0].Id,
            selected.ToArray(), summary.Selection.PrimaryId);
    }

    /// <summary>
    /// The selection is compared as a set, but the count check also rejects duplicates. For
    /// example, ["a","a"] against {"a","b"} has equal counts but fails SetEquals, and ["a","a"]
    /// against {"a"} fails on count.
    /// </summary>
    public bool Matches(DeckSummary? summary)
    {
        if (summary?.Revision != Revision || summary.Selection?.ElementIds is not { } selected ||
            summary.Slides is null ||
            summary.Selection.SlideIndex != SlideIndex ||
            summary.Selection.PrimaryId != PrimaryId ||
            selected.Count != _selected.Count || !_selected.SetEquals(selected)) return false;
        var slides = summary.Slides.Where(
            slide => slide.Index == SlideIndex).ToArray();
        return slides.Length == 1 && slides[0].Id == SlideId;
    }

    internal static SlidesStateException Changed() => new(
        "The slide or selection changed while its authored data was being read.");
}
