namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// A LaTeX math equation, rendered in the inspector as a styled <c>&lt;math&gt;</c> placeholder.
/// Carries both LaTeX source (for round-trip editing) and OMML XML (for PowerPoint).
/// </summary>
public sealed record DisplayMath
{
    /// <summary>The raw LaTeX source. Empty for display-math-only invocations.</summary>
    public string Latex { get; set; } = "";
    /// <summary>Human-readable plain-text approximation of the math (used as a fallback label).</summary>
    public string PlainText { get; set; } = "";
    /// <summary>OMML XML fragment (starts with <c>&lt;m:oMath</c>) for embedding in PPTX.</summary>
    public string? Omml { get; set; }
    /// <summary>Font size in points for the rendered formula. Default 30.0.</summary>
    public double FontSize { get; set; } = 30.0;
    /// <summary>Font family for the rendered math text and any fallback plain text. Default "Times New Roman".</summary>
    public string FontFamily { get; set; } = "Times New Roman";
    /// <summary>Text color for the rendered formula. Default #202124.</summary>
    public ColorValue Color { get; set; } = new() { Hex = "202124" };
    /// <summary>True when the math is inline (inside a text paragraph), false when display-only.</summary>
    public bool Inline { get; set; }
}
