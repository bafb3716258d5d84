/*
 * Defines the request and response records that Slides command handlers pass over IPC, along with
 * the serializer context that holds their generated JSON metadata. A handler reads a request
 * record, often addressed by a DeckId plus an index or element id, and returns a result record
 * written through the same context, so both ends share one set of options. Those options write
 * camelCase names, match names without regard to case when reading, and drop any property whose
 * value is null. Records reached only through another record's properties, such as SlideDisplay
 * inside EditResult, are serialized as part of that parent. Most list properties default to empty
 * so that a key missing from incoming JSON leaves an empty list rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

// The Slides IPC contract: the request/response payload records the command
// handlers exchange. Every record serializes through SlidesJsonContext source
// generation - no runtime reflection on the IPC hot path.

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
public sealed partial class SlidesJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Wraps a SlidesError under the single key "slidesError", the camelCase form of the property name.
/// The property has no initializer, so an envelope built without it serializes to an empty object
/// because the null is dropped.
/// </summary>
public sealed record SlidesErrorEnvelope
{
    /// <summary>
    /// Uses set rather than init, so the error can be assigned after the envelope is constructed.
    /// </summary>
    public SlidesError SlidesError { get; set; }
}

public sealed record SlidesError
{
    /// <summary>
    /// Category is omitted from the JSON when null. Message has no initializer, so it is also null
    /// and omitted until a caller sets it: the ignore rule checks the runtime value, not the
    /// nullable annotation.
    /// </summary>
    public string? Category { get; init; }

    public string Message { get; init; }
}

/// <summary>
/// Record equality compares the three list properties by reference, so two summaries read from
/// identical JSON are not equal. Compare contents explicitly where that matters. The uint fields
/// make a negative JSON number fail deserialization.
/// </summary>
public sealed record DeckSummary
{
    public string Path { get; init; }

    public string Format { get; init; }

    public string RonVersion { get; init; }

    public string RalvaliaVersion { get; init; }

    public string Guid { get; init; }

    public uint OpenIndex { get; init; }

    public string Title { get; init; }

    public string Theme { get; init; }

    public string Build { get; init; }

    public uint SlideCount { get; init; }

    /// <summary>
    /// A missing "slides" key leaves this empty list in place. An explicit JSON null replaces it
    /// with null, so an empty default does not rule out a null after reading.
    /// </summary>
    public IReadOnlyList<SlideSummary> Slides { get; init; } = [];

    public IReadOnlyList<DraftViolation> Violations { get; init; } = [];

    public IReadOnlyList<FidelityItem> Fidelity { get; init; } = [];
}

/// <summary>
/// Label, Style and Build have no initializer and are dropped when null, just like the three
/// nullable strings at the end. The ignore rule applies to any null reference, not only those
/// declared nullable.
/// </summary>
public sealed record SlideSummary
{
    public uint Index { get; init; }

    public string Label { get; init; }

    public string Style { get; init; }

    public string Build { get; init; }

    public bool Locked { get; init; }

    public IReadOnlyList<string> Elements { get; init; } = [];

    public string? PlaceholderFills { get; init; }

    public string? TextSizes { get; init; }

    public string? Background { get; init; }
}

/// <summary>
/// Index is a uint with no initializer, so a request without an "index" key addresses 0 instead of
/// failing.
/// </summary>
public sealed record SlideDisplayRequest
{
    public string DeckId { get; init; }

    public uint Index { get; init; }
}

/// <summary>
/// Serialized as the Display property of EditResult, TemplateSetField, TemplateSetLayout and
/// TextLayoutModel.
/// </summary>
public sealed record SlideDisplay
{
    public double Width { get; init; }

    public double Height { get; init; }

    public string Bg { get; init; }

    public IReadOnlyList<DisplayElement> Elements { get; init; } = [];

    /// <summary>
    /// Written under the key "zOrder" by the camelCase policy. Because the items are uint, a
    /// negative number in incoming JSON throws during deserialization rather than being clamped.
    /// </summary>
    public IReadOnlyList<uint> ZOrder { get; init; } = [];
}

/// <summary>
/// Carries only Kind and Id. DisplayText and DisplayImage are separate records rather than
/// subclasses, and no derived-type attributes appear here, so a list of DisplayElement round-trips
/// just these two fields.
/// </summary>
public sealed record DisplayElement
{
    public string Kind { get; init; }

    public string Id { get; init; }
}

/// <summary>
/// Holds both W, a double written as "w", and Width, a string written as "width". The keys differ
/// even under case-insensitive reading, so each binds to its own property.
/// </summary>
public sealed record DisplayText
{
    public string Id { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }

    public string Align { get; init; }

    public string VAlign { get; init; }

    public double LineSpacing { get; init; }

    public string ListStyle { get; init; }

    public string Path { get; init; }

    public string Font { get; init; }

    public string Width { get; init; }

    public string Rotate { get; init; }

    public IReadOnlyList<int> IndentLevels { get; init; } = [];

    /// <summary>
    /// Each DisplayParagraph carries its own Align, ListStyle and IndentLevel alongside the
    /// box-level values above.
    /// </summary>
    public IReadOnlyList<DisplayParagraph> Paragraphs { get; init; } = [];

    public IReadOnlyList<string> Tags { get; init; } = [];

    public string? Fill { get; init; }

    public string? Stroke { get; init; }
}

public sealed record DisplayParagraph
{
    public IReadOnlyList<DisplayRun> Runs { get; init; } = [];

    public string Align { get; init; }

    public string ListStyle { get; init; }

    public int IndentLevel { get; init; }

    public string? Rule { get; init; }

    public string? VAlign { get; init; }
}

/// <summary>
/// Size is a double. Under the default strict number handling, a quoted number such as "12" fails
/// to bind, and a NaN or infinite size cannot be written.
/// </summary>
public sealed record DisplayRun
{
    public string Text { get; init; }

    public string Font { get; init; }

    public double Size { get; init; }

    public string Color { get; init; }

    public bool Bold { get; init; }

    public bool Italic { get; init; }

    /// <summary>
    /// Omitted when null, so a run without a link serializes with no "link" key.
    /// </summary>
    public string? Link { get; init; }
}

/// <summary>
/// Bytes is a string, unlike the byte[] fields of AssetAddRequest and ImageInfoRequest, so the
/// serializer passes it through unchanged with no Base64 step of its own.
/// </summary>
public sealed record DisplayImage
{
    public string Id { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }

    public string Bytes { get; init; }
}

public sealed record AssetAddRequest
{
    public string DeckId { get; init; }

    /// <summary>
    /// System.Text.Json writes a byte[] as one Base64 string and reads it back the same way, so
    /// "bytes" travels as text rather than as an array of numbers.
    /// </summary>
    public byte[] Bytes { get; init; }

    public string MediaType { get; init; }
}

public sealed record AssetAdded
{
    public string Id { get; init; }

    public string MediaType { get; init; }

    /// <summary>
    /// Size is a ulong, so values above uint.MaxValue fit. A negative or fractional JSON number
    /// fails deserialization.
    /// </summary>
    public ulong Size { get; init; }

    public string Dim { get; init; }

    public bool New { get; init; }
}

public sealed record AssetRequest
{
    public string DeckId { get; init; }

    public string Id { get; init; }
}

public sealed record AssetBytes
{
    public string Id { get; init; }

    public string MediaType { get; init; }

    public string Bytes { get; init; }
}

/// <summary>
/// Bytes travels as Base64 in the same way as AssetAddRequest.Bytes. Ext is a plain string.
/// </summary>
public sealed record ImageInfoRequest
{
    public string Ext { get; init; }

    public byte[] Bytes { get; init; }
}

public sealed record ImageInfoResult
{
    public bool Rejected { get; init; }

    public string Message { get; init; }
}

public sealed record PdfPagesRequest
{
    public string DeckId { get; init; }

    public string Id { get; init; }
}

public sealed record PdfPageInfo
{
    public int Page { get; init; }

    public double Width { get; init; }

    public double Height { get; init; }

    public string? Text { get; init; }

    /// <summary>
    /// Links is nullable with no initializer, unlike most lists here. A page without links omits
    /// the key entirely instead of sending an empty array.
    /// </summary>
    public IReadOnlyList<PdfLinkInfo>? Links { get; init; }
}

public sealed record PdfLinkInfo
{
    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }

    public string Uri { get; init; }
}

/// <summary>
/// Page is a signed int and TargetW and TargetH are doubles. The record itself places no bounds on
/// them.
/// </summary>
public sealed record RasterizeRequest
{
    public string DeckId { get; init; }

    public string Id { get; init; }

    public int Page { get; init; }

    public double TargetW { get; init; }

    public double TargetH { get; init; }
}

/// <summary>
/// Every string is nullable and dropped when null, so a default instance serializes to
/// {"autoSelect":false}. The bool is a value type and is always written.
/// </summary>
public sealed record NewDeckOptions
{
    public string? Path { get; set; }

    public string? Title { get; set; }

    public string? Theme { get; set; }

    public string? Build { get; set; }

    public string? NarrationFolder { get; set; }

    public bool AutoSelect { get; set; }
}

/// <summary>
/// All properties use set, so a command can be filled in field by field. Verb is the only one
/// declared non-nullable, yet it is still null until assigned.
/// </summary>
public sealed record EditCommand
{
    public string Verb { get; set; }

    public string? Element { get; set; }

    public string? Style { get; set; }

    public string? Region { get; set; }

    /// <summary>
    /// An int? that is omitted when null. A JSON number with a fractional part fails to bind.
    /// </summary>
    public int? Slide { get; set; }

    public string? Kind { get; set; }

    public string? After { get; set; }

    public string? Rest { get; set; }

    public string? Attrs { get; set; }

    public string? Text { get; set; }

    public string? Font { get; set; }

    public string? Bullets { get; set; }

    public string? Level { get; set; }

    /// <summary>
    /// LookInfo's three strings are all nullable, so an empty LookInfo serializes as {}.
    /// </summary>
    public LookInfo? Look { get; set; }

    public string? Move { get; set; }
}

public sealed record LookInfo
{
    public string? Name { get; set; }

    public string? SlideIndex { get; set; }

    public string? Well { get; set; }
}

public sealed record EditApplyRequest
{
    public string DeckId { get; set; }

    public string IntentToken { get; set; }

    /// <summary>
    /// Starts as a fresh EditCommand, so a request without an "edit" key still yields a non-null
    /// command whose Verb is null. An explicit "edit": null replaces it with null.
    /// </summary>
    public EditCommand Edit { get; set; } = new();
}

public sealed record EditResult
{
    public SlideDisplay Display { get; set; }

    public string Before { get; set; }

    public string After { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}

/// <summary>
/// Shares DeckSummary's scalar fields but replaces Path and Guid with DeckId, drops the three
/// lists, and uses set accessors.
/// </summary>
public sealed record RevisionResult
{
    public string DeckId { get; set; }

    public string Format { get; set; }

    public string RonVersion { get; set; }

    public string RalvaliaVersion { get; set; }

    public uint OpenIndex { get; set; }

    public string Title { get; set; }

    public string Theme { get; set; }

    public string Build { get; set; }

    public uint SlideCount { get; set; }
}

public sealed record TalkParagraphs
{
    /// <summary>
    /// Has no initializer, so a missing key leaves it null rather than empty. Ranges and Marks
    /// below behave the same way.
    /// </summary>
    public IReadOnlyList<TalkParagraph> Paragraphs { get; init; }
}

public sealed record TalkParagraph
{
    public string Text { get; init; }

    public IReadOnlyList<TalkParagraphRange> Ranges { get; init; }
}

public sealed record TalkParagraphRange
{
    /// <summary>
    /// Start and End are uint. A negative value fails deserialization, and the record does not
    /// enforce any ordering between the two.
    /// </summary>
    public uint Start { get; init; }

    public uint End { get; init; }

    public IReadOnlyList<string> Marks { get; init; }

    public string? LinkUri { get; init; }
}

public sealed record ThemeDefaults
{
    public uint Index { get; init; }

    public string? Style { get; init; }

    public string? NewDefaults { get; init; }

    public IReadOnlyList<string> Styles { get; init; } = [];

    public IReadOnlyList<string> Themes { get; init; } = [];
}

/// <summary>
/// Providers, Id and Start are nullable and dropped from the JSON when left null. DeckId is the
/// only field always expected.
/// </summary>
public sealed record TemplateSetPreviewRequest
{
    public string DeckId { get; init; }

    public string? Providers { get; init; }

    public uint? Id { get; init; }

    public uint? Start { get; init; }
}

public sealed record TemplateSetField
{
    public uint Index { get; init; }

    /// <summary>
    /// Given is a list of strings here but a single string in TemplateSetLayout, so the two "given"
    /// keys do not share a shape.
    /// </summary>
    public IReadOnlyList<string> Given { get; init; } = [];

    public SlideDisplay Display { get; init; }
}

public sealed record TemplateSetLayout
{
    public string Section { get; init; }

    public IReadOnlyList<string> Slides { get; init; } = [];

    public string Given { get; init; }

    public SlideDisplay Display { get; init; }
}

public sealed record TemplateSetInfo
{
    public IReadOnlyList<TemplateSetLayout> Layouts { get; init; } = [];
}

public sealed record TemplateSetCatalog
{
    public string Name { get; init; }

    public bool Errs { get; init; }

    public IReadOnlyList<string> Winds { get; init; } = [];

    public IReadOnlyList<string> Owned { get; init; } = [];
}

/// <summary>
/// Wells reuses ReviewRow, the same row type that ImportReview lists under Rows.
/// </summary>
public sealed record SlideFacts
{
    public uint Index { get; init; }

    public string Style { get; init; }

    public bool Locked { get; init; }

    public IReadOnlyList<ReviewRow> Wells { get; init; } = [];

    public IReadOnlyList<string> NoCue { get; init; } = [];

    public IReadOnlyList<string> Used { get; init; } = [];
}

public sealed record ReviewRow
{
    /// <summary>
    /// PickOptions and Label are nullable and dropped when null. Locked is a bool and is always
    /// written.
    /// </summary>
    public string? PickOptions { get; init; }
    public string Well { get; init; }

    public string State { get; init; }

    public bool Locked { get; init; }

    public string? Label { get; init; }
}

public sealed record DraftViolation
{
    public string Slide { get; init; }

    public string Kind { get; init; }

    public string Message { get; init; }
}

public sealed record FidelityItem
{
    public string Kind { get; init; }

    public string Text { get; init; }
}

/// <summary>
/// Holds EditTextRun values both per paragraph and as a flat list. Neither list has a default, so
/// either can arrive null.
/// </summary>
public sealed record TextModel
{
    public IReadOnlyList<TextParagraphModel> Paragraphs { get; init; }
    public IReadOnlyList<EditTextRun> Runs { get; init; }
}

public sealed record TextParagraphModel
{
    public IReadOnlyList<EditTextRun> Runs { get; init; }
}

/// <summary>
/// Runs and ListLevels are mutable List instances rather than read-only views. Every field except
/// Id is nullable and omitted when null.
/// </summary>
public sealed record SetTextModelRequest
{
    public string Id { get; set; }

    public string? Text { get; set; }

    public List<EditTextRun>? Runs { get; set; }

    public string? Alignment { get; set; }

    public string? VerticalAlignment { get; set; }

    public string? ListStyle { get; set; }

    public List<int>? ListLevels { get; set; }

    public string? ActionName { get; set; }
}

public sealed record SetTextModelResult
{
    public string Bytes { get; set; }

    public bool Demoted { get; set; }
}

public sealed record LookTitlePreview
{
    /// <summary>
    /// Title nests further LookTitlePreview values, so the JSON is recursive. The options set no
    /// MaxDepth, so the default limit of 64 applies, and deeper nesting fails on both read and
    /// write.
    /// </summary>
    public IReadOnlyList<LookTitlePreview> Title { get; init; }

    public uint Size { get; init; }

    public uint Starred { get; init; }
}

public sealed record LooksList
{
    public IReadOnlyList<string> Title { get; init; }

    /// <summary>
    /// IReadOnlyList&lt;byte&gt; is not byte[], so each byte list is written as a JSON array of
    /// numbers rather than Base64. Rows nests three arrays deep, and any element above 255 fails to
    /// read.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<byte>> Header { get; init; }

    public string Alignment { get; init; }

    public IReadOnlyList<IReadOnlyList<IReadOnlyList<byte>>> Rows { get; init; }

    public IReadOnlyList<string> SeriesNames { get; init; }

    public string SeriesValues { get; init; }
}

/// <summary>
/// Both fields are nullable, so an empty choice serializes to {}.
/// </summary>
public sealed record MatchChoice
{
    public string? Label { get; init; }
    public string? Note { get; init; }
}


public sealed record TextLayoutModel
{
    public SlideDisplay Display { get; init; }
}

public sealed record TalkEditRequest
{
    public string DeckId { get; init; }

    public uint Slide { get; init; }

    public string Text { get; init; }

    /// <summary>
    /// IntentToken is nullable here, while EditApplyRequest declares its own as non-nullable.
    /// </summary>
    public string? IntentToken { get; init; }
}

public sealed record TalkIdeasRequest
{
    public bool Expand { get; init; }

    public string Current { get; init; }

    /// <summary>
    /// Min, Max, Start and End are uint and become 0 when their keys are absent.
    /// </summary>
    public uint Min { get; init; }

    public uint Max { get; init; }

    public bool Idea { get; init; }

    public uint Start { get; init; }

    public uint End { get; init; }

    public string Scope { get; init; }

    public string? Request { get; init; }
}

public sealed record TalkIdeasResult
{
    public IReadOnlyList<string> Stubs { get; init; }

    /// <summary>
    /// N is a uint? that is omitted when null. Stubs has no default and arrives null if its key is
    /// missing.
    /// </summary>
    public uint? N { get; init; }
}

public sealed record DraftPreviewRequest
{
    public string DeckId { get; init; }

    public string Script { get; init; }

    public string? Mode { get; init; }

    public uint? Index { get; init; }

    /// <summary>
    /// Variant and Style are non-nullable uint, so leaving them out yields 0, whereas Index and N
    /// are uint? and stay null when absent.
    /// </summary>
    public uint Variant { get; init; }

    public uint Style { get; init; }

    public string? Focus { get; init; }

    public bool? Idea { get; init; }

    public uint? N { get; init; }
}

public sealed record DraftPoint
{
    public string Heading { get; init; }

    public string Detail { get; init; }

    public string Mode { get; init; }
}

public sealed record DraftColumn
{
    public string Heading { get; init; }

    public IReadOnlyList<DraftPoint> Body { get; init; } = [];
}

public sealed record PictureExport
{
    public string IntentToken { get; init; }

    public IReadOnlyList<SelectionMovable> Movables { get; init; } = [];
}

/// <summary>
/// Has the same five fields as MovableElement but is a separate record type. Record equality checks
/// the runtime type, so an ElementPatch never equals a MovableElement holding the same values.
/// </summary>
public sealed record ElementPatch
{
    public string Id { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }
}

public sealed record MeasureTextResult
{
    public IReadOnlyList<MeasureRun> Runs { get; init; } = [];
}

public sealed record MeasureRun
{
    public double Width { get; init; }
}

/// <summary>
/// Size and Bold are value types and are written even at 0 and false. The strings are dropped when
/// null.
/// </summary>
public sealed record MeasureTextRequest
{
    public string Text { get; init; }

    public double Size { get; init; }

    public bool Bold { get; init; }

    public string Font { get; init; }

    public string Path { get; init; }
}

public sealed record ChartSeriesValue
{
    public string Name { get; init; }

    public double Value { get; init; }
}

/// <summary>
/// Labels is a single string, while Series holds one name and value pair per entry.
/// </summary>
public sealed record ChartDataValue
{
    public string Labels { get; init; }

    public IReadOnlyList<ChartSeriesValue> Series { get; init; } = [];
}

public sealed record PresentCue
{
    public IReadOnlyList<PresentSlide> Slides { get; init; } = [];
}

public sealed record PresentSlide
{
    public string Behavior { get; init; }

    public string? Next { get; init; }
}

/// <summary>
/// Builds nest three levels: PresentBuild holds cues, each cue holds slides, and each slide has a
/// Behavior plus an optional Next that is dropped when null.
/// </summary>
public sealed record PresentBuild
{
    public IReadOnlyList<PresentCue> Cues { get; init; } = [];
}

public sealed record PresentPlan
{
    public IReadOnlyList<string> Ids { get; init; } = [];

    public IReadOnlyList<string> Cues { get; init; } = [];
}

/// <summary>
/// Has the same two string lists as PresentPlan but is a distinct type. JSON written from either
/// one binds to both.
/// </summary>
public sealed record RecordPlan
{
    public IReadOnlyList<string> Ids { get; init; } = [];

    public IReadOnlyList<string> Cues { get; init; } = [];
}

/// <summary>
/// All five strings are nullable, so a request with none set serializes to {}. Date and time values
/// travel as strings and are not parsed here.
/// </summary>
public sealed record RecordPlanRequest
{
    public string? RehearsalDate { get; init; }

    public string? SessionId { get; init; }

    public string? OriginatingMachine { get; init; }

    public string? Performer { get; init; }

    public string? RehearsedAt { get; init; }
}

public sealed record DetailsRequest
{
    public string DeckId { get; init; }

    public uint Slide { get; init; }

    public bool Started { get; init; }
}

public sealed record DetailsFacts
{
    public IReadOnlyList<ChipInfo> Chips { get; init; } = [];

    public IReadOnlyList<CueChip> Cues { get; init; } = [];
}

public sealed record CueChip
{
    public uint Position { get; init; }

    public uint Slide { get; init; }

    public string Focus { get; init; }

    /// <summary>
    /// Show and Hold have no default, unlike SlideCues.Show, so they can arrive null.
    /// </summary>
    public IReadOnlyList<string> Show { get; init; }

    public IReadOnlyList<string> Hold { get; init; }
}

public sealed record CueValue
{
    public uint Index { get; init; }

    public IReadOnlyList<uint> Cues { get; init; } = [];
}

public sealed record CueAnchorRequest
{
    public string DeckId { get; init; }

    public uint Slide { get; init; }

    public string Element { get; init; }

    public double X { get; init; }

    public double Y { get; init; }
}

public sealed record CueAnchor
{
    public string Template { get; init; }

    public IReadOnlyList<CueValue> Examples { get; init; } = [];
}

public sealed record MovableElement
{
    public string Id { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }
}

public sealed record SelectionMovable
{
    public string Id { get; init; }

    public double RunBoxW { get; init; }

    public double FitW { get; init; }

    public double FitH { get; init; }
}

/// <summary>
/// Horizontal and Vertical are nullable and dropped when null. Corners defaults to an empty list.
/// </summary>
public sealed record SelectionResult
{
    public string? SlideId { get; init; }

    public string? ValueId { get; init; }

    public uint SlideIndex { get; init; }

    public double DriftRight { get; init; }

    public double DriftUp { get; init; }

    public IReadOnlyList<RectValue> Corners { get; init; } = [];

    public RectValue? Horizontal { get; init; }

    public RectValue? Vertical { get; init; }
}

/// <summary>
/// All four properties are nullable, so an empty state serializes to {}. Value reuses the
/// TalkProjectionRequest type and ResetMath reuses MathEditingValue.
/// </summary>
public sealed record SelectionState
{
    public string? SlideId { get; init; }

    public SelectionMovable? Movable { get; init; }

    public TalkProjectionRequest? Value { get; init; }

    public MathEditingValue? ResetMath { get; init; }
}

public sealed record SelectionMovableRequest
{
    public string DeckId { get; init; }

    public string Kind { get; init; }

    public string Id { get; init; }
}

public sealed record SlidesInfo
{
    public bool Errs { get; init; }

    public string? Pdf { get; init; }

    public string Cache { get; init; }

    public string Folder { get; init; }
}

public sealed record TalkProjection
{
    /// <summary>
    /// Reuses TalkEditRequest as its element type, so each value carries DeckId, Slide, Text and an
    /// optional IntentToken.
    /// </summary>
    public IReadOnlyList<TalkEditRequest> Values { get; init; } = [];
}

public sealed record ComposerTitlePreviewRequest
{
    public string TemplateSet { get; init; }

    /// <summary>
    /// A bool? has three states: null, which is dropped from the JSON, true and false.
    /// </summary>
    public bool? MergeCues { get; init; }
}

public sealed record ComposerTitlePreview
{
    public string Text { get; init; }

    public string? Cue { get; init; }
}

public sealed record SlideCuesRequest
{
    public string DeckId { get; init; }

    public uint Index { get; init; }
}

public sealed record SlideCues
{
    public string Focus { get; init; }

    public IReadOnlyList<string> Show { get; init; } = [];
}

/// <summary>
/// RotatedW and RotatedH are separate fields from W and H. The record does not compute either pair
/// from the other.
/// </summary>
public sealed record RectValue
{
    public double RotatedW { get; init; }

    public double RotatedH { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }
}

public sealed record SlideNeedingClick
{
    public uint Slide { get; init; }

    public string Tag { get; init; }

    public string Click { get; init; }
}

public sealed record RehearsalValue
{
    public string Body { get; init; }

    public IReadOnlyList<SlideNeedingClick> NeedsClick { get; init; } = [];
}

/// <summary>
/// AllowFallback is false when its key is absent and is always written.
/// </summary>
public sealed record FontRequest
{
    public string Path { get; init; }

    public bool AllowFallback { get; init; }
}

/// <summary>
/// Every property is nullable, so an empty set serializes to {}. It mixes LookTitlePreview and
/// LooksList entries.
/// </summary>
public sealed record LookPreviewSet
{
    public string? SectionHeroPath { get; init; }
    public LookTitlePreview? SlideHero { get; init; }
    public LooksList? FullDeck { get; init; }
    public LookTitlePreview? SectionTitle { get; init; }
    public LookTitlePreview? CurrentSlide { get; init; }
    public LooksList? Service { get; init; }
}

public sealed record LooksApplyRequest
{
    public string DeckId { get; init; }

    public uint? Index { get; init; }

    /// <summary>
    /// Uses set and has no initializer, so it is null unless supplied and dropped on write.
    /// </summary>
    public MatchChoiceRequest Override { get; set; }
}

public sealed record MatchChoiceRequest
{
    public string Id { get; set; }

    public string? Kind { get; set; }
}

public sealed record MatchRunRequest
{
    public string DeckId { get; set; }

    /// <summary>
    /// Slide is a string here, not the uint used by most other requests.
    /// </summary>
    public string Slide { get; set; }
}

public sealed record MatchResult
{
    public IReadOnlyList<MatchLink> Links { get; init; } = [];
}

public sealed record MatchLink
{
    public string File { get; init; }

    public string? Title { get; init; }

    /// <summary>
    /// Starts as true, so a link whose JSON lacks "needs" reads as true, and only an explicit false
    /// clears it. Because true is not null, it is always written.
    /// </summary>
    public bool Needs { get; init; } = true;

    public IReadOnlyList<MatchChoice> Choices { get; init; } = [];

    public string? Slug { get; init; }

    public string? Reason { get; init; }

    public IReadOnlyList<string> ConsidUses { get; init; } = [];

    /// <summary>
    /// Uses set, unlike the init properties around it, so it can be changed on an existing link.
    /// </summary>
    public bool NotMatch { get; set; }
}

public sealed record MatchApplyRequest
{
    public string DeckId { get; set; }

    public string Action { get; set; }
}

public sealed record MatchApplyResult
{
    public IReadOnlyList<string> Committed { get; init; } = [];

    /// <summary>
    /// Ready is a uint count that sits alongside three string lists.
    /// </summary>
    public uint Ready { get; init; }

    public IReadOnlyList<string> Parked { get; init; } = [];

    public IReadOnlyList<string> Confirms { get; init; } = [];
}

public sealed record MatchChangeResult
{
    public string LinkId { get; set; }

    public string DocPath { get; set; }
}

public sealed record ImportReviewRequest
{
    public string DeckId { get; set; }
}

public sealed record ImportReport
{
    /// <summary>
    /// Both lists use set and default to empty.
    /// </summary>
    public IReadOnlyList<string> Lines { get; set; } = [];

    public IReadOnlyList<FidelityItem> Items { get; set; } = [];
}

public sealed record WriterDraftRequest
{
    public string Script { get; set; }
}

public sealed record WriterDraftResult
{
    public string IntentToken { get; init; }

    public string SuggestedName { get; init; }

    public IReadOnlyList<DraftPoint> Points { get; init; } = [];

    public IReadOnlyList<DraftViolation> Violations { get; init; } = [];

    public IReadOnlyList<uint> PoolSizes { get; init; } = [];

    /// <summary>
    /// Fidelity is a single nullable string here, whereas DeckSummary carries a list of
    /// FidelityItem.
    /// </summary>
    public string? Fidelity { get; init; }
}

public sealed record ImportReview
{
    public uint Files { get; init; }

    public string Title { get; init; }

    public string Qualities { get; init; }

    public IReadOnlyList<ReviewRow> Rows { get; init; } = [];

    public IReadOnlyList<string> Badges { get; init; } = [];
}

public sealed record BuildValue
{
    public string Name { get; init; }
}

/// <summary>
/// Both previews are nullable, so an empty instance serializes to {}.
/// </summary>
public sealed record LooksPreviews
{
    public LooksList? SectionTitle { get; init; }

    public LooksList? CurrentSlide { get; init; }
}
