/*
 * Immutable positional records, plus three mutable classes, that hold the requests and results for
 * decks, slides, elements, assets, speaker text, text matching, import review, clipboard and
 * looks. None of these types declares a method, so each one only carries data. Value equality,
 * `with` copies and constructor binding come from the language. Display data nests from SlideFacts
 * down through DisplayElement, which can contain further DisplayElement lists, to fill, stroke,
 * chart, table and text records. ElementPatch follows MovableElement member for member, and
 * TextModel, ImportReview, MatchResult, HealthReport and PresentPlan each gather smaller records
 * into one result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// The `?` marks are only compile-time annotations and the record checks nothing, so a caller can
/// still pass null for Path even though only Deck and AltText are marked nullable.
/// </summary>
public sealed record AssetAddRequest(string? Deck, string Path, string? AltText);
/// <summary>
/// Size is a long, so a value above int.MaxValue (2,147,483,647) fits here, where Width and Height
/// would overflow.
/// </summary>
public sealed record AssetAdded(string Id, int Width, int Height, long Size);
public sealed record AssetBytes(string Path, string? Deck, string? Id);
public sealed record AssetRequest(string? Asset);

public sealed record SlidesError(string Code, string Message);
public sealed record SlidesInfo(string Version, string Device, string Library, string? CurrentDeck);
public sealed record DeckSummary(string Path, bool Dirty, int Slides);

public sealed record SlideSummary(int Number, string? Title, int TextBoxes, bool HasClicks, bool NotesPresent);
/// <summary>
/// Elements is not nullable, unlike the lists inside DisplayElement. Record equality compares a
/// List by reference, so two SlideFacts with equal contents in different list instances are not
/// equal.
/// </summary>
public sealed record SlideFacts(int Number, double AreaWidth, double AreaHeight,
    List<DisplayElement> Elements, bool HasClicks, bool NotesPresent);

/// <summary>
/// A single record shape covers every Kind, and most members are nullable, so code must null-check
/// before it reads Chart, Pdf, Math, Table or Image. Paths and Children hold more DisplayElement
/// values, which makes a tree of any depth, and a walk over it has to recurse into both. Z here is
/// a string, while MovableElement and ElementPatch use double?.
/// </summary>
public sealed record DisplayElement(
    string Id, string Kind, double X, double Y, double W, double H, double Rotation,
    DisplayFill? Fill, DisplayStroke? Stroke, DisplayShadow? Shadow, bool Locked, string? Z,
    List<DisplayElement>? Paths, List<DisplayElement>? Children, List<DisplayText>? Textstate,
    List<DisplayRun>? Text, List<string>? Path, string? Svg, double? Depth,
    string? FallbackImage, DisplayChart? Chart, DisplayPdfPage? Pdf, DisplayMath? Math,
    double? FoldAngle, int? InitialPage, int? AnimateOverDoc, int? AnimateOverPage,
    string? Collection, DisplayTable? Table, DisplayImage? Image, int? Slide);
public sealed record DisplayPdfPage(int Page, int Pages);

public sealed record DisplayChart(
    string Type, List<DisplayChartSeries>? Series, bool? Stacked, bool? LabelWedges,
    string? Axis, string? Point, double? Ring, double? Opening,
    double? SourceX, double? SourceY);
/// <summary>
/// Values is List&lt;double?&gt;, so a single point can be null inside a non-null list. Nothing
/// here ties the length of Values to the length of Points.
/// </summary>
public sealed record DisplayChartSeries(string Name, List<double?>? Values, List<string>? Points, string? Color);
public sealed record DisplayTableCell(
    int Row, int Col, List<DisplayRun>? Content, double? Width, double? Height);
public sealed record DisplayMath(string Kind, string? TeX, bool Display, bool Rendered);
public sealed record DisplayFill(string Color, string Style, GradientStop[]? Stops);
/// <summary>
/// Offset is an int, not a fractional position.
/// </summary>
public sealed record GradientStop(int Offset, string Color);
public sealed record DisplayStroke(string Color, double Width, bool Dash);
public sealed record DisplayShadow(string Color, double Blur, double Dx, double Dy, double Opacity);
public sealed record DisplayImage(double OffsetX, double OffsetY, double Width, double Height, string? Asset);
public sealed record DisplayList(string Kind, bool Ordered, int First, string? Marker);
public sealed record DisplayText(string? Text, double Fontsize, string? Font, string? Color,
    bool Bold, bool Italic, bool Serif, double? As_depth,
    DisplayShadow? Shadow, double? Blur, double? Tracking);
public sealed record DisplayRun(
    string? Text, bool Bold, bool Italic, string? Typeface, double Size, string? Color,
    bool Underline, bool Strike, int Superscript, int Subscript,
    string? Url, string? Anchor, string? Class);
public sealed record DisplayParagraph(
    List<DisplayRun> Runs, string? Align, double Ind, double MarL, double Indent,
    int Level, double Spacing);
/// <summary>
/// Cells, Contents and CellData are three separate nullable collections. RowHeights is the only
/// list here that is not nullable, and its entries can still be null. Rows and Cols are plain ints
/// and are not checked against any list size.
/// </summary>
public sealed record DisplayTable(
    int Rows, int Cols, List<string?>? Columns, List<List<string>>? Cells, List<List<DisplayRun>>? Contents, string? Notes,
    double? Indent, double? CellMarginH, double? CellMarginV, string? ColorStyle,
    bool FirstRow, bool LastRow, bool FirstCol, bool LastCol, bool Banding,
    List<DisplayTableCell>? CellData, List<double?> RowHeights);
/// <summary>
/// Controls is a jagged array, so each inner array can have its own length. Geom and Frame are the
/// only non-nullable strings, and nothing links HandlesX to HandlesY in length.
/// </summary>
public sealed record DisplayPath(string? D, string Geom, double NaturalW, double NaturalH, string? Name,
    double? Head, double? Tail, double[]? HandlesX, double[]? HandlesY, double[][]? Controls,
    bool Closed, double? Radius, double? Turn, double? Fan, double? CornerRadius,
    double? Rotation, string? Hatch, double? Outdent, double? Inset, string? Symbol,
    double? SliceNum, double? SliceDen, string Frame, double? FpX, double? FpY, double? FpS);

/// <summary>
/// Png is compared by reference in record equality, so two exports with identical bytes held in
/// different arrays are not equal. W and H are stored as given and are not read from the image
/// bytes.
/// </summary>
public sealed record PictureExport(
    byte[] Png, int W, int H, string? ImportReview, string? Rendering, string Fidelity, string Layer);

public sealed record SlideDisplayRequest(string? Deck, int Slide, string Frame, double? Rotation);

public sealed record EditResult(SlideFacts Slide, int Applied, bool Dirty, string? ImportReview, string? Rendering);

public sealed record PdfPageInfo(
    int Page, int Pages, double Width, double Height, double Rotate, long File, PdfLinkInfo[] Links);
public sealed record PdfLinkInfo(double X, double Y, double W, double H, string Target);
public sealed record PdfPagesRequest(string? Deck, string Id);

public sealed record ComposerTitlePreviewRequest(string? Title);
/// <summary>
/// This uses the same ElementPatch array as LookTitlePreview, so one patch consumer can serve both
/// previews.
/// </summary>
public sealed record ComposerTitlePreview(string? Title, ElementPatch[] Changes);

public sealed record SlideDraft(string Layout, string? Title, List<DraftColumn>? Content);
public sealed record DeckFromDraftsRequest(string Name, string Size, List<SlideDraft> Slides);
public sealed record DraftPreviewRequest(
    string Layout, string? Title, List<DraftColumn>? Content, string Size, int Number);
public sealed record NewDeckOptions(
    string? Size, string? Device, string? Theme, bool Fresh, string? AsChart, bool Math,
    string Objectives, string Booklet, int Slides, string? CheckRenders, string? EditTimeout,
    string CheckMontage, string? TimecodesOut, string Template, bool NoAudit, string CheckFrames);
/// <summary>
/// Children is non-nullable here, unlike ElementPatch.Children. The Key/Adj pairs, Adjustments,
/// Fill, Stroke and StrokeWidth match ElementPatch members by name and type.
/// </summary>
public sealed record MovableElement(
    string Id, string Kind, double X, double Y, double W, double H,
    double Angle, List<MovableElement> Children, double? Z,
    string? Key1, double? Adj1, string? Key2, double? Adj2, double[]? Adjustments,
    string? Fill, string? Stroke, double? StrokeWidth);
public sealed record SelectionMovable(int Slide, int Count, List<MovableElement> Elements);
public sealed record SelectionMovableRequest(string Id);
public sealed record ElementPatch(
    string Id, string? Mode, double? X, double? Y, double? W, double? H,
    double? Angle, bool? Flips, bool? ResetBox, List<ElementPatch>? Children,
    string? Key1, double? Adj1, string? Key2, double? Adj2, double[]? Adjustments,
    string? Fill, string? Stroke, double? StrokeWidth)
{
    /// <summary>
    /// Z is declared in the body, not in the parameter list, so positional construction leaves it
    /// null and only an object initializer sets it. A `with` copy carries it over, and it takes
    /// part in equality.
    /// </summary>
    public double? Z { get; set; }
    /// <summary>
    /// Each flag defaults to false and is set on its own, apart from the value it sits beside. A
    /// nullable value alone cannot tell an explicit null from an absent one, and the flag supplies
    /// that second bit. The record does not keep flags and values consistent, so Fill can be set
    /// while _includes_Fill stays false. X, Y, W, H, Angle and Mode have no flag. This flag is
    /// spelled _includes_z in lower case while its property is Z.
    /// </summary>
    public bool _includes_z { get; set; }
    public bool _includes_Key1 { get; set; }
    public bool _includes_Adj1 { get; set; }
    public bool _includes_Key2 { get; set; }
    public bool _includes_Adj2 { get; set; }
    public bool _includes_Adjustments { get; set; }
    public bool _includes_Fill { get; set; }
    public bool _includes_Stroke { get; set; }
    public bool _includes_StrokeWidth { get; set; }
    public bool _includes_Flips { get; set; }
    public bool _includes_ResetBox { get; set; }
    /// <summary>
    /// Each nested ElementPatch in Children has its own set of flags, so inclusion is decided
    /// separately at every level.
    /// </summary>
    public bool _includes_Children { get; set; }
}

public sealed record TalkParagraphsRequest(string? Deck);
public sealed record TalkEditRequest(
    string? Deck, string Action, string Path, int? Slide, string Text);
public sealed record TalkProjectionRequest(
    string? Deck, string Mode, int Slide, bool AllClicks);
public sealed record TalkIdeasRequest(string? Deck, string[] Brief, bool Honest, int? Slide);
public sealed record RecordPlanRequest(string? Deck, int Slide);
public sealed record SetTextModelRequest(string Id, TextModel Model);
public sealed record MeasureTextRequest(string Id, string Variant, string? FontFamily);
public sealed record RasterizeRequest(string? Deck, int Slide, string Frame);
public sealed record ImageInfoRequest(string? Deck, string Path);
public sealed record MatchRunRequest(string? Deck);
public sealed record MatchChoiceRequest(string? Deck, int Match, int? Candidate);
/// <summary>
/// Matches is nullable, so a null array and an empty array arrive as two different values.
/// </summary>
public sealed record MatchApplyRequest(string? Deck, int[]? Matches);

public sealed record TalkParagraphs(
    string Path, int ParagraphCount, bool IsNotes, List<TalkParagraph> Paragraphs);
public sealed record TalkParagraph(
    string Owner, int? Slide, string Kind, int ParagraphIndex, string Text);

public sealed record TalkIdeasResult(int? Slide, List<TalkParagraphRange> Cleared);
public sealed record TalkParagraphRange(int Owner, List<int> Paragraphs);

public sealed record MatchResult(MatchLink[] Links);
/// <summary>
/// Only AlgorithmStatus, AlgorithmOrigin and DisplayConfidence may be null. Candidates is an array
/// that is not nullable.
/// </summary>
public sealed record MatchLink(
    int Match,
    string Status,
    string? AlgorithmStatus,
    string? AlgorithmOrigin,
    double? DisplayConfidence,
    string RuntimeMode,
    string SourceScope,
    string CachedScope,
    string ReasonCode,
    string ExpectedScrpt,
    int ExpectedCharStart,
    int ExpectedCharEnd,
    string ExpectedText,
    MatchChoice[] Candidates);
/// <summary>
/// CharStart and CharEnd are not checked against each other or against Text here.
/// </summary>
public sealed record MatchChoice(
    int Candidate,
    double? Confidence,
    string Text,
    string Run,
    string Scrpt,
    int CharStart,
    int CharEnd,
    string? PrecedingBoundary,
    string? FollowingBoundary,
    string Mode,
    string State);

/// <summary>
/// Sufficient appears both on the report and on each HealthSlide in Talk, and the two are not
/// derived from each other here.
/// </summary>
public sealed record HealthReport(
    string? Deck, bool Sufficient,
    HealthGeneral General, List<HealthSlide> Talk);
public sealed record HealthGeneral(
    int Length, bool Filler, int Repeats);
public sealed record HealthSlide(
    int Slide, bool Sufficient, bool Gap, bool Thin, int Length);

public sealed record SelectionState(int Slide, string Path, bool IsNotes, int ParagraphCount);
/// <summary>
/// SelectionResult has the same members as SelectionState, but record equality also compares the
/// runtime type, so a state and a result holding equal values are never equal.
/// </summary>
public sealed record SelectionResult(int Slide, string Path, bool IsNotes, int ParagraphCount);

public sealed record SetTextModelResult(string Id, string[] Warnings, string? Rendering);
/// <summary>
/// TextModel bundles three separate models: the paragraphs, the box layout and the fidelity items.
/// </summary>
public sealed record TextModel(TalkParagraphs Text, TextLayoutModel Layout, FidelityItem[] Fidelity);
/// <summary>
/// Details is nullable, while DetailsRequest and DetailsExample are not, so every layout carries a
/// request shape even when it has no facts.
/// </summary>
public sealed record TextLayoutModel(
    string Id, string Owner, string Role, double X, double Y, double W, double H,
    string Anchor, bool WrapEnabled, string AutoFit, double FontSize,
    double LineSpacing, double SpaceBefore, double SpaceAfter, string Align,
    int FirstLineBullet, double FirstLineIndent, double TextLeftMargin,
    DetailsFacts? Details, DetailsRequest DetailsRequest, string DetailsExample);

public sealed record FidelityItem(string Feature, string Level, string Evidence);

public sealed record MeasureTextResult(MeasuredLine[] Lines, double Width);
public sealed record MeasuredLine(
    int ParagraphIndex, int LineInParagraph, int CharStart, int CharEnd, double Height, MeasureRun[] Runs);
public sealed record MeasureRun(
    string? Source, int CharsStart, int CharsEnd, string? Typeface, double X, double W);

public sealed record DraftPoint(string Kind, string Text, int Level);
public sealed record DraftColumn(List<DraftPoint> Points, string? Heading);
public sealed record DeckFromDraftsResult(int Slides, int Applied, string[] Skipped, double Seconds);
public sealed record DraftViolation(string Check, string Reason, int? Point);

public sealed record DetailsFacts(
    int Columns, int CapacityPerColumn, bool ByHand, string Agrees, string[] Forbids);
/// <summary>
/// Entries is a string-keyed dictionary and is compared by reference in equality. Columns is a
/// plain int and is not checked against the entry count.
/// </summary>
public sealed record DetailsRequest(
    int Columns, string? Heading, string Agrees, Dictionary<string, DetailsColumn>? Entries);
public sealed record DetailsColumn(string? Heading, List<DetailsEntry> Points);
public sealed record DetailsEntry(string Kind, string Text, int Level);

/// <summary>
/// Builds is the only nullable array. After and Pace are single values for the whole plan.
/// </summary>
public sealed record PresentPlan(
    PresentSlide[] Slides, int[] Audit, int[] Build, int After, double Pace, PresentBuild[]? Builds);
public sealed record PresentSlide(int Slide, string[] Plan);
public sealed record PresentCue(int Paragraph, int? Step, int[] Plan);
public sealed record PresentBuild(
    int[] Mask, int Current, string[] Subs, string Label, int Carry, int Weight);

/// <summary>
/// Transcript and AuditClean are nullable, so a null in either cannot be told apart from false or
/// from an empty list.
/// </summary>
public sealed record TalkProjection(
    int Slide, int Clicks, int[] Test, int[] Stops,
    int[] Top, TalkProjectionLine[] Lines, string[]? Transcript, bool? AuditClean);
public sealed record TalkProjectionLine(
    int Owner, int Paragraph, string Kind, string Text);
public sealed record ReviewRow(
    int ParagraphIndex, int? Step, int[]? PlannedSteps,
    string Outcome, string Plan, string State, string? ByHunk,
    string Status, string? Note);
public sealed record CueAnchorRequest(string? Deck, string Id, int Paragraph, int? Step);
public sealed record CueAnchor(string Id, int Paragraph, int? Step, int Slide);
public sealed record ImportReviewRequest(string? Deck);
public sealed record ImportReviewSlide(
    int Slide,
    string Kind,
    string Disposition,
    int RequiredReview,
    int ExactMappings,
    int Salvaged,
    int SourceOnly,
    int OutputOnly);
public sealed record ImportReviewRow(
    int Slide,
    string Direction,
    string SourcePart,
    string Element,
    string Semantics,
    string Fidelity,
    string Visual,
    string Native,
    string Action);
public sealed record ImportReviewApproval(
    string Revision,
    int? Slide,
    string Scope,
    string Direction,
    string SourcePart,
    string Element,
    string Semantics,
    string Fidelity);
/// <summary>
/// The summary counts sit beside the Slides and Rows arrays, and nothing here recomputes them from
/// those arrays. Approvals is nullable, while Slides and Rows are not.
/// </summary>
public sealed record ImportReview(
    string Registry,
    bool Present,
    bool Fresh,
    bool Approved,
    bool ApprovalPresent,
    bool ApprovalFresh,
    int DefaultAccepted,
    int SalvagedVisible,
    int RequiredReview,
    int ExactMappings,
    int Salvaged,
    int SourceOnly,
    int OutputOnly,
    ImportReviewSlide[] Slides,
    ImportReviewRow[] Rows,
    ImportReviewApproval[]? Approvals);
public sealed record ImportReport(byte[]? Content);
public sealed record CueValue(string Path, string? Messages, double? Seconds);
/// <summary>
/// ResolvesTo is a plain int, so a chip with Resolved false still holds a number that has to be
/// ignored.
/// </summary>
public sealed record CueChip(int Index, bool Resolved, string? Label, int ResolvesTo, bool Invalid);
public sealed record SlideCues(int StepCount, CueChip[] Chips);
public sealed record SlideCuesRequest(string? Deck, int Slide);
public sealed record ClipCopyRequest(string[] Ids);
public sealed record ClipCopyResult(int Copied);
public sealed record ClipPasteResult(int Pasted, string[] Ids);
public sealed record ClipImportRequest(string[] Items);
public sealed record ClipImportResult(int Imported, string[] Ids);
public sealed record ClipExportRequest(string[] Ids);
public sealed record ClipExportResult(string[] Items, int Count);

public sealed record ThemeDefaults(
    string Scheme, string? PreferredLook, string[] Looks,
    string Rehearsal, string RehearsalSeconds, int RehearsalCount,
    MediaEditingValue Media, TemplateSetInfo TemplateSet);
/// <summary>
/// Assigning `null!` only silences the nullable warning, so Looks stays null until it is set. As a
/// class, LooksList uses reference equality, unlike the records around it.
/// </summary>
public sealed class LooksList
{
    public List<LookInfo> Looks { get; set; } = null!;
}
public sealed record LookPreviewSet(
    string Look, double Width, double Height, string Title,
    string? Body, string? Camera, string? Bullets, string? Media);
public sealed class LooksPreviews
{
    public List<LookPreviewSet> Looks { get; set; } = null!;
    public string? CurrentLook { get; set; }
}
/// <summary>
/// Look starts as null through `null!`, and Field defaults to 0 when it is not set.
/// </summary>
public sealed class LooksApplyRequest
{
    public string Look { get; set; } = null!;
    public int Field { get; set; }
}
public sealed record LookInfo(
    string Id, string Name, string Summary, string Axis, string Direction,
    string Detail, bool Shipped, bool Current);
/// <summary>
/// The same ElementPatch array as ComposerTitlePreview carries the changes. Width and Height give
/// the preview size alongside them.
/// </summary>
public sealed record LookTitlePreview(
    string Look, double Width, double Height, ElementPatch[] Changes);

/// <summary>
/// Width and Height are doubles here, while AssetAdded stores them as ints.
/// </summary>
public sealed record ImageInfoResult(string Path, double Width, double Height);
