namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Hydrated appearance-only overview. Preview layout, placeholders, size and text are absent:
/// template-owned preview geometry must not be mistaken for user talk content.
/// </summary>
public sealed record LookPreviewSet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    public int Fields { get; set; } = 1;
    public ColorValue Background { get; set; } = new();
    public ColorValue Foreground { get; set; } = new();
    public ColorValue Accent { get; set; } = new();
    public bool IsCurrent { get; set; }
    /// <summary>
    /// One background colour per slot, separate from the overall Background.
    /// </summary>
    public List<ColorValue> SlotBackgrounds { get; set; } = [];
    public List<DisplayList> Previews { get; set; } = [];
}

public sealed record LooksPreviews
{
    public List<LookPreviewSet> Looks { get; set; } = [];
    /// <summary>
    /// Null when no look is marked current.
    /// </summary>
    public string? CurrentLook { get; set; }
}

public sealed record ComposerTitlePreviewRequest
{
    /// <summary>Current unsaved slide/talk payload from the composer. The backend fills copies only.</summary>
    public string Talk { get; set; } = "";
}

public sealed record LookTitlePreview
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ColorValue Background { get; set; } = new();
    public DisplayList Preview { get; set; } = new();
}

public sealed record ComposerTitlePreview
{
    /// <summary>
    /// True by default, so a preview counts as sample content until something sets it otherwise.
    /// </summary>
    public bool IsSample { get; set; } = true;
    public string? Kicker { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public List<LookTitlePreview> Looks { get; set; } = [];
}
