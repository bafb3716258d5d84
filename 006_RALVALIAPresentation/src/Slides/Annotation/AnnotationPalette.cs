using System.Collections.Generic;
using System.Linq;
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;

/// <summary>The speaker annotation toolbar's contents together with the rules that keep it
/// usable over a screen-share session. The View is pure presentation and all of it lives
/// here.</summary>
/// <remarks>Everything is in plain words. These controls sit over the speaker's deck while
/// their audience watches, so an icon alone cannot be trusted as the thing being pressed.</remarks>
public static class AnnotationPalette
{
    /// <summary>The short name drawn on a control, one word so five of them fit a narrow
    /// speaker screen without wrapping.</summary>
    public const string UndoWord = "Undo", UndoName = "Undo Annotation", UndoHelp = "Undo the last mark · Ctrl+Z";
    /// <summary>
    /// C is the only single-letter key here that removes every mark at once, so this is the one
    /// label that names the whole effect.
    /// </summary>
    public const string ClearWord = "Clear", ClearName = "Clear annotations", ClearHelp = "Clear every mark · C";
    public const string SaveWord = "Save", SaveName = "Save to Slide", SaveHelp = "Save the marks to the slide · Ctrl+Shift+S";
    public const string MoreWord = "More", MoreHelp = "More tools: playful tools and stamps";
    public const string CloseName = "Put the tools away", CloseHelp = "Put the tools away · Esc";
    /// <summary>Printed once beneath the bar rather than on five buttons: the tools bar is
    /// read by an audience while the speaker points, and repeating the same three key
    /// names by every control is noise that competes with what is being said.</summary>
    public const string KeysLine = "Hold P to draw · L laser · E eraser · C clear · Esc puts the tools away";

    /// <summary>One selectable tool: its <see cref="Glyph"/> drawn over its <see cref="Word"/>,
    /// with <see cref="Help"/> as its tooltip.</summary>
    public sealed record Tile(AnnotationTool Tool, string Word, string Glyph, string Name, string Help);

    /// <summary>
    /// Order here is display order; SwatchHelp takes the first tile matching the active tool, so
    /// each tool should appear once.
    /// </summary>
    public static IReadOnlyList<Tile> Tools { get; } =
    [
        new(AnnotationTool.Pen, "Pen", "\uE70F", "Pen", "Pen · click, or hold P"),
        new(AnnotationTool.Highlight, "Highlight", "\uE7E6", "Highlighter", "Highlighter"),
        new(AnnotationTool.Laser, "Laser", "\uE7C8", "Laser", "Laser pointer · click, or hold L"),
        new(AnnotationTool.Spotlight, "Spotlight", "\uE706", "Spotlight", "Spotlight"),
        new(AnnotationTool.Magnifier, "Zoom", "\uE8A3", "Magnifier", "Zoom lens"),
        new(AnnotationTool.Eraser, "Eraser", "\uE75C", "Eraser", "Eraser · E"),
    ];

    /// <summary>A colour with its name, for tooltips and screen readers that cannot see
    /// the swatch. The order is the order the speaker sees them in.</summary>
    public sealed record Swatch(AnnotationColor Color, string Name);

    /// <summary>
    /// Matching goes through SameInk, which ignores alpha, so two entries differing only in alpha
    /// would make the second unreachable from SwatchOf.
    /// </summary>
    public static IReadOnlyList<Swatch> Colours { get; } =
    [
        new(new AnnotationColor(255, 214, 10, 255), "Yellow"),
        new(new AnnotationColor(255, 255, 255, 255), "White"),
        new(new AnnotationColor(255, 69, 58, 255), "Red"),
        new(new AnnotationColor(10, 132, 255, 255), "Blue"),
        new(new AnnotationColor(48, 209, 88, 255), "Green"),
    ];

    /// <summary>Whether the tool draws a colour at all.</summary>
    public static bool UsesColour(AnnotationTool tool) =>
        tool is AnnotationTool.Pen or AnnotationTool.Highlight;

    /// <summary>Whether two colours are the same ink, comparing the red, green and blue
    /// channels.</summary>
    public static bool SameInk(AnnotationColor a, AnnotationColor b) =>
        a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>The swatch carrying a colour, or null when none matches.</summary>
    public static Swatch? SwatchOf(AnnotationColor color) =>
        Colours.FirstOrDefault(swatch => SameInk(swatch.Color, color));

    /// <summary>A swatch's name together with the honest statement of what it would paint
    /// right now, for its tooltip, so the display does not read as if the tool were
    /// ignoring a click.</summary>
    public static string SwatchHelp(Swatch swatch, AnnotationTool active)
    {
        // Null is rejected up front because the colour branch dereferences the swatch.
        ArgumentNullException.ThrowIfNull(swatch);
        // None counts as a colour tool here, so with nothing selected a swatch still reads as ink.
        // Any other tool without colour must be in Tools, or First throws.
        return active != AnnotationTool.None && !UsesColour(active)
            ? Tools.First(t => t.Tool == active).Word + " draws no colour"
            : swatch.Name + " ink";
    }
}
