using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Source-generated, reflection-free JSON metadata for the slides contracts, so a trimmed app carries
/// no JsonSerializer reflection warnings. Names are camelCase, reads are case-insensitive, and nulls
/// are omitted on write.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(TalkParagraph))] [JsonSerializable(typeof(TalkParagraphs))]
[JsonSerializable(typeof(TalkProjectionRequest))] [JsonSerializable(typeof(TalkProjection))]
[JsonSerializable(typeof(TalkParagraphsRequest))] [JsonSerializable(typeof(TalkParagraphRange))]
[JsonSerializable(typeof(TalkIdeasRequest))] [JsonSerializable(typeof(TalkIdeasResult))]
[JsonSerializable(typeof(TalkEditRequest))]
// Presentation Editing — the paragraph model, its edit, and the bounded-detail answer.
[JsonSerializable(typeof(TextModelRequest))] [JsonSerializable(typeof(TextModel))]
[JsonSerializable(typeof(TextParagraphModel))] [JsonSerializable(typeof(TextLayoutModel))]
[JsonSerializable(typeof(SetTextModelRequest))] [JsonSerializable(typeof(SetTextModelResult))]
[JsonSerializable(typeof(DetailsRequest))] [JsonSerializable(typeof(DetailsFacts))]
// Fidelity & Restructuring — round-trip review and surgical patch.
[JsonSerializable(typeof(ImportReviewRequest))] [JsonSerializable(typeof(ImportReview))]
[JsonSerializable(typeof(ElementPatch))] [JsonSerializable(typeof(SlideDraft))]
[JsonSerializable(typeof(RasterizeRequest))]
// Authoring — assets added and read back.
[JsonSerializable(typeof(AssetAddRequest))] [JsonSerializable(typeof(AssetAdded))]
[JsonSerializable(typeof(AssetRequest))] [JsonSerializable(typeof(AssetBytes))]
// Element Targeting — edit commands and their results.
[JsonSerializable(typeof(EditCommand))] [JsonSerializable(typeof(EditResult))]
[JsonSerializable(typeof(EditTextRun))] [JsonSerializable(typeof(EditApplyRequest))]
// Canvas & Presenter — the display list, the slide actually used, the click/level plan.
[JsonSerializable(typeof(SlideDisplayRequest))] [JsonSerializable(typeof(DisplayElement))]
[JsonSerializable(typeof(DisplayText))] [JsonSerializable(typeof(DisplayParagraph))]
[JsonSerializable(typeof(DisplayRun))] [JsonSerializable(typeof(DisplayList))]
[JsonSerializable(typeof(DisplayImage))] [JsonSerializable(typeof(DisplayTable))]
[JsonSerializable(typeof(DisplayTableCell))] [JsonSerializable(typeof(DisplayChart))]
[JsonSerializable(typeof(DisplayChartSeries))] [JsonSerializable(typeof(DisplayShadow))]
[JsonSerializable(typeof(DisplayPath))] [JsonSerializable(typeof(DisplayPdfPage))]
[JsonSerializable(typeof(PdfPagesRequest))] [JsonSerializable(typeof(PdfPageInfo))]
[JsonSerializable(typeof(PdfLinkInfo))]
[JsonSerializable(typeof(DisplayMath))] [JsonSerializable(typeof(DisplayFill))]
[JsonSerializable(typeof(DisplayStroke))] [JsonSerializable(typeof(GradientStop))]
[JsonSerializable(typeof(PresentPlan))] [JsonSerializable(typeof(PresentSlide))]
[JsonSerializable(typeof(PresentCue))] [JsonSerializable(typeof(PresentBuild))]
[JsonSerializable(typeof(MovableElement))]
[JsonSerializable(typeof(RecordPlanRequest))] [JsonSerializable(typeof(RecordPlan))]
// Theme & Color — theme defaults.
[JsonSerializable(typeof(ThemeDefaults))]
// Talk Match, declarative Looks, Text Measurement, Clipboard, and Picture export.
[JsonSerializable(typeof(MatchRunRequest))] [JsonSerializable(typeof(MatchResult))]
[JsonSerializable(typeof(MatchLink))] [JsonSerializable(typeof(MatchChoiceRequest))]
[JsonSerializable(typeof(MatchChoice))] [JsonSerializable(typeof(MatchChangeResult))]
[JsonSerializable(typeof(MatchApplyRequest))] [JsonSerializable(typeof(MatchApplyResult))]
[JsonSerializable(typeof(LooksList))] [JsonSerializable(typeof(LookInfo))]
[JsonSerializable(typeof(LooksPreviews))] [JsonSerializable(typeof(LookTitlePreview))]
[JsonSerializable(typeof(LookPreviewSet))] [JsonSerializable(typeof(LooksApplyRequest))]
[JsonSerializable(typeof(MeasureTextRequest))] [JsonSerializable(typeof(MeasureTextResult))]
[JsonSerializable(typeof(MeasureRun))] [JsonSerializable(typeof(MeasuredLine))]
[JsonSerializable(typeof(FontRequest))] [JsonSerializable(typeof(ClipExportRequest))]
[JsonSerializable(typeof(ClipExportResult))] [JsonSerializable(typeof(ClipCopyRequest))]
[JsonSerializable(typeof(ClipCopyResult))] [JsonSerializable(typeof(ClipImportRequest))]
[JsonSerializable(typeof(ClipImportResult))] [JsonSerializable(typeof(ClipPasteRequest))]
[JsonSerializable(typeof(ClipPasteResult))] [JsonSerializable(typeof(PictureExport))]
// Interactive Document Editing — selection, revisions, value types, cues, and the new-deck builder.
[JsonSerializable(typeof(SelectionMovableRequest))] [JsonSerializable(typeof(SelectionMovable))]
[JsonSerializable(typeof(SelectionState))] [JsonSerializable(typeof(SelectionResult))]
[JsonSerializable(typeof(MediaEditingValue))]
[JsonSerializable(typeof(RevisionResult))] [JsonSerializable(typeof(ImportReport))]
[JsonSerializable(typeof(ReviewRow))]
[JsonSerializable(typeof(ChartDataValue))] [JsonSerializable(typeof(ChartSeriesValue))]
[JsonSerializable(typeof(WriterDraftRequest))] [JsonSerializable(typeof(WriterDraftResult))]
[JsonSerializable(typeof(RectValue))] [JsonSerializable(typeof(ColorValue))]
[JsonSerializable(typeof(InsetsValue))] [JsonSerializable(typeof(CameraBubbleValue))]
[JsonSerializable(typeof(RehearsalValue))] [JsonSerializable(typeof(BuildValue))]
[JsonSerializable(typeof(CueValue))] [JsonSerializable(typeof(CueChip))]
[JsonSerializable(typeof(ChipInfo))]
[JsonSerializable(typeof(CueAnchor))]
[JsonSerializable(typeof(CueAnchorRequest))]
[JsonSerializable(typeof(NewDeckOptions))] [JsonSerializable(typeof(DeckFromDraftsRequest))]
[JsonSerializable(typeof(DeckSummary))] [JsonSerializable(typeof(SlidesInfo))]
[JsonSerializable(typeof(SlideSummary))] [JsonSerializable(typeof(SlideFacts))]
[JsonSerializable(typeof(SlideFidelity))] [JsonSerializable(typeof(FidelityItem))]
[JsonSerializable(typeof(ImageInfoRequest))] [JsonSerializable(typeof(ImageInfoResult))]
// Template Sets — catalog, fields, layouts, and preview.
[JsonSerializable(typeof(TemplateSetCatalog))] [JsonSerializable(typeof(TemplateSetInfo))]
[JsonSerializable(typeof(TemplateSetField))] [JsonSerializable(typeof(TemplateSetLayout))]
[JsonSerializable(typeof(TemplateSetPreviewRequest))]
// Slide cues and the composer's draft preview.
[JsonSerializable(typeof(SlideCuesRequest))] [JsonSerializable(typeof(SlideCues))]
[JsonSerializable(typeof(SlideNeedingClick))]
[JsonSerializable(typeof(EmptyRequest))] [JsonSerializable(typeof(ComposerTitlePreviewRequest))]
[JsonSerializable(typeof(ComposerTitlePreview))] [JsonSerializable(typeof(DraftPreviewRequest))]
[JsonSerializable(typeof(DraftViolation))]
[JsonSerializable(typeof(DraftColumn))] [JsonSerializable(typeof(DraftPoint))]
[JsonSerializable(typeof(SlidesErrorEnvelope))] [JsonSerializable(typeof(SlidesError))]
public sealed partial class SlidesJsonContext : JsonSerializerContext
{
}
