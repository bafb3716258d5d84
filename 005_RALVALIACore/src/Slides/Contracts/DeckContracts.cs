using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts;

// ChipInfo and TalkProjectionRequest moved here out of Contracts.3.cs, ElementPatch, EditResult,
// EditTextRun and RectValue out of SlideProjectContracts.cs; both files stay out as copies. The other
// types had no copy their callers fit: their members are the ones the callers in Core, Rendering,
// Presentation and Infrastructure read and write.

public sealed record DeckSummary
{
    /// <summary>Revision of the deck this summary was read at.</summary>
    public long Revision { get; init; }

    public string Title { get; init; } = "";

    public double Width { get; init; } = 1280;

    public double Height { get; init; } = 720;

    /// <summary>Id of the deck's look or template set.</summary>
    public string? Look { get; init; }

    public bool Dirty { get; init; }

    public bool CanUndo { get; init; }

    public bool CanRedo { get; init; }

    public List<SlideSummary> Slides { get; init; } = [];

    public SelectionState Selection { get; init; } = new();
}

public sealed record SlideSummary
{
    public string Id { get; init; } = "";

    public int Index { get; init; }

    /// <summary>Index plus one, as shown to the user.</summary>
    public int Number { get; init; }

    public string Title { get; init; } = "";

    public bool Hidden { get; init; }

    /// <summary>Changes whenever what the slide's thumbnail shows changes.</summary>
    public string ThumbKey { get; init; } = "";

    /// <summary>The slide's kind, as a new slide of the same kind is inserted.</summary>
    public string Kind { get; init; } = "";

    public int Words { get; init; }

    public List<ChipInfo> Chips { get; init; } = [];
}

public sealed record SelectionState
{
    public int SlideIndex { get; init; }

    public List<string> ElementIds { get; init; } = [];

    public string? PrimaryId { get; init; }
}

public sealed record ChipInfo
{
    public string Id { get; init; }

    public string Kind { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double W { get; init; }

    public double H { get; init; }

    /// <summary>
    /// The optional members below apply only to some chip kinds. They are dropped from the JSON
    /// when null, so each chip carries just its own extras.
    /// </summary>
    public string? Formula { get; init; }

    public string? Text { get; init; }

    public MediaEditingValue? Media { get; init; }

    public uint? MathSize { get; init; }

    public bool? MathSmall { get; init; }

    public bool? MathSymbol { get; init; }

    public ColorValue? MathColor { get; init; }
}

public sealed record ColorValue
{
    /// <summary>Six hex digits, RRGGBB, without '#'.</summary>
    public string Hex { get; init; } = "000000";

    public double Opacity { get; init; } = 1;
}

public sealed record RectValue
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}

public sealed record SlidesError
{
    public string Code { get; init; } = "";

    public string Message { get; init; } = "";
}

public sealed record MeasureTextRequest
{
    public List<MeasureRun> Runs { get; init; } = [];

    /// <summary>Zero or less means no wrapping.</summary>
    public double Width { get; init; }

    /// <summary>Zero or less means no limit.</summary>
    public int MaxLines { get; init; }

    public string Alignment { get; init; } = "left";

    /// <summary>A multiple of the line height; zero or less leaves it unset.</summary>
    public double LineSpacing { get; init; }
}

public sealed record MeasureTextResult
{
    public double Height { get; set; }

    public List<MeasuredLine> Lines { get; set; } = [];

    public bool Fits { get; set; } = true;

    /// <summary>True when the measure is an estimate rather than real shaping.</summary>
    public bool Approx { get; set; }
}

public sealed record MeasuredLine
{
    /// <summary>Offset in the runs' joined text.</summary>
    public int Start { get; init; }

    public int Length { get; init; }

    public double Width { get; init; }

    public double Baseline { get; init; }
}

public sealed record ImageInfoRequest
{
    public string? Ext { get; init; }

    /// <summary>The image, base64.</summary>
    public string Bytes { get; init; } = "";
}

public sealed record ImageInfoResult
{
    public int Width { get; init; }

    public int Height { get; init; }

    public string Format { get; init; } = "";

    public bool HasAlpha { get; init; }
}

public sealed record RasterizeRequest
{
    public DisplayElement Element { get; init; } = new();

    public int Width { get; init; }

    public int Height { get; init; }

    public double Scale { get; init; } = 1;
}

