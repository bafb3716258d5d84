/*
 * Defines the serializable data contracts for a slide project: enums for surfaces, element kinds,
 * animation presets and triggers, and immutable records for settings, styling tokens, media
 * references, citations, compile diagnostics and source-validation results. Four of the enums
 * carry JsonStringEnumConverter attributes, so System.Text.Json writes them by name;
 * MediaSourceKind has none and is written as a number unless the serializer options add a
 * converter. The records nest into one another, and static defaults such as ProjectSettings.Empty
 * supply starting values. A small static helper builds a fingerprint dictionary of the same shape
 * as ProjectSourceValidationValue.InputFingerprints.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Member names, not the numeric values, appear in the JSON, so renaming a member stops older
/// stored text from reading back into it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SlideSurfaceKind>))]
public enum SlideSurfaceKind
{
    Canvas = 0,
    Reader = 1,
    Mixed = 2
}

[JsonConverter(typeof(JsonStringEnumConverter<SlideElementType>))]
public enum SlideElementType
{
    TextBox = 0,
    Shape = 1,
    Image = 2,
    Video = 3,
    Audio = 4,
    Equation = 5,
    Chart = 6,
    Table = 7,
    Group = 8,
    Connector = 9,
    Icon = 10,
    Link = 11,
    Button = 12,
    Code = 13,
    Source = 14,
    Frame = 15,
    Callout = 16,
    LineChart = 17,
    BarChart = 18,
    PieChart = 19,
    MultiLineChart = 20,
    AreaChart = 21,
    ScatterPlot = 22,
    HistogramChart = 23,
    HeatmapChart = 24
}

[JsonConverter(typeof(JsonStringEnumConverter<AnimationPreset>))]
public enum AnimationPreset
{
    None = 0,
    FadeIn = 1,
    FadeOut = 2,
    AppearFloatUp = 3,
    AppearFloatDown = 4,
    BlurElementIn = 5,
    BlurElementOut = 6,
    ObjectMoveFadeInLeft = 7,
    ViewportFadeUp = 8,
    ViewportFadeLeft = 9,
    BlurUnfadeTextUp = 10,
    BlurUnfadeTextLeft = 11,
    BlurUnfadeInTextLeft = 12,
    BlurUnfadeInTextUp = 13,
    Float = 14,
    AnimatedButton = 15,
    Pulse = 16,
    Zoom = 17,
    BlinkInvert = 18,
    Blink = 19,
    FloatRotate = 20,
    AnimatedButtonRandom = 21,
    Prompt = 22,
    SplashCursor = 23
}

[JsonConverter(typeof(JsonStringEnumConverter<AnimationTrigger>))]
public enum AnimationTrigger
{
    OnClick = 0,
    OnSlideEnter = 1,
    WithPrevious = 2,
    AfterPrevious = 3,
    OnHover = 4,
    OnHoverOff = 5
}

/// <summary>
/// Without explicit values the members take 0 to 3 in declaration order, so reordering them changes
/// the numbers that get serialized.
/// </summary>
public enum MediaSourceKind
{
    None,
    ProjectAsset,
    File,
    Remote
}

/// <summary>
/// As a readonly record struct it has value equality and is copied by value rather than shared by
/// reference.
/// </summary>
public readonly record struct PointValue(double X, double Y);

/// <summary>
/// Either part may be null; equality compares both strings, so a Css-only colour and a
/// ThemeRole-only colour never compare equal.
/// </summary>
public sealed record ColorValue(string? Css = null, string? ThemeRole = null)
{
    /// <summary>
    /// Sets only Css and leaves ThemeRole null; the single instance is shared, and changes made
    /// with a "with" expression produce new records.
    /// </summary>
    public static ColorValue Transparent { get; } = new("transparent");
}

public sealed record ProjectDocumentMetadata(
    string Title,
    string Author,
    string Subject,
    string Summary);

public sealed record CopilotWebSurveySettings(
    bool IncludeDuckDuckGo,
    bool IncludeOpenAlex,
    bool IncludeArxiv,
    bool IncludeSeedDoi)
{
    /// <summary>
    /// All four search sources start switched off.
    /// </summary>
    public static CopilotWebSurveySettings Default { get; } = new(false, false, false, false);
}

public sealed record CopilotFileSettings(
    bool Enabled,
    string Path)
{
    /// <summary>
    /// Starts disabled with an empty path.
    /// </summary>
    public static CopilotFileSettings Default { get; } = new(false, "");
}

public sealed record PresentationScaleSettings(
    double FontScale,
    int MinFontSize,
    int MaxFontSize)
{
    /// <summary>
    /// A font scale of 1.0 with both font-size bounds at 0.
    /// </summary>
    public static PresentationScaleSettings Empty { get; } = new(1.0, 0, 0);
}

/// <summary>
/// SurfaceKind is held as a string rather than as SlideSurfaceKind, so values outside the enum are
/// not rejected by this type.
/// </summary>
public sealed record ProjectSettings(
    ProjectDocumentMetadata Metadata,
    string? PdfAssistantScriptId,
    string? PdfGenerationProfileId,
    string TemplateFamily,
    string? ModuleSlug,
    string SurfaceKind,
    bool ContainsBiologyContent,
    CopilotWebSurveySettings? CopilotWebSurvey,
    CopilotFileSettings? CopilotFile,
    RALVALIA.Core.Slides.ProjectMcpSettings? McpSettings,
    PresentationScaleSettings? PresentationScale)
{
    /// <summary>
    /// The default stores "Canvas" through nameof, which matches the name the enum converter
    /// writes. McpSettings is left null, while the other nested settings get their own defaults.
    /// </summary>
    public static readonly ProjectSettings Empty = new(
        Metadata: new ProjectDocumentMetadata("", "", "", ""),
        PdfAssistantScriptId: null,
        PdfGenerationProfileId: null,
        TemplateFamily: "blank_beamer_like",
        ModuleSlug: null,
        SurfaceKind: nameof(SlideSurfaceKind.Canvas),
        ContainsBiologyContent: false,
        CopilotWebSurvey: CopilotWebSurveySettings.Default,
        CopilotFile: CopilotFileSettings.Default,
        McpSettings: null,
        PresentationScale: PresentationScaleSettings.Empty);
}

public sealed record LinkTargetRef(
    string TargetSlideId);

public sealed record MediaRef(
    MediaSourceKind Kind,
    string Value,
    string? MimeType);

public sealed record ColorPaletteValue(
    string Name,
    ColorValue Primary,
    ColorValue Secondary);

public sealed record ThemeTokensValue(
    string? FontFamily,
    ColorPaletteValue? Palette);

public sealed record GroupTokensValue(
    ColorValue? WireColor,
    ColorValue? BorderColor,
    ColorValue? HeaderBand,
    string? WireStyle);

public sealed record ClaimTokensValue(
    string? Size,
    string? EmphasisStyle,
    string? Align);

public sealed record TextTokensValue(
    int? FontSize,
    int? FontWeight,
    string? Align,
    ColorValue? Ink,
    string? LayoutClass);

public sealed record CalloutTokensValue(
    int? FontSize,
    int? FontWeight,
    string? Align,
    string? LayoutClass);

public sealed record ShapeTokensValue(
    ColorValue? Fill,
    ColorValue? Stroke,
    double? StrokeWidth);

public sealed record ChildPlacementValue(
    double X,
    double Y,
    double Width,
    double Height,
    string? Align,
    string? Role,
    double? Order,
    string? Ref);

public sealed record SurveyCitationValue(
    string Key,
    string? Anchor,
    string Title,
    int? Year,
    string? DocumentType,
    string? Doi,
    string? SourceBuckets,
    int? SourceCount,
    string? Url,
    string? SourceApiId);

public sealed record CompileDiagnosticValue(
    string Severity,
    string Code,
    string Message,
    string? SlideId,
    string? ElementId,
    string? ParameterName,
    string? ExpectedValue,
    string? ActualValue,
    string? SuggestedFix,
    string? SourceFile,
    string? SourceAnchor,
    string? RenderedReference,
    string? ContextJson);

public sealed record ProjectTextTemplateApplicationValue(
    string Target,
    string RequestedName,
    string AppliedName,
    string Source,
    bool Fallback,
    bool Stale,
    string? Error);

public sealed record ProjectSourceValidationWarningValue(
    string? Code,
    string Title,
    string Message,
    string? ReportPath);

public sealed record ProjectSourceValidationValue(
    bool Completed,
    bool Passed,
    string Status,
    int Errors,
    int Warnings,
    int ThemeErrors,
    int ThemeWarnings,
    IReadOnlyList<CompileDiagnosticValue> Diagnostics,
    IReadOnlyList<ProjectSourceValidationWarningValue> SetupWarnings,
    IReadOnlyDictionary<string, string> InputFingerprints,
    string? GeneratedAt,
    ProjectTextTemplateApplicationValue? TextTemplate);

public static class ProjectProtocolCompilerFingerprints
{
    /// <summary>
    /// Each call returns a new dictionary with an ordinal, case-sensitive comparer, so callers may
    /// hold or compare results independently.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Build(string? protocolSha256)
    {
        // Null, empty or whitespace-only input gives an empty dictionary instead of an entry with
        // a blank hash.
        if (string.IsNullOrWhiteSpace(protocolSha256))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        // Any other input becomes the single "protocol_sha256" entry, stored without trimming, so
        // " ab " is kept with its spaces and compares unequal to "ab".
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["protocol_sha256"] = protocolSha256
        };
    }
}
