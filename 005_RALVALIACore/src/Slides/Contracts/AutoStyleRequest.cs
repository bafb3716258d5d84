namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// The envelope between the browser and the engine: <c>{ event, context, ownership,
/// imported }</c>.
/// </summary>
public sealed record AutoStyleRequest
{
    /// <summary>
    /// An absent event is read as "insert".
    /// </summary>
    public string Event { get; set; } = "insert";
    /// <summary>
    /// Never null after default construction, even when the payload omits a context.
    /// </summary>
    public AutoStyleContext Context { get; set; } = new();
    public AutoStyleOwnership? Ownership { get; set; }
    public bool Imported { get; set; }
}
