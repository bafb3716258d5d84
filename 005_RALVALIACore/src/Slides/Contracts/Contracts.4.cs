/*
 * Declares the records that the slides layer exchanges as JSON, plus one source-generated
 * System.Text.Json context that serializes them. The records cover display descriptions of slide
 * elements, text measurement, assets, clipboard, script-to-slide matching, presenting, element
 * patches, looks and templates. Every record here is sealed, and almost all are positional and
 * immutable; SlideNeedingClick and SlideFidelity expose settable properties instead. Requests and
 * results pair by name, such as MatchApplyRequest and MatchApplyResult, and many results report
 * failure through an Ok flag and an optional Error string. Naming, casing and null handling for
 * all of them are set once on SlidesJsonContext.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;
/// <summary>
/// Points is optional. On write, a null list is omitted by the context's null rule. On read, an
/// object without "points" binds the constructor default of null, so a missing list arrives as null
/// rather than as an empty list.
/// </summary>
public sealed record DisplayList(string Type, string Style, List<DisplayPoint>? Points = null);
public sealed record DisplayStroke(string Color, decimal Width, decimal Length, string Style, decimal Transparency);
public sealed record DisplayShadow(string Color, decimal Blur, string Direction, decimal Angle, decimal Offset, string Rotation, decimal Size, decimal Skew, string Style, decimal Transparency);
/// <summary>
/// Text and Paragraphs are separate members, and nothing in the record keeps the plain string and
/// the TextLayoutModel entries in step. ListStart is a decimal while ListLevel is an int, so JSON
/// carrying a fractional list start is accepted here.
/// </summary>
public sealed record DisplayText(string Text, string Direction, bool Wrap, string VerticalAnchor, decimal LineSpacing, decimal Indent, decimal FirstLineIndent, string ListStyle, int ListLevel, decimal ListStart, decimal AutofitScale, List<TextLayoutModel>? Paragraphs = null);
/// <summary>
/// Hue, CropX and CropY default to 0 and FrameAspect to null. When the JSON leaves them out,
/// deserialization through the primary constructor uses these parameter defaults. A null
/// FrameAspect is distinct from 0 and is dropped on write.
/// </summary>
public sealed record DisplayImage(string Path, decimal Brightness, decimal Contrast, decimal Saturation, decimal Hue = 0, decimal? FrameAspect = null, decimal CropX = 0, decimal CropY = 0);
public sealed record DisplayMath(string Latex);
public sealed record DisplayPdfPage(string Path, int PageNumber);
/// <summary>
/// The margins are in EMU, where 914400 EMU make one inch. A default side margin of 45720 EMU is
/// 45720 / 914400 = 0.05 in, or 3.6 pt. A default top or bottom margin of 22860 EMU is 0.025 in, or
/// 1.8 pt. Any margin or style member missing from incoming JSON takes these constructor defaults.
/// A missing border stays null and is left out on write.
/// </summary>
public sealed record DisplayTableCell(int Row, int Column, int RowSpan, int ColumnSpan, DisplayText Text, string Fill = "#FFFFFF00", string TextColor = "#000000FF", decimal FillOpacity = 0, StyledBorderValue? TopBorder = null, StyledBorderValue? RightBorder = null, StyledBorderValue? BottomBorder = null, StyledBorderValue? LeftBorder = null, int MarginLeftEmu = 45720, int MarginRightEmu = 45720, int MarginTopEmu = 22860, int MarginBottomEmu = 22860, string WritingMode = "horz-ltr", bool Rtl = false);
/// <summary>
/// Record equality compares List members by reference. Two tables with identical cells in different
/// list instances are therefore unequal under ==, and the same holds for every list-bearing record
/// here.
/// </summary>
public sealed record DisplayTable(List<DisplayTableCell> Cells, List<DisplayPoint> Grid);
/// <summary>
/// Movable is the only member without a default. Each kind-specific payload, such as Text, Image,
/// Table, Chart, Math or PdfPage, is nullable, and the record itself does not stop several from
/// being set together. Opacity defaults to 1 and Rotation to 0, so JSON that omits them reads as
/// opacity 1 with no rotation.
/// </summary>
public sealed record DisplayElement(SelectionMovable Movable, List<DisplayFill>? Fills = null, List<DisplayStroke>? Strokes = null, List<DisplayShadow>? Shadows = null, DisplayList? List = null, DisplayText? Text = null, DisplayImage? Image = null, DisplayTable? Table = null, DisplayChart? Chart = null, decimal Opacity = 1, decimal Rotation = 0, bool FlipHorizontal = false, bool FlipVertical = false, string? Shape = null, DisplayMath? Math = null, DisplayPdfPage? PdfPage = null);
/// <summary>
/// MinValue and MaxValue are stored as given; nothing here derives them from the series values.
/// Grouping defaults to "clustered" when absent.
/// </summary>
public sealed record DisplayChart(string Type, string Title, decimal MinValue, decimal MaxValue, List<string> Categories, List<DisplayChartSeries> Values, bool HasLegend = false, bool VariedColors = false, string Grouping = "clustered");
/// <summary>
/// Each series carries its own Values list. Nothing here checks that its length matches the chart's
/// Categories.
/// </summary>
public sealed record DisplayChartSeries(string Name, List<decimal> Values, int Column, string Fill);
/// <summary>
/// Both focus coordinates default to 0.5m. GradientStops is optional and omitted on write when
/// null.
/// </summary>
public sealed record DisplayFill(string Type, string Color, string Color2, string Style, decimal Opacity, decimal FocusX = 0.5m, decimal FocusY = 0.5m, List<GradientStop>? GradientStops = null);
/// <summary>
/// DisplayRun has exactly the same parameter names and types as MeasureRun, so JSON written from
/// one binds cleanly to the other.
/// </summary>
public sealed record DisplayRun(string Text, string FontSize, string Color, string Font, string Style, string Script, string Names, string Bookmark, bool Bold, bool Italic, bool Underline, bool Strikethrough);
/// <summary>
/// Only Level and Runs are required. Spacing defaults to 100 percent for both the actual and the
/// preferred line spacing, and both alignment strings default to "left". ListStartAt defaults to 1
/// and ListCountType to "None".
/// </summary>
public sealed record DisplayParagraph(int Level, List<DisplayRun> Runs, string Align = "left", string TextAlign = "left", decimal NativeLeft = 0, decimal NativeTop = 0, decimal SpaceBefore = 0, decimal SpaceAfter = 0, decimal LineSpacingPercent = 100, bool LineSizingMax = false, decimal PreferredLineSpacingPercent = 100, decimal PreferredSpaceBefore = 0, decimal PreferredSpaceAfter = 0, string ListCountType = "None", int ListStartAt = 1, bool Rtl = false, bool Kinsoku = false);
/// <summary>
/// PathCommand is written fully qualified because its namespace is not among this file's using
/// directives.
/// </summary>
public sealed record DisplayPath(string Type, List<RALVALIA.Engine.Ooxml.Drawing.PathCommand> Commands);
public sealed record SlideDraft(SlideSummary Summary, List<DraftColumn> Columns, List<DraftViolation> Violations);
/// <summary>
/// SlideElementId is nullable, so a link can name a script element with no slide element.
/// Confidence is a decimal carried as given.
/// </summary>
public sealed record MatchLink(string ScriptElementId, string? SlideElementId, string State, decimal Confidence);
public sealed record MatchResult(List<MatchLink> Links, int ChangeNumber, string Message);
/// <summary>
/// Each count is an independent int, and nothing here checks that they add up to ScannedSlides or
/// to any other total.
/// </summary>
public sealed record ImportReport(int ScannedSlides, int LinkedElements, int CreatedElements, int UpdatedElements, int SkippedElements, int MatchedImages, List<string> Warnings);
public sealed record MatchChoice(string Kind, string ScriptElementIds, string? SlideElementIds);
public sealed record SlidesError(string Code, string Message);
/// <summary>
/// Unlike the positional records, this one has settable properties and no initializers. Badge and
/// ScriptSource stay null when absent from the JSON, and Index and HasNotes stay 0 and false.
/// </summary>
public sealed record SlideNeedingClick { public int Index { get; set; } public string? Badge { get; set; } public string? ScriptSource { get; set; } public bool HasNotes { get; set; } }
public sealed record FidelityItem(string Label, string Warning, string Severity);
/// <summary>
/// The initializers run before JSON properties are applied. A payload without badge, scriptSource
/// or items therefore keeps "" and an empty list, while an explicit JSON null still overwrites
/// them.
/// </summary>
public sealed record SlideFidelity { public int Index { get; set; } public string Badge { get; set; } = ""; public string ScriptSource { get; set; } = ""; public bool HasNotes { get; set; } public List<FidelityItem> Items { get; set; } = new(); }
/// <summary>
/// The internal records below can still be listed on the public SlidesJsonContext, because the
/// generator and the types share one assembly.
/// </summary>
internal sealed record SlideDisplayRequest(string Path, int Index);
/// <summary>
/// RunsJson is JSON text carried inside a JSON string, so the runs are encoded twice and need a
/// second deserialization. The same holds for every other member ending in Json.
/// </summary>
internal sealed record MeasureTextRequest(string RunsJson, decimal MaxWidth, int FontSizeOverride, bool Bold, bool Italic);
internal sealed record MeasureRun(string Text, string FontSize, string Color, string Font, string Style, string Script, string Names, string Bookmark, bool Bold, bool Italic, bool Underline, bool Strikethrough);
internal sealed record MeasureTextResult(List<MeasuredLine> Lines);
/// <summary>
/// Each measured line keeps its own runs alongside its X offset, Width and Height, as decimals.
/// </summary>
internal sealed record MeasuredLine(List<MeasureRun> Runs, decimal X, decimal Width, decimal Height);
internal sealed record FontRequest(string Text, string FontName, int FontSize, bool Bold, bool Italic);
internal sealed record AssetRequest(string Path, int Index, string Uri);
/// <summary>
/// The bytes travel as a Base64 string next to their ContentType, so the receiver must decode them.
/// </summary>
internal sealed record AssetBytes(string Path, string ContentType, string Base64);
internal sealed record TextModelRequest(string ElementId, string Value);
internal sealed record SetTextModelRequest(string Path, int Index, string ElementId, string Value);
/// <summary>
/// Error defaults to null and is omitted on write, so a successful result serializes as just the Ok
/// flag.
/// </summary>
internal sealed record SetTextModelResult(bool Ok, string? Error = null);
internal sealed record TalkProjectionRequest(string Value, string ElementsJson);
/// <summary>
/// Links and Error are both optional. A failed projection can carry an Error with Links left out.
/// </summary>
internal sealed record TalkProjection(bool Ok, string Value, List<MatchLink>? Links = null, string? Error = null);
internal sealed record TalkParagraphsRequest(string Value);
/// <summary>
/// Start and End are plain ints; nothing in the record enforces that Start does not exceed End.
/// </summary>
internal sealed record TalkParagraph(int Start, int End, string Text, bool Speak);
internal sealed record TalkParagraphRange(int Start, int End);
internal sealed record TalkParagraphs(bool Ok, List<TalkParagraph> Items, string? Error = null);
/// <summary>
/// The items are dictionaries of object values. System.Text.Json fills such values with JsonElement
/// instances rather than CLR numbers or strings, so readers must unpack them.
/// </summary>
internal sealed record TalkParagraphsRaw(bool Ok, List<System.Collections.Generic.Dictionary<string, object?>> Items, string? Error = null);
/// <summary>
/// Ranges and RangesSpecified travel independently. A null Ranges is dropped on write, while
/// RangesSpecified, a non-nullable bool, is always written. CueBefore and CueBeforeValue likewise
/// coexist as a required int and an optional int.
/// </summary>
internal sealed record TalkEditRequest(string Value, string Command, string TextValue, int CueBefore, List<TalkParagraphRange>? Ranges = null, bool RangesSpecified = false, int? CueBeforeValue = null);
/// <summary>
/// This record has no members and serializes as an empty object, {}.
/// </summary>
internal sealed record EmptyRequest;
/// <summary>
/// SlideUri and Kind default to null and ProbeIndex to 0, so only Path is needed in the JSON.
/// </summary>
internal sealed record AssetAddRequest(string Path, string? SlideUri = null, string? Kind = null, int ProbeIndex = 0);
internal sealed record AssetAdded(string Uri, string Path, string ContentType);
/// <summary>
/// PrevAssignmentsJson and BrokenGlyphs are optional strings, omitted on write when null.
/// </summary>
internal sealed record MatchRunRequest(string Value, string ElementsJson, string? PrevAssignmentsJson = null, string? BrokenGlyphs = null);
/// <summary>
/// ChangeNumber is required here, unlike in MatchRunRequest, and is sent along with the choice as a
/// second JSON string.
/// </summary>
internal sealed record MatchApplyRequest(string Value, string ElementsJson, string ChoiceJson, int ChangeNumber, string? PrevAssignmentsJson = null);
/// <summary>
/// Links is nullable but has no default, so callers constructing this result in code must pass it
/// explicitly, even as null.
/// </summary>
internal sealed record MatchApplyResult(bool Ok, int ChangeNumber, string Value, List<MatchLink>? Links, string? Error = null);
internal sealed record MatchChangeResult(bool Ok, int ChangeNumber, string Message, string? Error = null);
internal sealed record MatchChoiceRequest(string Value, string ScriptElementId, string? SlideElementId);
internal sealed record DeckFromDraftsRequest(string ScriptText, string LooksJson, string GlossaryJson);
internal sealed record ImageInfoRequest(string Path);
/// <summary>
/// WidthPx and HeightPx default to 0, so a failed result built without sizes still carries numbers,
/// while Path and Error default to null.
/// </summary>
internal sealed record ImageInfoResult(bool Ok, decimal WidthPx = 0, decimal HeightPx = 0, string? Path = null, string? Error = null);
internal sealed record PdfPagesRequest(string Path);
internal sealed record RasterizeRequest(string Path, int Width, int Height);
/// <summary>
/// CodesJson is a JSON-encoded string, and Surface is passed through as plain text.
/// </summary>
internal sealed record ClipCopyRequest(string Path, int Index, string CodesJson, string Surface);
internal sealed record ClipCopyResult(bool Ok, string? Error = null);
internal sealed record ClipExportRequest(string Path, int Index, string CodesJson);
/// <summary>
/// Both members are optional. A result with neither set serializes as {}.
/// </summary>
internal sealed record ClipExportResult(List<PictureExport>? Items = null, string? Error = null);
internal sealed record ClipImportRequest(string RelativePath);
internal sealed record ClipImportResult(bool Ok, string RelativePath, string ContentType, string? Error = null);
internal sealed record ClipPasteRequest(string Path, int Index, string Value);
internal sealed record ClipPasteResult(bool Ok, string? Value = null, string? Source = null, string? Error = null);
/// <summary>
/// PngBase64 holds the image bytes as Base64 text, paired with the Code it belongs to.
/// </summary>
internal sealed record PictureExport(string Code, string PngBase64);
internal sealed record SelectionStateRequest(string Path, int Index);
internal sealed record SelectionMovableRequest(string Path, int Index, string CodesJson);
internal sealed record SelectionResult(bool Ok, string? Error = null);
/// <summary>
/// Charts defaults to null, and Title is nullable.
/// </summary>
public sealed record SlideSummary(int Index, string? Title, List<ChipInfo> Chips, List<ChartInfo>? Charts = null);
public sealed record ChipInfo(string Glyph, string Role, List<string> Codes);
/// <summary>
/// Faces is a list of three-coordinate points next to a single Center and a Rotation.
/// </summary>
public sealed record DraftColumn(DraftPoint Center, decimal Rotation, List<DraftPoint> Faces);
public sealed record DraftPoint(decimal X, decimal Y, decimal Z);
public sealed record DraftViolation(int A, int B, decimal Gap);
/// <summary>
/// Breakouts is an optional list of string lists, dropped on write when null.
/// </summary>
public sealed record PresentPlan(List<PresentSlide> Slides, List<PresentCue> Cues, List<PresentBuild> Builds, List<List<string>>? Breakouts = null);
public sealed record PresentSlide(int Index, string Title);
/// <summary>
/// The three advance flags are separate bools, and nothing here makes them exclusive.
/// </summary>
public sealed record PresentCue(int Index, string? Name, int? Seconds, bool PartAdvance, bool ChapterAdvance, bool SlideAdvance);
/// <summary>
/// Only Seconds has a default; BuildId, ParagraphId and Advance are nullable but must be passed
/// positionally.
/// </summary>
public sealed record PresentBuild(int Index, int? BuildId, string? ParagraphId, string Action, bool? Advance, bool TitleCue, bool Imported, int? Seconds = null);
/// <summary>
/// Beats is a list of decimals, and Rehearsal is optional.
/// </summary>
public sealed record CueValue(int Cue, List<decimal> Beats, RehearsalValue? Rehearsal = null);
/// <summary>
/// All counts and the EMU sizes are carried as given; nothing here cross-checks SlideCount against
/// the other counts.
/// </summary>
public sealed record SlidesInfo(string Name, string MimeType, decimal SlideWidthEmu, decimal SlideHeightEmu, int SlideCount, int ScriptSectionCount, int RenderableCount, int PdfPageCount, int SlidesWithPpt, bool HasBootstrap);
public sealed record DeckSummary(int Index, string? Title);
/// <summary>
/// Every member has a default of null, so new BuildValue() is valid and serializes as {} under the
/// context's null rule.
/// </summary>
public sealed record BuildValue(int? BuildId = null, string? ParagraphId = null, string? Action = null, string? Show = null, bool? Advance = null, decimal? Hold = null, decimal? AfterDelay = null, decimal? HoldDo = null, decimal? Stagger = null, decimal? TimeDur = null, string? Direction = null, decimal? Amount = null, bool? TitleCue = null, int? Seconds = null);
public sealed record FontRendererInfo(string Name, string MimeType, string Origin);
/// <summary>
/// Done is a non-nullable bool, so it is written even when false, while Stamp and ComfortableS are
/// dropped when null.
/// </summary>
public sealed record RehearsalValue(string? Stamp = null, bool Done = false, int? ComfortableS = null);
public sealed record CueAnchorRequest(int Index, string Source, string At, string CuesJson);
public sealed record CueAnchor(int Index, string At, int Start, int End, bool Found);
public sealed record DetailsRequest(string Note, string Script, string Decisions, string Glossary);
/// <summary>
/// Every member is optional, and each list is omitted on write when null.
/// </summary>
public sealed record DetailsFacts(string? Note = null, string? Script = null, string? SpokenScopeNote = null, string? MeaningScopeNote = null, string? DomainSourceNote = null, List<string>? ScriptFacts = null, List<string>? NoteItems = null, List<string>? Decisions = null, List<string>? Glossary = null, List<string>? ActiveDecisions = null);
public sealed record WriterDraftRequest(string Decisions, string Glossary, string Script, string Project, string Note);
public sealed record WriterDraftResult(string Script, List<string> ChangeLines);
/// <summary>
/// Script, ChangeLines and Error default to null, so only the members set for this outcome appear
/// in the JSON.
/// </summary>
public sealed record RevisionResult(bool Ok, string? Script = null, List<string>? ChangeLines = null, string? Error = null);
public sealed record TalkIdeasRequest(string Script, string Note, string Decisions, string Glossary, string EditableText, string EnabledPrompts);
public sealed record TalkIdeasResult(List<string> Requests, List<string> Facts, List<string> Prompts);
public sealed record ThemeDefaults(List<string>? Fonts = null, List<string>? Sizes = null, List<string>? Glyphs = null);
/// <summary>
/// Wrapping the string in a record makes the JSON an object such as {"argb": "..."} rather than a
/// bare string.
/// </summary>
public sealed record ColorValue(string Argb);
public sealed record RectValue(decimal X, decimal Y, decimal Width, decimal Height);
public sealed record InsetsValue(decimal Left, decimal Right, decimal Top, decimal Bottom);
/// <summary>
/// The defaults are Playback 1, Contrast 1, Brightness 0, Rotation 0 and no ClipEndMs. JSON that
/// gives only sourcePath binds to these values.
/// </summary>
public sealed record MediaEditingValue(string SourcePath, decimal CropX = 0, decimal CropY = 0, int ClipStartMs = 0, int? ClipEndMs = null, decimal Playback = 1, decimal Brightness = 0, decimal Contrast = 1, decimal Rotation = 0);
/// <summary>
/// Version is the only required member. Every other member is nullable with a null default and is
/// dropped on write, so a serialized patch lists only the members given a value.
/// </summary>
public sealed record ElementPatch(long Version, string? Text = null, string? LooksJson = null, string? ChipsJson = null, string? CuesJson = null, string? BuildsJson = null, RectValue? Rect = null, RectValue? EffectiveRect = null, ColorValue? FillColor = null, ColorValue? TextColor = null, InsetsValue? TextInset = null, string? HorizontalAlignment = null, string? VerticalAlignment = null, bool? FitToTextFrame = null, ColorValue? StrokeColor = null, decimal? StrokeWidthPt = null, decimal? StrokeTransparencyPercent = null, decimal? DashGap = null, decimal? ShadowOffset = null, ColorValue? ShadowColor = null, string? ShadowDirection = null, decimal? ShadowDirectionAngle = null, decimal? ShadowAlignment = null, decimal? ShadowRotation = null, decimal? ShadowSize = null, decimal? ShadowSkew = null, decimal? ShadowBlurPt = null, decimal? ShadowTransparencyPercent = null, decimal? RotationDegrees = null, decimal? Opacity = null, int? ListLevel = null, decimal? FontSizePt = null, string? FontName = null, bool? Bold = null, bool? Italic = null, string? DirectionValue = null, bool? FlipHorizontal = null, bool? FlipVertical = null, bool? WrapText = null, bool? GridSpan = null, bool? RowSpan = null, decimal? LineSpacingPercent = null, bool? LineSpacingMax = null, decimal? PreferredLineSpacingPercent = null, decimal? SpaceBeforePercent = null, decimal? SpaceBeforePoints = null, decimal? SpaceAfterPercent = null, decimal? SpaceAfterPoints = null, decimal? Indent = null, decimal? IndentLevel = null, decimal? FirstLineIndent = null, string? FillRule = null, decimal? FillOpacityPercent = null, string? Shape = null, bool? AspectLock = null, MediaEditingValue? MediaEditing = null, ChartDataValue? ChartData = null);
public sealed record EditApplyRequest(ElementPatch Patch, string Path);
/// <summary>
/// Patch and Error are nullable but have no defaults, so both must be supplied positionally.
/// </summary>
public sealed record EditResult(bool Ok, ElementPatch? Patch, string? Error);
public sealed record DraftPreviewRequest(string BriefText, string? OldScriptText);
public sealed record RecordPlanRequest(string? ProjectPath, int StartSlide, int EndSlide);
/// <summary>
/// The snapshot members are parallel lists of lists, and nothing in the record ties their lengths
/// together or to the patch lists.
/// </summary>
public sealed record RecordPlan(bool Ok, string? Path = null, List<ElementPatch>? OriginalPatches = null, List<ElementPatch>? LibraryPatches = null, List<ElementPatch>? LiteralPatches = null, List<List<PresentCue>>? CueSnapshots = null, List<List<PresentBuild>>? BuildSnapshots = null, List<List<DetailsFacts>>? DetailsSnapshots = null, string? Error = null);
/// <summary>
/// Width and Height are ints, while the links use decimal geometry with an int Page.
/// </summary>
public sealed record PdfPageInfo(int Width, int Height, string Text, List<PdfLinkInfo>? Links = null);
public sealed record PdfLinkInfo(decimal X, decimal Y, decimal Width, decimal Height, int Page);
public sealed record ReviewRow(string ScriptElementId, string? SlideElementId, string State, decimal Confidence, string Message);
public sealed record ImportReview(bool Ok, List<ReviewRow>? Rows, string? Error = null);
public sealed record ImportReviewRequest(string Value, int Start);
public sealed record TemplateSetCatalog(string Root, List<TemplateSetInfo> Sets);
public sealed record TemplateSetInfo(string Id, string Name, string Description, List<TemplateSetField> Fields, List<TemplateSetLayout> Layouts);
public sealed record TemplateSetField(string Key, string Label, string Hint);
public sealed record TemplateSetLayout(string Name, string Placeholder, string Fields);
public sealed record TemplateSetPreviewRequest(string TemplateSetId, int LayoutIndex, string FieldsJson, string Fields);
/// <summary>
/// ScreenPreset defaults to a fixed label string and RendererTarget to "PowerPoint". The custom
/// sizes default to null and are omitted when unset.
/// </summary>
public sealed record NewDeckOptions(string ScreenPreset = "16:9 · 13.33 × 7.5 in", decimal? CustomWidthPt = null, decimal? CustomHeightPt = null, string RendererTarget = "PowerPoint");
public sealed record ComposerTitlePreviewRequest(int SlideIndex);
public sealed record ComposerTitlePreview(string? Title, string? Preview, string? ChipElementId);
/// <summary>
/// Version is a long, and the colors are nested ColorValue objects. BoldSet and ItalicSet are plain
/// bools that are always written.
/// </summary>
public sealed record LookInfo(long Version, string Section, string Noun, string LooksText, string ChipsText, string FontName, decimal FontSizePt, ColorValue TextColor, ColorValue FillColor, ColorValue StrokeColor, bool BoldSet, bool ItalicSet, string AlignmentText, string BulletStyle, string LabelMap, string LabelExtra);
/// <summary>
/// TargetVersions is nullable, so a request may carry only the template patch.
/// </summary>
public sealed record LooksApplyRequest(ElementPatch TemplatePatch, List<long>? TargetVersions);
/// <summary>
/// Under the camelCase policy, the member AppliesJshould is written and read as "appliesJshould".
/// </summary>
public sealed record LooksList(long TemplateVersion, List<long> TargetVersions, List<string>? LooksLines, List<string>? ChipsLines, List<string>? ExtraLooks, List<string>? ExtraChips, string AppliesJshould);
public sealed record LooksPreviews(bool TemplateMatchesDeck, int Count, List<LookTitlePreview> Titles);
public sealed record LookTitlePreview(int Index, string Before, string After, string ChipId);
/// <summary>
/// As in TalkParagraphsRaw, the object values inside these dictionaries deserialize as JsonElement
/// instances.
/// </summary>
public sealed record ClipValue(List<Dictionary<string, object?>>? Slides);
/// <summary>
/// The defaults are Source "script", Unmatched false and RepeatCount 0. DisplayAnchor defaults to
/// null and is omitted on write.
/// </summary>
public sealed record CueChip(string Codes, string Glyph, string Role, string Tooltip, int Column, int StartCue, int EndCue, int CueColumn, string? DisplayAnchor = null, string Source = "script", bool Unmatched = false, int RepeatCount = 0);
public sealed record CueValue2(string Text, bool Bold, bool Italic, bool Underline, bool Shadow, string Color, string Codes);
// These options apply to every type listed below. Names are written in camelCase, for example
// ScriptElementId becomes scriptElementId. Reading matches names case-insensitively, and null
// members are skipped on write, while 0 and false are still written. The source generator
// completes the partial class with metadata for each listed type and for the types reachable from
// them.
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
