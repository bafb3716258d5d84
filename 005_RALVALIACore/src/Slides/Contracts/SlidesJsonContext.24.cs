#pragma warning disable CS0618

using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Contracts
{
    /// <summary>
    /// Source-generated JSON serializer context for the RALVALIA.Core slides
    /// contract types.
    ///
    /// <para><c>PropertyNamingPolicy = CamelCase</c> +
    /// <c>DefaultIgnoreCondition = WhenWritingNull</c>: TextModel puts
    /// <c>SlideIndex</c> on the wire as <c>slideIndex</c>, null fields are
    /// skipped on write, and property names are matched case-insensitively
    /// on read. Callers that need the default System.Text.Json semantics
    /// (PascalCase, write-null) should NOT use this context.</para>
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true)]
    // The TextModel family.
    [JsonSerializable(typeof(TextModel))]
    [JsonSerializable(typeof(TextParagraphModel))]
    [JsonSerializable(typeof(TextLayoutModel))]
    [JsonSerializable(typeof(EditTextRun))]
    [JsonSerializable(typeof(ThemeDefaults))]
    // RectValue is the frame of a TextModel.
    [JsonSerializable(typeof(RectValue))]
    // Slides responses.
    [JsonSerializable(typeof(SlideSummary))]
    [JsonSerializable(typeof(SlidesInfo))]
    [JsonSerializable(typeof(DeckSummary))]
    [JsonSerializable(typeof(SlidesError))]
    [JsonSerializable(typeof(SlidesErrorEnvelope))]
    [JsonSerializable(typeof(ReviewRow))]
    [JsonSerializable(typeof(ImportReview))]
    // Request and result shapes.
    [JsonSerializable(typeof(DraftPreviewRequest))]
    [JsonSerializable(typeof(WriterDraftRequest))]
    [JsonSerializable(typeof(SlideCuesRequest))]
    [JsonSerializable(typeof(WriterDraftResult))]
    [JsonSerializable(typeof(EditApplyRequest))]
    [JsonSerializable(typeof(EditResult))]
    [JsonSerializable(typeof(EditCommand))]
    [JsonSerializable(typeof(ElementPatch))]
    [JsonSerializable(typeof(AssetAdded))]
    [JsonSerializable(typeof(ColorValue))]
    [JsonSerializable(typeof(ChartDataValue))]
    [JsonSerializable(typeof(ChartSeriesValue))]
    [JsonSerializable(typeof(CameraBubbleValue))]
    [JsonSerializable(typeof(InsetsValue))]
    [JsonSerializable(typeof(FontRequest))]
    [JsonSerializable(typeof(CueAnchor))]
    [JsonSerializable(typeof(CueAnchorRequest))]
    [JsonSerializable(typeof(CueChip))]
    [JsonSerializable(typeof(CueValue))]
    [JsonSerializable(typeof(PresentBuild))]
    [JsonSerializable(typeof(PresentCue))]
    [JsonSerializable(typeof(PresentPlan))]
    [JsonSerializable(typeof(PresentSlide))]
    [JsonSerializable(typeof(RecordPlan))]
    [JsonSerializable(typeof(RecordPlanRequest))]
    [JsonSerializable(typeof(SetTextModelRequest))]
    [JsonSerializable(typeof(SetTextModelResult))]
    [JsonSerializable(typeof(TextModelRequest))]
    // Selection, details and match shapes.
    [JsonSerializable(typeof(SelectionState))]
    [JsonSerializable(typeof(SelectionResult))]
    [JsonSerializable(typeof(SelectionMovable))]
    [JsonSerializable(typeof(MovableElement))]
    [JsonSerializable(typeof(DetailsFacts))]
    [JsonSerializable(typeof(AssetRequest))]
    [JsonSerializable(typeof(AssetAddRequest))]
    [JsonSerializable(typeof(ImageInfoRequest))]
    [JsonSerializable(typeof(ImageInfoResult))]
    [JsonSerializable(typeof(SelectionMovableRequest))]
    [JsonSerializable(typeof(EmptyRequest))]
    [JsonSerializable(typeof(DetailsRequest))]
    [JsonSerializable(typeof(MatchRunRequest))]
    [JsonSerializable(typeof(MatchApplyRequest))]
    [JsonSerializable(typeof(MatchChoiceRequest))]
    [JsonSerializable(typeof(MatchChoice))]
    [JsonSerializable(typeof(MatchApplyResult))]
    [JsonSerializable(typeof(MatchChangeResult))]
    [JsonSerializable(typeof(MatchResult))]
    [JsonSerializable(typeof(MatchLink))]
    [JsonSerializable(typeof(TalkIdeasRequest))]
    [JsonSerializable(typeof(TalkEditRequest))]
    [JsonSerializable(typeof(DeckFromDraftsRequest))]
    [JsonSerializable(typeof(TalkIdeasResult))]
    [JsonSerializable(typeof(TalkProjection))]
    // Templates and title previews.
    [JsonSerializable(typeof(TemplateSetCatalog))]
    [JsonSerializable(typeof(TemplateSetInfo))]
    [JsonSerializable(typeof(TemplateSetField))]
    [JsonSerializable(typeof(TemplateSetLayout))]
    [JsonSerializable(typeof(TemplateSetPreviewRequest))]
    [JsonSerializable(typeof(ComposerTitlePreview))]
    [JsonSerializable(typeof(ComposerTitlePreviewRequest))]
    // Looks.
    [JsonSerializable(typeof(LookTitlePreview))]
    [JsonSerializable(typeof(LooksApplyRequest))]
    [JsonSerializable(typeof(LooksList))]
    [JsonSerializable(typeof(LookInfo))]
    [JsonSerializable(typeof(LooksPreviews))]
    [JsonSerializable(typeof(LookPreviewSet))]
    // Text measurement.
    [JsonSerializable(typeof(MeasureTextRequest))]
    [JsonSerializable(typeof(MeasureTextResult))]
    [JsonSerializable(typeof(MeasureRun))]
    [JsonSerializable(typeof(MeasuredLine))]
    // PDF import.
    [JsonSerializable(typeof(PdfPagesRequest))]
    [JsonSerializable(typeof(PdfPageInfo))]
    [JsonSerializable(typeof(PdfLinkInfo))]
    [JsonSerializable(typeof(RasterizeRequest))]
    [JsonSerializable(typeof(ImportReport))]
    [JsonSerializable(typeof(ImportReviewRequest))]
    [JsonSerializable(typeof(FidelityItem))]
    [JsonSerializable(typeof(SlideFidelity))]
    // Drafts.
    [JsonSerializable(typeof(SlideDraft))]
    [JsonSerializable(typeof(DraftViolation))]
    [JsonSerializable(typeof(DraftColumn))]
    [JsonSerializable(typeof(DraftPoint))]
    // Slide display list.
    [JsonSerializable(typeof(SlideDisplayRequest))]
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
    [JsonSerializable(typeof(GradientStop))]
    // Clipboard.
    [JsonSerializable(typeof(ClipCopyRequest))]
    [JsonSerializable(typeof(ClipCopyResult))]
    [JsonSerializable(typeof(ClipExportRequest))]
    [JsonSerializable(typeof(ClipExportResult))]
    [JsonSerializable(typeof(ClipImportRequest))]
    [JsonSerializable(typeof(ClipImportResult))]
    [JsonSerializable(typeof(ClipPasteRequest))]
    [JsonSerializable(typeof(ClipPasteResult))]
    // Talk paragraphs.
    [JsonSerializable(typeof(TalkParagraph))]
    [JsonSerializable(typeof(TalkParagraphRange))]
    [JsonSerializable(typeof(TalkParagraphs))]
    [JsonSerializable(typeof(TalkParagraphsRequest))]
    [JsonSerializable(typeof(TalkProjectionRequest))]
    // Remaining shapes.
    [JsonSerializable(typeof(AssetBytes))]
    [JsonSerializable(typeof(BuildValue))]
    [JsonSerializable(typeof(ChipInfo))]
    [JsonSerializable(typeof(MediaEditingValue))]
    [JsonSerializable(typeof(NewDeckOptions))]
    [JsonSerializable(typeof(PictureExport))]
    [JsonSerializable(typeof(RehearsalValue))]
    [JsonSerializable(typeof(RevisionResult))]
    [JsonSerializable(typeof(SlideCues))]
    [JsonSerializable(typeof(SlideFacts))]
    [JsonSerializable(typeof(SlideNeedingClick))]
    public sealed partial class SlidesJsonContext : JsonSerializerContext
    {
    }
}


#pragma warning restore CS0618
