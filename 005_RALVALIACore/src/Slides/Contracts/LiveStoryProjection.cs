namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Operator-reviewed live-story mapping for the active slide only. Applying it
/// never writes semantic anchors into the slide deck; the saved HTML remains the
/// proprietary source and can be exported unchanged.
/// </summary>
public sealed record LiveStoryProjection
{
    /// <summary>
    /// Revision is a long counter carried with the projection; its meaning is set by whoever reads
    /// and writes it.
    /// </summary>
    public long Revision { get; set; }

    public LiveStorySettings Settings { get; set; } = new();

    /// <summary>
    /// An empty list is the default, so a projection without sentences deserializes to no entries
    /// rather than null.
    /// </summary>
    public List<LiveStorySentence> Sentences { get; set; } = [];
};
