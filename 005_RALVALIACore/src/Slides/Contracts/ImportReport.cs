namespace RALVALIA.Core.Slides.Contracts;

/// <summary>What an import kept, left pending or could not carry over, for the deck as a
/// whole and for each slide.</summary>
public sealed record FidelityItem
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A new item counts as kept until the importer sets another status.
    /// </summary>
    public string Status { get; set; } = "kept"; // kept | pending | gap
    public string Feature { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// Nullable, so an item can stand without being tied to one slide.
    /// </summary>
    public int? SlideNumber { get; set; }
    public string? PlainEnglish { get; set; } = "";
}

public sealed record SlideFidelity
{
    public int Index { get; set; }
    /// <summary>
    /// A new slide reads as Exact until the import marks it otherwise.
    /// </summary>
    public string Badge { get; set; } = "Exact"; // Exact | Pending | NeedsWork | Recreated
    /// <summary>The script text folded into this slide's notes.</summary>
    public string ScriptSource { get; set; } = "";
    public bool HasNotes { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add items without a null check.
    /// </summary>
    public List<FidelityItem> Items { get; set; } = new();
}

public sealed record ImportReport
{
    public string SourceFormat { get; set; } = "RALVALIA";
    public string? Line { get; set; }
    public bool HasWarnings { get; set; }
    public List<FidelityItem> Items { get; set; } = new();
    public List<FidelityItem> DeckNotes { get; set; } = new();
    public List<SlideFidelity> Slides { get; set; } = new();
    /// <summary>
    /// Null means no reading time was set for the deck.
    /// </summary>
    public double? ReadSeconds { get; set; }
}
