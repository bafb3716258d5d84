/*
 * Holds a data record for one piece of math to display, and a System.Text.Json context whose
 * source generator builds serialization metadata for the slide contract types at compile time. The
 * context's options set the wire format for every type it covers: camelCase property names on
 * write, case-insensitive name matching on read, and null-valued properties left out of the
 * output. Callers get JSON for these types by passing the generated context or its type info to
 * JsonSerializer. A type with no generated metadata in the context cannot be handled through it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts
{
    /// <summary>
    /// As a sealed record, equality compares every property by value, and the init-only setters
    /// mean instances are built with object initializers or changed copies are made with `with`.
    /// Because it is registered in the context below, its JSON keys are latex, plainText, omml,
    /// fontSize, fontFamily, color and inline.
    /// </summary>
    public sealed record DisplayMath
    {
        /// <summary>
        /// Starts as an empty string rather than null, so a JSON object without this key still
        /// gives a non-null value, and it is always written, even when empty.
        /// </summary>
        public string Latex { get; init; } = "";
        public string PlainText { get; init; } = "";
        /// <summary>
        /// The only nullable member. With the context's WhenWritingNull setting, a null value drops
        /// the omml key from the output entirely, while an empty Latex string is still written as
        /// "".
        /// </summary>
        public string? Omml { get; init; }
        /// <summary>
        /// There is no initializer, so a missing key leaves 0. The record does no range check, so 0
        /// or a negative size passes through unchanged.
        /// </summary>
        public double FontSize { get; init; }
        /// <summary>
        /// Empty when unset. The record does not pick any fallback font itself.
        /// </summary>
        public string FontFamily { get; init; } = "";
        public ColorValue Color { get; init; }
        /// <summary>
        /// Defaults to false when the key is missing. As a non-nullable bool it is never skipped by
        /// WhenWritingNull and always appears in the output.
        /// </summary>
        public bool Inline { get; init; }
    }

    // The options apply to all listed types at once. For example, a property named PlainText is
    // written as "plainText", but "PlainText" or "PLAINTEXT" in input still bind when reading.
    // Each JsonSerializable entry makes the generator emit metadata for that type and for the
    // types reachable through its properties. A new contract type that is passed straight to the
    // serializer needs its own entry here. The class is partial because the generator writes the
    // rest of its body.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(SlidesErrorEnvelope))]
    [JsonSerializable(typeof(SlidesInfo))]
    [JsonSerializable(typeof(SlidesError))]
    [JsonSerializable(typeof(DetailsFacts))]
    [JsonSerializable(typeof(DetailsRequest))]
    [JsonSerializable(typeof(SlideFacts))]
    [JsonSerializable(typeof(TalkProjection))]
    [JsonSerializable(typeof(TalkProjectionRequest))]
    [JsonSerializable(typeof(SlideNeedingClick))]
    [JsonSerializable(typeof(TalkParagraphs))]
    [JsonSerializable(typeof(TalkParagraphsRequest))]
    [JsonSerializable(typeof(TalkParagraphRange))]
    [JsonSerializable(typeof(TalkEditRequest))]
    [JsonSerializable(typeof(FidelityItem))]
    [JsonSerializable(typeof(TalkIdeasRequest))]
    [JsonSerializable(typeof(TalkIdeasResult))]
    [JsonSerializable(typeof(AssetBytes))]
    [JsonSerializable(typeof(AssetAddRequest))]
    [JsonSerializable(typeof(AssetAdded))]
    [JsonSerializable(typeof(AssetRequest))]
    [JsonSerializable(typeof(ImageInfoRequest))]
    [JsonSerializable(typeof(ImageInfoResult))]
    [JsonSerializable(typeof(EditApplyRequest))]
    [JsonSerializable(typeof(EditCommand))]
    [JsonSerializable(typeof(EditTextRun))]
    [JsonSerializable(typeof(ElementPatch))]
    [JsonSerializable(typeof(SelectionMovable))]
    [JsonSerializable(typeof(EditResult))]
    [JsonSerializable(typeof(MatchApplyRequest))]
    [JsonSerializable(typeof(MatchRunRequest))]
    [JsonSerializable(typeof(MatchChoice))]
    [JsonSerializable(typeof(MatchChoiceRequest))]
    [JsonSerializable(typeof(MatchLink))]
    [JsonSerializable(typeof(MatchResult))]
    [JsonSerializable(typeof(MatchChangeResult))]
    [JsonSerializable(typeof(MatchApplyResult))]
    [JsonSerializable(typeof(SlideDisplayRequest))]
    [JsonSerializable(typeof(NewDeckOptions))]
    [JsonSerializable(typeof(DisplayMath))]
    [JsonSerializable(typeof(DisplayParagraph))]
    [JsonSerializable(typeof(DisplayChart))]
    [JsonSerializable(typeof(DisplayChartSeries))]
    [JsonSerializable(typeof(DisplayRun))]
    [JsonSerializable(typeof(DisplayTable))]
    [JsonSerializable(typeof(DisplayTableCell))]
    [JsonSerializable(typeof(SlideDraft))]
    [JsonSerializable(typeof(DisplayElement))]
    [JsonSerializable(typeof(DisplayFill))]
    [JsonSerializable(typeof(DisplayStroke))]
    [JsonSerializable(typeof(DisplayShadow))]
    [JsonSerializable(typeof(DisplayText))]
    [JsonSerializable(typeof(RectValue))]
    [JsonSerializable(typeof(InsetsValue))]
    [JsonSerializable(typeof(ColorValue))]
    [JsonSerializable(typeof(GradientStop))]
    [JsonSerializable(typeof(FontRequest))]
    [JsonSerializable(typeof(MeasureTextRequest))]
    [JsonSerializable(typeof(MeasureTextResult))]
    [JsonSerializable(typeof(MeasuredLine))]
    [JsonSerializable(typeof(MeasureRun))]
    [JsonSerializable(typeof(ChipInfo))]
    [JsonSerializable(typeof(TemplateSetCatalog))]
    [JsonSerializable(typeof(TemplateSetInfo))]
    [JsonSerializable(typeof(ThemeDefaults))]
    [JsonSerializable(typeof(TemplateSetField))]
    [JsonSerializable(typeof(TemplateSetLayout))]
    [JsonSerializable(typeof(TemplateSetPreviewRequest))]
    [JsonSerializable(typeof(DisplayPdfPage))]
    [JsonSerializable(typeof(DisplayList))]
    [JsonSerializable(typeof(PictureExport))]
    [JsonSerializable(typeof(PresentCue))]
    [JsonSerializable(typeof(PresentPlan))]
    [JsonSerializable(typeof(PresentSlide))]
    [JsonSerializable(typeof(PresentBuild))]
    [JsonSerializable(typeof(RecordPlan))]
    [JsonSerializable(typeof(RecordPlanRequest))]
    [JsonSerializable(typeof(RehearsalValue))]
    [JsonSerializable(typeof(ReviewRow))]
    [JsonSerializable(typeof(SetTextModelRequest))]
    [JsonSerializable(typeof(TextModelRequest))]
    [JsonSerializable(typeof(SetTextModelResult))]
    [JsonSerializable(typeof(ChartDataValue))]
    [JsonSerializable(typeof(ChartSeriesValue))]
    [JsonSerializable(typeof(DeckFromDraftsRequest))]
    [JsonSerializable(typeof(DraftColumn))]
    [JsonSerializable(typeof(DraftPoint))]
    [JsonSerializable(typeof(DraftPreviewRequest))]
    [JsonSerializable(typeof(DraftViolation))]
    [JsonSerializable(typeof(EmptyRequest))]
    [JsonSerializable(typeof(RevisionResult))]
    [JsonSerializable(typeof(LookInfo))]
    [JsonSerializable(typeof(LookPreviewSet))]
    [JsonSerializable(typeof(LookTitlePreview))]
    [JsonSerializable(typeof(LooksApplyRequest))]
    [JsonSerializable(typeof(LooksList))]
    [JsonSerializable(typeof(LooksPreviews))]
    [JsonSerializable(typeof(PdfLinkInfo))]
    [JsonSerializable(typeof(PdfPageInfo))]
    [JsonSerializable(typeof(PdfPagesRequest))]
    [JsonSerializable(typeof(RasterizeRequest))]
    [JsonSerializable(typeof(WriterDraftRequest))]
    [JsonSerializable(typeof(WriterDraftResult))]
    [JsonSerializable(typeof(BuildValue))]
    [JsonSerializable(typeof(CameraBubbleValue))]
    [JsonSerializable(typeof(ClipCopyRequest))]
    [JsonSerializable(typeof(ClipCopyResult))]
    [JsonSerializable(typeof(ClipExportRequest))]
    [JsonSerializable(typeof(ClipExportResult))]
    [JsonSerializable(typeof(ClipImportRequest))]
    [JsonSerializable(typeof(ClipImportResult))]
    [JsonSerializable(typeof(ClipPasteRequest))]
    [JsonSerializable(typeof(ClipPasteResult))]
    [JsonSerializable(typeof(ComposerTitlePreview))]
    [JsonSerializable(typeof(ComposerTitlePreviewRequest))]
    [JsonSerializable(typeof(CueAnchor))]
    [JsonSerializable(typeof(CueAnchorRequest))]
    [JsonSerializable(typeof(CueChip))]
    [JsonSerializable(typeof(CueValue))]
    [JsonSerializable(typeof(DeckSummary))]
    [JsonSerializable(typeof(DisplayImage))]
    [JsonSerializable(typeof(DisplayPath))]
    [JsonSerializable(typeof(ImportReport))]
    [JsonSerializable(typeof(ImportReview))]
    [JsonSerializable(typeof(ImportReviewRequest))]
    [JsonSerializable(typeof(MediaEditingValue))]
    [JsonSerializable(typeof(MovableElement))]
    [JsonSerializable(typeof(SelectionMovableRequest))]
    [JsonSerializable(typeof(SelectionResult))]
    [JsonSerializable(typeof(SelectionState))]
    [JsonSerializable(typeof(SlideCues))]
    [JsonSerializable(typeof(SlideCuesRequest))]
    [JsonSerializable(typeof(SlideFidelity))]
    [JsonSerializable(typeof(SlideSummary))]
    [JsonSerializable(typeof(TalkParagraph))]
    [JsonSerializable(typeof(TextLayoutModel))]
    [JsonSerializable(typeof(TextModel))]
    [JsonSerializable(typeof(TextParagraphModel))]
    public sealed partial class SlidesJsonContext : JsonSerializerContext;
}
