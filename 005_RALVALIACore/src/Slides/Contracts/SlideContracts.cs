using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts
{
    /// <summary>Layout for a slide.</summary>
    public enum SlideLayout
    {
        /// <summary>Title-plus-subtitle layout.</summary>
        Title,

        /// <summary>Bulleted content layout.</summary>
        Content,

        /// <summary>Two-column layout.</summary>
        TwoColumn,

        /// <summary>Blank layout — no title row, no layout chrome.</summary>
        Blank,

        /// <summary>
        /// Image-dominant layout: every element in <c>Images</c> is laid
        /// out in a documented order and the renderer reserves a title
        /// strip and left content rail. When a slide has no <c>Images</c>,
        /// the renderer falls back to <see cref="Title"/>.
        /// </summary>
        Picture,
    }

    /// <summary>Renderable element kind.</summary>
    public enum SlideElementKind
    {
        /// <summary>Title text element.</summary>
        Title,

        /// <summary>Subtitle text element.</summary>
        Subtitle,

        /// <summary>Bulleted or numbered body element.</summary>
        Bullets,

        /// <summary>Body text element.</summary>
        Body,

        /// <summary>Image element.</summary>
        Image,
    }

    /// <summary>Image fit mode.</summary>
    public enum ImageFit
    {
        /// <summary>Scale to fit inside the bounding box, preserving aspect ratio.</summary>
        Contain,

        /// <summary>Scale to cover the bounding box, cropping overflow.</summary>
        Cover,
    }

    /// <summary>Text alignment for a text element.</summary>
    public enum TextAlign
    {
        /// <summary>Left-aligned text.</summary>
        Left,

        /// <summary>Centered text.</summary>
        Center,

        /// <summary>Right-aligned text.</summary>
        Right,
    }

    /// <summary>Vertical anchor for a text element.</summary>
    public enum TextAnchor
    {
        /// <summary>Top-aligned text.</summary>
        Top,

        /// <summary>Middle-aligned text.</summary>
        Middle,

        /// <summary>Bottom-aligned text.</summary>
        Bottom,
    }

    /// <summary>Marker style for bulleted lists.</summary>
    public enum BulletStyle
    {
        /// <summary>Unordered round bullet.</summary>
        Bullet,

        /// <summary>Unordered round bullet.</summary>
        Round,

        /// <summary>Unordered square bullet.</summary>
        Square,

        /// <summary>Unordered triangle bullet.</summary>
        Triangle,

        /// <summary>Unordered arrow bullet.</summary>
        Arrow,

        /// <summary>Unordered dash bullet.</summary>
        Dash,

        /// <summary>Ordered decimal list (1, 2, 3, …).</summary>
        Numbered,

        /// <summary>Ordered alphabetic list (A, B, C, …).</summary>
        LetteredUpper,

        /// <summary>Ordered alphabetic list (a, b, c, …).</summary>
        LetteredLower,

        /// <summary>Ordered roman numeral list (I, II, III, …).</summary>
        RomanUpper,

        /// <summary>Ordered roman numeral list (i, ii, iii, …).</summary>
        RomanLower,

        /// <summary>Unordered custom-unicode bullet.</summary>
        Custom,
    }

    /// <summary>Bullet indent level.</summary>
    public enum BulletLevel
    {
        /// <summary>Top-level bullet.</summary>
        L1,

        /// <summary>Second-level (indented) bullet.</summary>
        L2,
    }

    /// <summary>
    /// Light-weight RGB color value.
    /// </summary>
    /// <param name="R">Red channel, 0-255.</param>
    /// <param name="G">Green channel, 0-255.</param>
    /// <param name="B">Blue channel, 0-255.</param>
    public readonly record struct SlideColor(int R, int G, int B);

    /// <summary>
    /// Document-level defaults the writer injects.
    /// </summary>
    public sealed class SlideDocumentSettings
    {
        /// <summary>Gets or sets the minimum font size in points (default 8).</summary>
        public double MinFontSize { get; init; } = 8.0;

        /// <summary>Gets or sets the maximum font size in points (default 88).</summary>
        public double MaxFontSize { get; init; } = 88.0;

        /// <summary>Gets or sets the default font family.</summary>
        public string DefaultFontFamily { get; init; } = "Inter";

        /// <summary>Gets or sets whether the renderer should auto-shrink oversized text.</summary>
        public bool AutoShrinkText { get; init; } = true;
    }

    /// <summary>
    /// Heading-anchor block — flat label/value pairs the preview renders
    /// above the slide canvas. Empty values are skipped by the renderer.
    /// </summary>
    public sealed class SlideAnchors
    {
        /// <summary>Gets or sets the client name.</summary>
        public string? Client { get; init; }

        /// <summary>Gets or sets the title anchor.</summary>
        public string? Title { get; init; }

        /// <summary>Gets or sets the subject anchor.</summary>
        public string? Subject { get; init; }
    }

    /// <summary>Theme palette + font configuration.</summary>
    public sealed class SlideTheme
    {
        /// <summary>Gets or sets the primary color (RGB).</summary>
        public SlideColor Primary { get; init; }

        /// <summary>Gets or sets the secondary color (RGB).</summary>
        public SlideColor Secondary { get; init; }

        /// <summary>Gets or sets the accent color (RGB).</summary>
        public SlideColor Accent { get; init; }

        /// <summary>Gets or sets the page background color (RGB).</summary>
        public SlideColor Background { get; init; }

        /// <summary>Gets or sets the foreground text color (RGB).</summary>
        public SlideColor Foreground { get; init; }

        /// <summary>Gets or sets the title font family.</summary>
        public string? TitleFont { get; init; }

        /// <summary>Gets or sets the body font family.</summary>
        public string? BodyFont { get; init; }
    }

    /// <summary>Text run with optional font overrides.</summary>
    public sealed class SlideTextRun
    {
        /// <summary>Creates a text run holding the given text.</summary>
        public static SlideTextRun Of(string text) => new() { Text = text };
        /// <summary>Gets or sets the run text.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>Gets or sets the run font size in points (validated 8-96).</summary>
        public double? FontSize { get; init; }

        /// <summary>Gets or sets the run bold flag.</summary>
        public bool? Bold { get; init; }

        /// <summary>Gets or sets the run italic flag.</summary>
        public bool? Italic { get; init; }

        /// <summary>Gets or sets the run underline flag.</summary>
        public bool? Underline { get; init; }

        /// <summary>Gets or sets the run color override.</summary>
        public SlideColor? Color { get; init; }
    }

    /// <summary>Image element metadata.</summary>
    public sealed class SlideImage
    {
        /// <summary>Gets or sets the data URI or absolute host path.</summary>
        public string Src { get; init; } = string.Empty;

        /// <summary>Gets or sets the X position in inches.</summary>
        public double X { get; init; }

        /// <summary>Gets or sets the Y position in inches.</summary>
        public double Y { get; init; }

        /// <summary>Gets or sets the width in inches.</summary>
        public double W { get; init; }

        /// <summary>Gets or sets the height in inches.</summary>
        public double H { get; init; }

        /// <summary>Gets or sets the fit mode.</summary>
        public ImageFit Fit { get; init; } = ImageFit.Cover;
    }

    /// <summary>Renderable slide element.</summary>
    public sealed class SlideElement
    {
        /// <summary>Gets or sets the element kind.</summary>
        public SlideElementKind Kind { get; init; } = SlideElementKind.Body;

        /// <summary>Gets or sets the text runs (for title/subtitle/body/bullets).</summary>
        public IReadOnlyList<SlideTextRun>? Runs { get; init; }

        /// <summary>Gets or sets the image (for <see cref="SlideElementKind.Image"/>).</summary>
        public SlideImage? Image { get; init; }

        /// <summary>Gets or sets the X position in inches.</summary>
        public double X { get; init; }

        /// <summary>Gets or sets the Y position in inches.</summary>
        public double Y { get; init; }

        /// <summary>Gets or sets the width in inches.</summary>
        public double W { get; init; }

        /// <summary>Gets or sets the height in inches.</summary>
        public double H { get; init; }

        /// <summary>Gets or sets the rotation in degrees (0..360).</summary>
        public double? Rotation { get; init; }

        /// <summary>Gets or sets whether the element is locked against editing.</summary>
        public bool? Locked { get; init; }

        /// <summary>Gets or sets the element ID for linking rebuilt graphics to source elements.</summary>
        public string? Id { get; init; }

        /// <summary>Gets or sets the paragraph alignment for text-bearing elements.</summary>
        public TextAlign? Align { get; init; }

        /// <summary>Gets or sets the vertical anchor for text-bearing elements.</summary>
        public TextAnchor? Anchor { get; init; }

        /// <summary>Gets or sets whether decorative-line elements should render with a horizontal inset.</summary>
        public bool? Inset { get; init; }

        /// <summary>
        /// Gets or sets the canvas background fill for this element. Set only
        /// for full-bleed background overlays composited by the cromicon
        /// pipeline. Null leaves the page background untouched.
        /// </summary>
        public SlideColor? Background { get; init; }

        /// <summary>Gets or sets the bullet style for bullet-bearing elements.</summary>
        public BulletStyle? Style { get; init; }

        /// <summary>Gets or sets the bullet indent level for bullet-bearing elements.</summary>
        public BulletLevel? Level { get; init; }

        /// <summary>Gets or sets the unicode symbol rendered when <see cref="Style"/> = <see cref="BulletStyle.Custom"/>.</summary>
        public string? Bullet { get; init; }

        /// <summary>Creates a title element seeded with a single text run.</summary>
        public static SlideElement Title(string text) => new() { Kind = SlideElementKind.Title, Runs = new[] { new SlideTextRun { Text = text } } };
    }

    /// <summary>Presentation slideshow.</summary>
    public sealed class SlideDocument
    {
        /// <summary>Gets or sets the renderable slides.</summary>
        public IReadOnlyList<SlideSlide> Slides { get; init; } = Array.Empty<SlideSlide>();

        /// <summary>Gets or sets the document-level settings.</summary>
        public SlideDocumentSettings Settings { get; init; } = new();

        /// <summary>Gets or sets the theme.</summary>
        public SlideTheme Theme { get; init; } = new();

        /// <summary>Gets or sets the heading-anchor block.</summary>
        public SlideAnchors Anchors { get; init; } = new();

        /// <summary>Gets or sets the aspect ratio identifier — 16:9 / 4:3 / A4 / poster.</summary>
        public string AspectRatio { get; init; } = "16:9";

        /// <summary>Gets monotonic mutation counter. Bumped by every setter; renderers and converters key off this so a stale SlideDocument reference reads as a different cache key.</summary>
        public int Version { get; private set; }
    }

    /// <summary>Structured validation issue surfaced by the validator.</summary>
    public sealed class SlideValidationIssue
    {
        /// <summary>Gets or sets the severity (warning/error).</summary>
        public string Severity { get; init; } = "warning";

        /// <summary>Gets or sets the failing field path.</summary>
        public string Field { get; init; } = string.Empty;

        /// <summary>Gets or sets the human-readable message.</summary>
        public string Message { get; init; } = string.Empty;
    }
    /// <summary>AOT source-generated JSON serializer context for the Slides.Contracts types.</summary>
    /// <remarks>
    /// Mirrors the DOCX <c>DocxJsonContext</c> pattern: native AOT forbids
    /// reflection-based serialization, so every JSON-visible POCO must have a
    /// registered source-gen helper.
    /// </remarks>
    [JsonSerializable(typeof(AutoStyleRequest))]
    [JsonSerializable(typeof(AutoStyleResult))]
    [JsonSerializable(typeof(AutoStyleAlternative))]
    [JsonSerializable(typeof(AutoStyleRecommendation))]
    [JsonSerializable(typeof(AutoStyleColor))]
    [JsonSerializable(typeof(AutoStyleColor[]))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(string))]
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true)]
    public sealed partial class AutoStyleJsonContext : JsonSerializerContext;

}