public sealed record LookInfo
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public int Fields { get; init; }

    public ColorValue Background { get; init; } = new();

    public ColorValue Foreground { get; init; } = new();

    public ColorValue Accent { get; init; } = new();
}

public sealed record LooksList
{
    public List<LookInfo> Looks { get; init; } = [];
}

public sealed record LooksApplyRequest
{
    public string Look { get; init; } = "";
}

public sealed record TalkParagraph
{
    public string SlideId { get; init; } = "";

    public string Text { get; init; } = "";

    /// <summary>Number of the slide these words belong to.</summary>
    public int ChipNumber { get; init; }

    public string ChipLabel { get; init; } = "";

    /// <summary>True when the slide has no words yet.</summary>
    public bool Empty { get; init; }
}

public sealed record MatchChoiceRequest
{
    public int Paragraph { get; init; }

    /// <summary>Slide index, from 0.</summary>
    public int Slide { get; init; }
}

public sealed record MatchChangeResult
{
    /// <summary>False when the core refused the choice; nothing changed then.</summary>
    public bool Ok { get; init; }

    public long Revision { get; init; }

    public MatchResult Match { get; init; } = new();
}

public sealed record MatchResult
{
    /// <summary>True when the match could compare meaning, not only words.</summary>
    public bool Meaning { get; init; }

    public string Headline { get; init; } = "";

    public string Subline { get; init; } = "";

    public List<ReviewRow> Rows { get; init; } = [];

    public List<MatchLink> Links { get; init; } = [];

    /// <summary>Paragraphs whose slide the match is not sure of.</summary>
    public List<int> Unsure { get; init; } = [];
}

public sealed record MatchLink
{
    public int Paragraph { get; set; }

    public int Slide { get; set; }

    public bool Sure { get; set; }

    public double? Margin { get; set; }

    public bool Kept { get; set; }

    public string ParagraphText { get; set; } = "";

    public string FirstSpokenLine { get; set; } = "";
}

public sealed record TalkProjectionRequest
{
    public string? Parent { get; init; }

    public uint Slide { get; init; }

    public uint Index { get; init; }
}

/// <summary>
/// Every property defaults to null, and a patch holds only the fields it sets, so a null value is
/// indistinguishable from a field that was never set.
/// </summary>
public sealed record ElementPatch
{
    public RectValue? Frame { get; init; }
    public double? Rotation { get; init; }
    public string? Name { get; init; }
    public string? AltText { get; init; }
    public bool? Locked { get; init; }
    public string? Hyperlink { get; init; }
    public string? Alignment { get; init; }
    public string? VerticalAlignment { get; init; }
    public string? ShapePreset { get; init; }
    public ColorValue? Fill { get; init; }
    public ColorValue? Stroke { get; init; }
    public double? StrokeWidth { get; init; }
    public string? ListStyle { get; init; }
    public string? EquationSource { get; init; }
    public double? EquationFontSize { get; init; }
    public ColorValue? EquationColor { get; init; }
    public ChartDataValue? Chart { get; init; }
    public MediaEditingValue? Media { get; init; }
}

public sealed record EditResult
{
    public long Revision { get; init; }
    /// <summary>
    /// Undo and redo names default to empty strings rather than null.
    /// </summary>
    public string UndoName { get; init; } = "";
    public string RedoName { get; init; } = "";
    public bool CanUndo { get; init; }
    public bool CanRedo { get; init; }
    public string? NewSlideId { get; init; }
    /// <summary>
    /// Initialised to an empty list so callers can enumerate it without a null check when an edit
    /// creates no elements.
    /// </summary>
    public List<string> NewElementIds { get; init; } = new();
    public SelectionState Selection { get; init; } = new();
    /// <summary>
    /// Defaults to true, so a result built without setting it reports a change; a no-op edit has to
    /// set it to false explicitly.
    /// </summary>
    public bool Changed { get; init; } = true;
}

/// <summary>
/// Formatting fields are nullable, so null leaves that attribute unset, while Text defaults to an
/// empty string and is never null after construction.
/// </summary>
public sealed record EditTextRun
{
    public string Text { get; set; } = "";
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public ColorValue? Color { get; set; }
    public string? Hyperlink { get; set; }
    public double? FontWeight { get; set; }
    public double? LetterSpacing { get; set; }
    public string? Capitalization { get; set; }
    public double? BaselineShift { get; set; }
}

public sealed record MatchRunRequest
{
    /// <summary>The talk's paragraphs, in order.</summary>
    public List<string> Paragraphs { get; init; } = [];
}
