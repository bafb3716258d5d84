namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Live story is on by default, while focus stays off until it is set.
/// </summary>
public sealed record LiveStorySettings
{
    public bool Enabled { get; set; } = true;

    public bool FocusEnabled { get; set; }

    /// <summary>Seconds by which a sentence start anchor leads playback.</summary>
    public double LeadSeconds { get; set; } = 0.30d;
};
