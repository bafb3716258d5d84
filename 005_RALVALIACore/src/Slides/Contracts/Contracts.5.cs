/*
 * Holds the data contracts for assets and template sets, and a System.Text.Json source-generated
 * context that registers them with the other slide contract types. Asset records carry a path to
 * add, the result of an add, the raw bytes of a file, and a lookup by id. TemplateSetInfo gathers
 * a set's metadata, colors, layouts, preview display lists and embedded assets. Every registered
 * type is written with camelCase property names, read case-insensitively, and has null properties
 * left out on write. The IDE1006 naming-rule warning is switched off for the whole file and
 * restored after the namespace.
 */
#pragma warning disable IDE1006

namespace RALVALIA.Core.Slides.Contracts
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    // ── Asset requests ───────────────────────────────────────────────

    public sealed record AssetAddRequest(
        string Path, string? Name,
        string? DisplayName = null, string? Description = null
    );

    /// <summary>
    /// Returned after an asset is added. StripSnapshotJson is a plain string, so the context writes
    /// it as an escaped JSON string value rather than as a nested object, and readers must parse it
    /// a second time.
    /// </summary>
    public sealed record AssetAdded(
        string PrimaryId, string Name, string StripSnapshotJson
    );

    /// <summary>
    /// System.Text.Json writes the byte[] Data as a base64 string and reads it back from one, so
    /// the payload grows by about a third, for example 3 bytes become 4 characters. MimeType
    /// defaults to null and is then left out of the output.
    /// </summary>
    public sealed record AssetBytes(
        string Path, byte[] Data, string? MimeType = null
    );

    /// <summary>
    /// With the camelCase policy the single property is written as "primaryId". Because reading is
    /// case-insensitive, "PrimaryId" in the input also binds to it.
    /// </summary>
    public sealed record AssetRequest(string PrimaryId);

    // ── Template sets ────────────────────────────────────────────────

    public sealed class TemplateSetInfo
    {
        /// <summary>
        /// The string properties start as empty strings, so an instance built in code, or read from
        /// JSON that omits them, holds "" rather than null.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Collection { get; set; } = "";
        /// <summary>
        /// AcademicField is optional, and a null value is dropped from the written JSON instead of
        /// being sent as null.
        /// </summary>
        public TemplateSetField? AcademicField { get; set; }
        /// <summary>
        /// LayoutCount is stored on its own and is not computed from Layouts. Nothing in this class
        /// keeps it equal to Layouts.Count, so any code that fills one must set the other.
        /// </summary>
        public int LayoutCount { get; set; }
        /// <summary>
        /// The list properties start as empty lists, so callers can add to them or enumerate them
        /// without a null check when the JSON leaves them out.
        /// </summary>
        public List<TemplateSetLayout> Layouts { get; set; } = new();
        /// <summary>
        /// Background, Foreground and Accent are declared non-nullable, but null! makes them start
        /// as null. A new instance therefore holds null until they are assigned. While they are
        /// null, the WhenWritingNull option leaves them out of the output, so readers of that JSON
        /// get null again.
        /// </summary>
        public ColorValue Background { get; set; } = null!;
        public ColorValue Foreground { get; set; } = null!;
        public ColorValue Accent { get; set; } = null!;
        /// <summary>
        /// Preview holds a single optional display list, while Strip and Previews below hold lists
        /// of display lists. All three use the same DisplayList contract.
        /// </summary>
        public DisplayList? Preview { get; set; }
        public List<DisplayList> Strip { get; set; } = new();
        public List<DisplayList> Previews { get; set; } = new();
        /// <summary>
        /// SlotBackgrounds holds one ColorValue per entry and is independent of the Background
        /// property above.
        /// </summary>
        public List<ColorValue> SlotBackgrounds { get; set; } = new();
        /// <summary>
        /// The embedded AssetBytes entries carry their data as base64 inside the template set JSON,
        /// so a set with large assets makes the serialized TemplateSetInfo large as well.
        /// </summary>
        public List<AssetBytes> Assets { get; set; } = new();
    }

    // ── JSON context ─────────────────────────────────────────────────

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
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
    public sealed partial class SlidesJsonContext : JsonSerializerContext { }
}

#pragma warning restore IDE1006
