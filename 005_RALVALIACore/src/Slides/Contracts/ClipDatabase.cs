using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Record equality compares these lists by reference, not by contents, so two instances with equal
/// items are still unequal unless they share the same list objects.
/// </summary>
public sealed record TemplateSetInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Collection { get; set; } = "general";
    public TemplateSetField AcademicField { get; set; }
    /// <summary>
    /// Nothing here keeps LayoutCount in step with Layouts.Count, so code that fills one must set
    /// the other.
    /// </summary>
    public int LayoutCount { get; set; }
    public List<TemplateSetLayout> Layouts { get; set; } = new();
    public ColorValue Background { get; set; } = new();
    public ColorValue Foreground { get; set; } = new();
    public ColorValue Accent { get; set; } = new();
    /// <summary>
    /// Unlike the list properties, Preview has no initializer.
    /// </summary>
    public DisplayList Preview { get; set; }
    public List<DisplayList> Strip { get; set; } = new();
    public List<DisplayList> Previews { get; set; } = new();
    public List<ColorValue> SlotBackgrounds { get; set; } = new();
    public List<AssetBytes> Assets { get; set; } = new();
}

public sealed record TalkIdeasRequest
{
    public string Text { get; set; } = "";
}

public sealed record TalkIdeasResult
{
    /// <summary>
    /// Count is stored apart from Starts, and nothing here keeps the two equal.
    /// </summary>
    public int Count { get; set; }
    public List<int> Starts { get; set; } = new();
}

public sealed record SlideDraft
{
    public string Layout { get; set; } = "points";
    public string Title { get; set; } = "";
    /// <summary>
    /// Kicker through Attribution have no initializer and stay null unless set, while Title and
    /// Script start empty.
    /// </summary>
    public string Kicker { get; set; }
    public string Subtitle { get; set; }
    public List<DraftPoint> Points { get; set; } = new();
    public string Number { get; set; }
    public string Caption { get; set; }
    public string Quote { get; set; }
    public string Attribution { get; set; }
    public List<DraftColumn> Columns { get; set; } = new();
    public string Script { get; set; } = "";
    public SlideProvenance Provenance { get; set; }

    /// <summary>
    /// This dictionary has no initializer, unlike the lists above, so it is null until assigned and
    /// readers must check for that.
    /// </summary>
    public Dictionary<string, DraftSourceSpan> SourceSpans { get; set; }
}

public sealed record DraftSourceSpan
{
    /// <summary>
    /// Nothing here checks that StartToken is not greater than EndToken.
    /// </summary>
    public int StartToken { get; set; }
    public int EndToken { get; set; }
}
