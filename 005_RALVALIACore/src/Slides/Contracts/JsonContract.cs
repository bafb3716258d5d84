/*
 * Immutable record contracts carry slide-deck data as JSON: template sets, slide summaries and
 * facts, presentation plans, looks and title previews, fidelity and import reports, talk
 * projections, recording plans and editor selection state. SlidesJsonContext supplies
 * source-generated serialization metadata for these records and for every other type listed on it,
 * and callers pass its type info to JsonSerializer. Its options apply to all of them: property
 * names are written in camelCase and read case-insensitively, and null members are left out on
 * write. Nested records such as ChipInfo inside SlideSummary are reached through their parent's
 * metadata as well as their own entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Sets keys are dictionary keys rather than property names, and no dictionary key policy is set,
/// so they are written exactly as stored; a key "MainSet" stays "MainSet" while the property
/// becomes "sets".
/// </summary>
public sealed record TemplateSetCatalog(Dictionary<string, TemplateSetInfo> Sets);
public sealed record TemplateSetInfo(string SourceCid, string SourceSid, List<TemplateSetField> Fields,
    List<TemplateSetLayout> Layouts);
/// <summary>
/// Constraints keeps each value as a raw JsonElement, so any JSON shape passes through without a
/// typed model; it defaults to null and is then omitted on write.
/// </summary>
public sealed record TemplateSetField(string Role, string Type, bool Optional,
    Dictionary<string, JsonElement>? Constraints = null);
public sealed record TemplateSetLayout(string SlideId, string? Title, string LayoutId);
/// <summary>
/// Unlike LookPreviewSet, Placeholders here maps names to RectValue shapes; each nullable member is
/// dropped from the output when null, while Locale is always written.
/// </summary>
public sealed record TemplateSetPreviewRequest(Dictionary<string, RectValue>? Placeholders, string? Title,
    List<TextParagraphModel>? Paragraphs, string Locale, ThemeDefaults? Theme);

public sealed record SlidesInfo(List<SlideSummary> Slides, string Size, List<string> Warnings);
/// <summary>
/// Index is nullable, so a summary without a position writes no "index" at all, whereas SlideFacts
/// always writes its non-nullable Index, even when it is 0.
/// </summary>
public sealed record SlideSummary(string Id, int? Index, string Title, string LayoutId, string LayoutName,
    List<ChipInfo> Chips);
/// <summary>
/// With the camelCase policy, TransitionDuration travels as "transitionDuration", and it is omitted
/// when null.
/// </summary>
public sealed record SlideFacts(string Id, int Index, int CueCount, string Transition, double? TransitionDuration,
    bool Hidden, bool Poster, int Elements);
public sealed record DeckSummary(int SlideCount, string Size, List<string> Warnings);
public sealed record ChipInfo(string Kind, string Label);

/// <summary>
/// A plan pairs the per-slide list with one PresentBuild aggregate, so readers get totals without
/// summing the slides themselves.
/// </summary>
public sealed record PresentPlan(List<PresentSlide> Slides, PresentBuild Build);
public sealed record PresentSlide(string Id, int Index, string Explicit, double Seconds, string Source);
/// <summary>
/// The one-letter T is camelCased to "t"; Poster is omitted when null.
/// </summary>
public sealed record PresentCue(double T, string? Poster);
/// <summary>
/// NeedsClickCount and the NeedsClick list are separate values set by whoever builds the record,
/// and Reason is written only when non-null.
/// </summary>
public sealed record PresentBuild(int NeedsClickCount, List<string> NeedsClick, int StepCount, double TotalSeconds,
    bool Partial, string? Reason);

public sealed record LooksList(List<LookInfo> Looks, string Size);
public sealed record LookInfo(string Name, string Template, string LayoutId, string MasterId);
/// <summary>
/// Placeholders is a single string here, not a keyed map as in TemplateSetPreviewRequest.
/// </summary>
public sealed record LookPreviewSet(string Placeholders);
public sealed record LookTitlePreview(string Png, double Width, double Height);
public sealed record ComposerTitlePreviewRequest(string Title, string Face, double Size, string Color,
    string Alignment);
/// <summary>
/// Beyond the image and its size, this result also returns the MeasuredLine entries the title was
/// broken into, which ComposerTitlePreviewRequest does not carry.
/// </summary>
public sealed record ComposerTitlePreview(string Png, double Width, double Height, List<MeasuredLine> Lines);
public sealed record LooksPreviews(string LayoutId, string Title, string Png, double Width, double Height);

public sealed record SlideFidelity(string SlideId, double Score, string Layout, string Rehearsal, string Motion,
    List<FidelityItem> Items);
public sealed record FidelityItem(string Rule, string Status, string Detail);
/// <summary>
/// Record equality compares List members by reference, so two rows with equal chip contents but
/// distinct lists are not equal.
/// </summary>
public sealed record ReviewRow(int Index, string SlideId, string Title, string Layout, string LayoutName,
    List<ChipInfo> Chips, double Seconds, bool Builds);
public sealed record DraftViolation(int Index, string SlideId, string Title, string Chip, string Detail);
public sealed record TalkProjection(double TotalSeconds, string Size, List<TalkParagraph> Paragraphs);
public sealed record TalkParagraph(int Index, string SlideId, string Title, string Text, double Seconds);
public sealed record TalkIdeasResult(List<string> Paragraphs);

/// <summary>
/// Items and Review reuse the FidelityItem and ReviewRow shapes, so consumers of slide fidelity and
/// review rows can read an import report's nested lists the same way.
/// </summary>
public sealed record ImportReport(string Import, string Mode, int SlideCount, double Score, bool Accepted,
    List<FidelityItem> Items, List<ReviewRow> Review);

/// <summary>
/// Slides reuses RecordPlanRequest.SlideInput, so a returned plan and its request share one slide
/// shape; changing that nested type changes both payloads.
/// </summary>
public sealed record RecordPlan(List<RecordPlanRequest.SlideInput> Slides, List<CueEntry> Cues,
    string Transition, double? TransitionDuration);
/// <summary>
/// Like PresentCue, T is written as "t" and Slide as "slide".
/// </summary>
public sealed record CueEntry(double T, string Slide);


/// <summary>
/// Only Slide is required; with the null-omitting option, SelectionState("s1") writes just
/// {"slide":"s1"}. The object-typed members are read back as JsonElement values, and on write each
/// one's runtime type is serialized, so that type needs metadata in this context.
/// </summary>
public sealed record SelectionState(string Slide, string? Selected = null, List<string>? Multi = null,
    object? Marquee = null, string? Editing = null, object? Proxy = null, object? Handles = null,
    object? Alignment = null, object? TextModel = null, object? Properties = null);

// These options reach every listed type: PropertyNameCaseInsensitive lets reading accept "SlideId"
// or "slideid" as well as "slideId", and WhenWritingNull drops null properties but keeps zeros and
// false. The class body is empty because the source generator fills in the partial class,
// including its Default instance; a contract type left off this list has no metadata here and
// cannot be serialized through this context.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SlidesInfo))]
[JsonSerializable(typeof(ImportReport))]
[JsonSerializable(typeof(FidelityItem))]
[JsonSerializable(typeof(ReviewRow))]
[JsonSerializable(typeof(DraftViolation))]
[JsonSerializable(typeof(TalkProjection))]
[JsonSerializable(typeof(SlideFidelity))]
[JsonSerializable(typeof(ChipInfo))]
[JsonSerializable(typeof(SlideSummary))]
[JsonSerializable(typeof(SlideFacts))]
[JsonSerializable(typeof(PresentSlide))]
[JsonSerializable(typeof(PresentPlan))]
[JsonSerializable(typeof(PresentCue))]
[JsonSerializable(typeof(PresentBuild))]
[JsonSerializable(typeof(LooksList))]
[JsonSerializable(typeof(LookInfo))]
[JsonSerializable(typeof(LooksPreviews))]
[JsonSerializable(typeof(LookPreviewSet))]
[JsonSerializable(typeof(LookTitlePreview))]
[JsonSerializable(typeof(ComposerTitlePreviewRequest))]
[JsonSerializable(typeof(ComposerTitlePreview))]
[JsonSerializable(typeof(TemplateSetCatalog))]
[JsonSerializable(typeof(TemplateSetInfo))]
[JsonSerializable(typeof(TemplateSetField))]
[JsonSerializable(typeof(TemplateSetLayout))]
[JsonSerializable(typeof(TemplateSetPreviewRequest))]
[JsonSerializable(typeof(DeckSummary))]
[JsonSerializable(typeof(RecordPlan))]
[JsonSerializable(typeof(SelectionState))]
[JsonSerializable(typeof(AssetAddRequest))]
[JsonSerializable(typeof(AssetAdded))]
[JsonSerializable(typeof(AssetBytes))]
[JsonSerializable(typeof(AssetRequest))]
[JsonSerializable(typeof(BuildValue))]
[JsonSerializable(typeof(CameraBubbleValue))]
[JsonSerializable(typeof(ChartDataValue))]
[JsonSerializable(typeof(ChartSeriesValue))]
[JsonSerializable(typeof(ClipCopyRequest))]
[JsonSerializable(typeof(ClipCopyResult))]
[JsonSerializable(typeof(ClipExportRequest))]
[JsonSerializable(typeof(ClipExportResult))]
[JsonSerializable(typeof(ClipImportRequest))]
[JsonSerializable(typeof(ClipImportResult))]
[JsonSerializable(typeof(ClipPasteRequest))]
[JsonSerializable(typeof(ClipPasteResult))]
[JsonSerializable(typeof(ColorValue))]
[JsonSerializable(typeof(CueAnchor))]
[JsonSerializable(typeof(CueAnchorRequest))]
[JsonSerializable(typeof(CueChip))]
[JsonSerializable(typeof(CueValue))]
[JsonSerializable(typeof(DeckFromDraftsRequest))]
[JsonSerializable(typeof(DetailsFacts))]
[JsonSerializable(typeof(DetailsRequest))]
[JsonSerializable(typeof(DisplayChart))]
[JsonSerializable(typeof(DisplayChartSeries))]
[JsonSerializable(typeof(DisplayElement))]
[JsonSerializable(typeof(DisplayFill))]
[JsonSerializable(typeof(DisplayImage))]
[JsonSerializable(typeof(DisplayList))]
[JsonSerializable(typeof(DisplayMath))]
[JsonSerializable(typeof(DisplayParagraph))]
[JsonSerializable(typeof(DisplayPath))]
[JsonSerializable(typeof(DisplayPdfPage))]
[JsonSerializable(typeof(DisplayRun))]
[JsonSerializable(typeof(DisplayShadow))]
[JsonSerializable(typeof(DisplayStroke))]
[JsonSerializable(typeof(DisplayTable))]
[JsonSerializable(typeof(DisplayTableCell))]
[JsonSerializable(typeof(DisplayText))]
[JsonSerializable(typeof(DraftColumn))]
[JsonSerializable(typeof(DraftPoint))]
[JsonSerializable(typeof(DraftPreviewRequest))]
[JsonSerializable(typeof(EditApplyRequest))]
[JsonSerializable(typeof(EditCommand))]
[JsonSerializable(typeof(EditResult))]
[JsonSerializable(typeof(EditTextRun))]
[JsonSerializable(typeof(ElementPatch))]
[JsonSerializable(typeof(EmptyRequest))]
[JsonSerializable(typeof(FontRequest))]
[JsonSerializable(typeof(GradientStop))]
[JsonSerializable(typeof(ImageInfoRequest))]
[JsonSerializable(typeof(ImageInfoResult))]
[JsonSerializable(typeof(ImportReview))]
[JsonSerializable(typeof(ImportReviewRequest))]
[JsonSerializable(typeof(InsetsValue))]
[JsonSerializable(typeof(LooksApplyRequest))]
[JsonSerializable(typeof(MatchApplyRequest))]
[JsonSerializable(typeof(MatchApplyResult))]
[JsonSerializable(typeof(MatchChangeResult))]
[JsonSerializable(typeof(MatchChoice))]
[JsonSerializable(typeof(MatchChoiceRequest))]
[JsonSerializable(typeof(MatchLink))]
[JsonSerializable(typeof(MatchResult))]
[JsonSerializable(typeof(MatchRunRequest))]
[JsonSerializable(typeof(MeasureRun))]
[JsonSerializable(typeof(MeasureTextRequest))]
[JsonSerializable(typeof(MeasureTextResult))]
[JsonSerializable(typeof(MeasuredLine))]
[JsonSerializable(typeof(MediaEditingValue))]
[JsonSerializable(typeof(MovableElement))]
[JsonSerializable(typeof(NewDeckOptions))]
[JsonSerializable(typeof(PdfLinkInfo))]
[JsonSerializable(typeof(PdfPageInfo))]
[JsonSerializable(typeof(PdfPagesRequest))]
[JsonSerializable(typeof(PictureExport))]
[JsonSerializable(typeof(RasterizeRequest))]
[JsonSerializable(typeof(RecordPlanRequest))]
[JsonSerializable(typeof(RectValue))]
[JsonSerializable(typeof(RehearsalValue))]
[JsonSerializable(typeof(RevisionResult))]
[JsonSerializable(typeof(SelectionMovable))]
[JsonSerializable(typeof(SelectionMovableRequest))]
[JsonSerializable(typeof(SelectionResult))]
[JsonSerializable(typeof(SetTextModelRequest))]
[JsonSerializable(typeof(SetTextModelResult))]
[JsonSerializable(typeof(SlideCues))]
[JsonSerializable(typeof(SlideCuesRequest))]
[JsonSerializable(typeof(SlideDisplayRequest))]
[JsonSerializable(typeof(SlideDraft))]
[JsonSerializable(typeof(SlideNeedingClick))]
[JsonSerializable(typeof(SlidesError))]
[JsonSerializable(typeof(SlidesErrorEnvelope))]
[JsonSerializable(typeof(TalkEditRequest))]
[JsonSerializable(typeof(TalkIdeasRequest))]
[JsonSerializable(typeof(TalkIdeasResult))]
[JsonSerializable(typeof(TalkParagraph))]
[JsonSerializable(typeof(TalkParagraphRange))]
[JsonSerializable(typeof(TalkParagraphs))]
[JsonSerializable(typeof(TalkParagraphsRequest))]
[JsonSerializable(typeof(TalkProjectionRequest))]
[JsonSerializable(typeof(TextLayoutModel))]
[JsonSerializable(typeof(TextModel))]
[JsonSerializable(typeof(TextModelRequest))]
[JsonSerializable(typeof(TextParagraphModel))]
[JsonSerializable(typeof(ThemeDefaults))]
[JsonSerializable(typeof(WriterDraftRequest))]
[JsonSerializable(typeof(WriterDraftResult))]
public sealed partial class SlidesJsonContext : JsonSerializerContext;
