/*
 * Defines the plain data shapes that the slides engine exchanges as JSON: media and build
 * settings, preview requests, present-plan snapshots, element edit commands and results, and
 * import-review rows. Each type is a mutable bag of properties with no logic of its own, and most
 * string, list and object members start non-null so a freshly built or partly filled instance can
 * be read without null checks. The serializer builds an object with its parameterless constructor
 * and then sets only the properties present in the JSON, so every initializer below doubles as the
 * default for a missing field. SlidesJsonContext at the end registers these types and many others
 * for source-generated System.Text.Json metadata with camelCase names, case-insensitive reading
 * and nulls left out on write. PresentPlan alone names its own converter, which decides its wire
 * form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RALVALIA.Engine.Third;

namespace RALVALIA.Core.Slides.Contracts {
////////////////////////////////////////////////////////////////////////////////////////////////////

/// <summary>Camera settings for a talking-head bubble.</summary>
public sealed class CameraBubbleValue {
	public bool Enabled { get; set; }
	/// <summary>
	/// Starts as an empty string rather than null, so the context's skip-null rule never drops it
	/// and it is always written.
	/// </summary>
	public string Image { get; set; } = "";
}

/// <summary>Host-owned talking-head media behavior: key, chromakey, or camera.</summary>
public sealed class MediaEditingValue {
	/// <summary>
	/// A plain string, so nothing here limits which modes arrive; whatever text the JSON carries is
	/// stored as is.
	/// </summary>
	public string Mode { get; set; } = "";
	/// <summary>
	/// Starts as a fresh ColorValue so a payload without a color still yields an object rather than
	/// null.
	/// </summary>
	public ColorValue Color { get; set; } = new();
	/// <summary>
	/// Numeric fields absent from the JSON stay 0, which cannot be told apart from an explicit
	/// zero.
	/// </summary>
	public double ChromaTolerance { get; set; }
	public double ChromaFeather { get; set; }
	/// <summary>
	/// Held as a double rather than a bool, so the JSON must supply a number here.
	/// </summary>
	public double FlipX { get; set; }
	public double ZoomCenterX { get; set; }
	public double ZoomCenterY { get; set; }
	public CameraBubbleValue Camera { get; set; } = new();
}

/// <summary>A joint keyed by cue label.</summary>
public sealed class CueValue {
	public string Label { get; set; } = "";
	/// <summary>
	/// Pre-built so a cue read without a marker still has a MarkerParams to inspect.
	/// </summary>
	public MarkerParams Marker { get; set; } = new();
	public double Line { get; set; }
}

/// <summary>Typed configuration for one build item.</summary>
public sealed class BuildValue {
	public string Type { get; set; } = "";
	/// <summary>
	/// Because initializers survive deserialization, an item whose JSON omits this field reads as
	/// "never".
	/// </summary>
	public string DisappearAt { get; set; } = "never";
	public string DisappearCue { get; set; } = "";

	/// <summary>
	/// Timing values are kept as text and are not parsed here; note this default has no unit suffix
	/// while LoopDuration and the others carry one such as "2s".
	/// </summary>
	public string MorphDuration { get; set; } = "0.6";
	public string MorphEase { get; set; } = "easeInOut";

	public string LoopDuration { get; set; } = "2s";
	public string Loop { get; set; } = "forever";

	public string ScrollFrom { get; set; } = "bottom";
	public string ScrollTo { get; set; } = "top";
	public string ScrollDuration { get; set; } = "5s";

	public string DrawDuration { get; set; } = "3s";
	/// <summary>
	/// Empty by default, unlike the other settings, which all carry a non-empty default.
	/// </summary>
	public string DrawStroke { get; set; } = "";

	public string Reaction { get; set; } = "love";

	/// <summary>
	/// Circle geometry defaults to 0 for both center and radii when absent, so a circle item
	/// without these fields has zero radius.
	/// </summary>
	public double CircleCenterX { get; set; }
	public double CircleCenterY { get; set; }
	public double CircleRadiusX { get; set; }
	public double CircleRadiusY { get; set; }
	/// <summary>
	/// A string, not a bool, so the JSON must send "true" or "false" as text; a JSON boolean
	/// literal here fails to bind to a string property.
	/// </summary>
	public string CircleClockwise { get; set; } = "true";
	public string CircleSpeed { get; set; } = "4s";
	public string CircleLoop { get; set; } = "infinite";

	/// <summary>
	/// Also a string, unlike CameraBubbleValue.Enabled, which is a bool; the two camera shapes are
	/// not interchangeable on the wire.
	/// </summary>
	public string CameraEnabled { get; set; } = "";
	public string CameraImage { get; set; } = "";
}

/// <summary>Live popup preview input.</summary>
public sealed class ComposerTitlePreviewRequest {
	/// <summary>
	/// All three inputs start as fresh objects, so a request that omits any of them still
	/// deserializes into usable defaults.
	/// </summary>
	public LookFormValue Look { get; set; } = new();
	public ThemeDefaults Theme { get; set; } = new();
	public TemplateSetField TemplateSetField { get; set; } = new();
}

/// <summary>Live heading-scale preview.</summary>
public sealed class ComposerTitlePreview {
	/// <summary>
	/// Defaults to 0 when not set.
	/// </summary>
	public double Scale { get; set; }
}

/// <summary>Full live popup preview.</summary>
public sealed class LookTitlePreview {
	public double Scale { get; set; }
	public ElementPreview Element { get; set; } = new();
}

/// <summary>Bundled look preview catalog.</summary>
public sealed class LookPreviewSet {
	public string PreviewDir { get; set; } = "";
	/// <summary>
	/// Nullable, so when no theme is present the skip-null rule leaves the property out of the
	/// output entirely instead of writing null.
	/// </summary>
	public ThemeValue? Theme { get; set; }
	public List<LookValue> Looks { get; set; } = new();
	/// <summary>
	/// Same as Theme: omitted from the JSON when null.
	/// </summary>
	public LookTitlePreview? Preview { get; set; }
}

//// Presenter Openings -- the ralvalia-presenter talking-head wrapper.

// Response to ralvalia_present_revision_plan. `timeline` is passed through as JSON to
// the presenter sidecar; its shape is the wrapper's business, not the engine's.
//
[JsonConverter(typeof(PresentPlanJsonConverter))]
public sealed class PresentPlan {
	/// <summary>
	/// Because the type names PresentPlanJsonConverter, that converter and not the context's
	/// camelCase and skip-null options decides how these members appear on the wire.
	/// </summary>
	public int Revision { get; set; }
	public int SlideViewRevision { get; set; }
	public bool Dirty { get; set; }
	public bool OpeningEligible { get; set; }
	public int Opening { get; set; }
	public int Ending { get; set; }
	public bool OpeningEnabled { get; set; }
	public bool EndingEnabled { get; set; }
	public bool OpeningInMiddle { get; set; }
	public int FirstPresentationSlide { get; set; }
	public bool OpeningAfterClick { get; set; }
	/// <summary>
	/// These three lists start empty, so a plan with no slides, builds or cues still serializes as
	/// empty collections rather than nulls.
	/// </summary>
	public List<PresentSlide> Slides { get; set; } = new();
	public List<PresentBuild> Builds { get; set; } = new();
	public List<PresentCue> Cues { get; set; } = new();
	/// <summary>
	/// Parsing "null" gives an element whose ValueKind is Null; a default JsonElement would instead
	/// have ValueKind Undefined, which a JsonElement refuses to write.
	/// </summary>
	public JsonElement Timeline { get; set; } = JsonDocument.Parse("null").RootElement;
}

/// <summary>A visible slide in a present-plan snapshot.</summary>
public sealed class PresentSlide {
	public int Index { get; set; }
	public double Advance { get; set; }
	public double Audio { get; set; }
	public double Opening { get; set; }
	public double Closing { get; set; }
	public double Automatic { get; set; }
	public double Clicked { get; set; }
	public double Duration { get; set; }
}
/// <summary>A named partial timing range.</summary>
public sealed class PresentBuild {
	public string Label { get; set; } = "";
	/// <summary>
	/// Start and End are integers, while PresentCue places its instant in fractional seconds.
	/// </summary>
	public int Start { get; set; }
	public int End { get; set; }
}

/// <summary>A named seconds instant inside a slide's explicit timing.</summary>
public sealed class PresentCue {
	public string Label { get; set; } = "";
	public int Slide { get; set; }
	public double Seconds { get; set; }
}

/// <summary>Patch payload for an element.</summary>
public sealed class ElementPatch {
	/// <summary>
	/// Geometry and opacity default to 0 when missing, so a patch cannot express "leave unchanged"
	/// through these numbers alone.
	/// </summary>
	public double X { get; set; }
	public double Y { get; set; }
	public double Width { get; set; }
	public double Height { get; set; }
	public double Rotation { get; set; }
	public double Opacity { get; set; }
	/// <summary>One exact typed property; only the value matching <see cref="Kind"/> is used.</summary>
	public MovableProperty Property { get; set; } = new();
	/// <summary>
	/// Matched against the property kind to pick which member of Property is read.
	/// </summary>
	public string Kind { get; set; } = "";
	/// <summary>
	/// Defaults to false when absent.
	/// </summary>
	public bool Clear { get; set; }
	public string Text { get; set; } = "";
	public string Format { get; set; } = "";
}

/// <summary>Typed movable guide used by add-element UI.</summary>
public sealed class MovableProperty {
	public double Value { get; set; }
	public bool Bool { get; set; }
	public double Pt { get; set; }
	public double X { get; set; }
	public double Y { get; set; }
	public double Width { get; set; }
	public double Height { get; set; }
	/// <summary>
	/// The U-prefixed box is a second rectangle alongside X, Y, Width and Height; the HasPageRect
	/// flag travels with it.
	/// </summary>
	public double UX { get; set; }
	public double UY { get; set; }
	public double UWidth { get; set; }
	public double UHeight { get; set; }
	/// <summary>
	/// These flags default to false, so a guide read without them reports no baseline, page
	/// rectangle or ink.
	/// </summary>
	public bool HasBaseline { get; set; }
	public bool HasPageRect { get; set; }
	public bool HasInk { get; set; }
	public string Kind { get; set; } = "";
	public int Index { get; set; }
	/// <summary>
	/// Color channels are four separate doubles that default to 0 each.
	/// </summary>
	public double R { get; set; }
	public double G { get; set; }
	public double B { get; set; }
	public double A { get; set; }
	public string Label { get; set; } = "";
}

// ---------------------------------------------------------------- values ------

/// <summary>A typed JSON update command.</summary>
public sealed class EditCommand {
	public int Slide { get; set; }
	/// <summary>
	/// Requests carry the revision as an int, while EditResult and RevisionResult report it as a
	/// long.
	/// </summary>
	public int Revision { get; set; }
	public string Id { get; set; } = "";
	/// <summary>
	/// Starts as a fresh patch, so a command without one carries all-zero geometry and an empty
	/// Kind.
	/// </summary>
	public ElementPatch Patch { get; set; } = new();
}

/// <summary>Result of applying one command.</summary>
public sealed class EditResult {
	public bool Changed { get; set; }
	/// <summary>
	/// Empty by default, so a result that gives no reason serializes as an empty string rather than
	/// being omitted.
	/// </summary>
	public string Reason { get; set; } = "";
	public long Revision { get; set; }
	public int Index { get; set; }
	public string Id { get; set; } = "";
}
/// <summary>Slide-scoped aggregate; <c>ids[]</c> and <c>commands[]</c> must describe the same element.</summary>
public sealed class EditApplyRequest {
	public int Slide { get; set; }
	public int Revision { get; set; }
	/// <summary>
	/// Both lists start empty; a request with neither ids nor commands still deserializes into an
	/// aggregate with zero entries.
	/// </summary>
	public List<string> Ids { get; set; } = new();
	public List<EditCommand> Commands { get; set; } = new();
}

/// <summary>Style-only element alignment request.</summary>
public sealed class MatchRunRequest {
	public string StylePath { get; set; } = "";
	public string EditPath { get; set; } = "";
	public string Template { get; set; } = "";
	/// <summary>
	/// Defaults to false when the request omits it.
	/// </summary>
	public bool IgnoreLayout { get; set; }
}

/// <summary>Document revision after a change.</summary>
public sealed class RevisionResult {
	public long Revision { get; set; }
}

// ---------------------------------------------------------------- JSON traffic

/// <summary>One slide row in an import review.</summary>
public sealed class ReviewRow {
	public int SlideIndex { get; set; }
	public string SlideId { get; set; } = "";
	public string NotesSource { get; set; } = "";
	public string State { get; set; } = "";
	public string Line { get; set; } = "";
	public string Label { get; set; } = "";
	/// <summary>
	/// Nullable, so a row with no open paragraph omits this field on write instead of emitting 0,
	/// keeping "none" distinct from paragraph 0.
	/// </summary>
	public int? OpenParagraph { get; set; }
	public bool CanReject { get; set; }
}

/// <summary>Passive backup-only review response. Every host feature remains available.</summary>
public sealed class ImportReview {
	public bool Idle { get; set; }
	public int ReviewRevision { get; set; }
	public string State { get; set; } = "";
	public string Engine { get; set; } = "";
	public string Run { get; set; } = "";
	/// <summary>
	/// Current and Total are plain integers with no relation enforced here; both read as 0 when
	/// absent.
	/// </summary>
	public int Current { get; set; }
	public int Total { get; set; }
	/// <summary>
	/// Starts empty so an idle review still has a list to enumerate.
	/// </summary>
	public List<ReviewRow> Rows { get; set; } = new();
}

// CamelCase maps SlideIndex to slideIndex on write, case-insensitive reading lets "SlideIndex" or
// "slideindex" bind too, and null-valued properties are skipped on write. The context supplies
// metadata for the types named below, so a new contract type needs its own attribute here before
// it can go through this context. The class is partial because the source generator fills in its
// body.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	PropertyNameCaseInsensitive = true,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AssetAddRequest))]
[JsonSerializable(typeof(AssetAdded))]
[JsonSerializable(typeof(AssetBytes))]
[JsonSerializable(typeof(AssetRequest))]
[JsonSerializable(typeof(BuildValue))]
[JsonSerializable(typeof(CameraBubbleValue))]
[JsonSerializable(typeof(ChartDataValue))]
[JsonSerializable(typeof(ChartSeriesValue))]
[JsonSerializable(typeof(ChipInfo))]
[JsonSerializable(typeof(ClipCopyRequest))]
[JsonSerializable(typeof(ClipCopyResult))]
[JsonSerializable(typeof(ClipExportRequest))]
[JsonSerializable(typeof(ClipExportResult))]
[JsonSerializable(typeof(ClipImportRequest))]
[JsonSerializable(typeof(ClipImportResult))]
[JsonSerializable(typeof(ClipPasteRequest))]
[JsonSerializable(typeof(ClipPasteResult))]
[JsonSerializable(typeof(ColorValue))]
[JsonSerializable(typeof(ComposerTitlePreview))]
[JsonSerializable(typeof(ComposerTitlePreviewRequest))]
[JsonSerializable(typeof(CueAnchor))]
[JsonSerializable(typeof(CueAnchorRequest))]
[JsonSerializable(typeof(CueChip))]
[JsonSerializable(typeof(CueValue))]
[JsonSerializable(typeof(DeckFromDraftsRequest))]
[JsonSerializable(typeof(DeckSummary))]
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
[JsonSerializable(typeof(DraftViolation))]
[JsonSerializable(typeof(EditApplyRequest))]
[JsonSerializable(typeof(EditCommand))]
[JsonSerializable(typeof(EditResult))]
[JsonSerializable(typeof(EditTextRun))]
[JsonSerializable(typeof(ElementPatch))]
[JsonSerializable(typeof(EmptyRequest))]
[JsonSerializable(typeof(FidelityItem))]
[JsonSerializable(typeof(FontRequest))]
[JsonSerializable(typeof(GradientStop))]
[JsonSerializable(typeof(ImageInfoRequest))]
[JsonSerializable(typeof(ImageInfoResult))]
[JsonSerializable(typeof(ImportReport))]
[JsonSerializable(typeof(ImportReview))]
[JsonSerializable(typeof(ImportReviewRequest))]
[JsonSerializable(typeof(InsetsValue))]
[JsonSerializable(typeof(LookInfo))]
[JsonSerializable(typeof(LookPreviewSet))]
[JsonSerializable(typeof(LookTitlePreview))]
[JsonSerializable(typeof(LooksApplyRequest))]
[JsonSerializable(typeof(LooksList))]
[JsonSerializable(typeof(LooksPreviews))]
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
[JsonSerializable(typeof(PresentBuild))]
[JsonSerializable(typeof(PresentCue))]
[JsonSerializable(typeof(PresentPlan))]
[JsonSerializable(typeof(PresentSlide))]
[JsonSerializable(typeof(RasterizeRequest))]
[JsonSerializable(typeof(RecordPlan))]
[JsonSerializable(typeof(RecordPlanRequest))]
[JsonSerializable(typeof(RectValue))]
[JsonSerializable(typeof(RehearsalValue))]
[JsonSerializable(typeof(ReviewRow))]
[JsonSerializable(typeof(RevisionResult))]
[JsonSerializable(typeof(SelectionMovable))]
[JsonSerializable(typeof(SelectionMovableRequest))]
[JsonSerializable(typeof(SelectionResult))]
[JsonSerializable(typeof(SelectionState))]
[JsonSerializable(typeof(SetTextModelRequest))]
[JsonSerializable(typeof(SetTextModelResult))]
[JsonSerializable(typeof(SlideCues))]
[JsonSerializable(typeof(SlideCuesRequest))]
[JsonSerializable(typeof(SlideDisplayRequest))]
[JsonSerializable(typeof(SlideDraft))]
[JsonSerializable(typeof(SlideFacts))]
[JsonSerializable(typeof(SlideFidelity))]
[JsonSerializable(typeof(SlideNeedingClick))]
[JsonSerializable(typeof(SlideSummary))]
[JsonSerializable(typeof(SlidesError))]
[JsonSerializable(typeof(SlidesErrorEnvelope))]
[JsonSerializable(typeof(SlidesInfo))]
[JsonSerializable(typeof(TalkEditRequest))]
[JsonSerializable(typeof(TalkIdeasRequest))]
[JsonSerializable(typeof(TalkIdeasResult))]
[JsonSerializable(typeof(TalkParagraph))]
[JsonSerializable(typeof(TalkParagraphRange))]
[JsonSerializable(typeof(TalkParagraphs))]
[JsonSerializable(typeof(TalkParagraphsRequest))]
[JsonSerializable(typeof(TalkProjection))]
[JsonSerializable(typeof(TalkProjectionRequest))]
[JsonSerializable(typeof(TextLayoutModel))]
[JsonSerializable(typeof(TextModel))]
[JsonSerializable(typeof(TextModelRequest))]
[JsonSerializable(typeof(TextParagraphModel))]
[JsonSerializable(typeof(ThemeDefaults))]
[JsonSerializable(typeof(TemplateSetCatalog))]
[JsonSerializable(typeof(TemplateSetInfo))]
[JsonSerializable(typeof(TemplateSetField))]
[JsonSerializable(typeof(TemplateSetLayout))]
[JsonSerializable(typeof(TemplateSetPreviewRequest))]
[JsonSerializable(typeof(WriterDraftRequest))]
[JsonSerializable(typeof(WriterDraftResult))]
public sealed partial class SlidesJsonContext : JsonSerializerContext {
}
}
