/*
 * Carries one slide's timing and animation facts as settable values with no logic of its own: word
 * count, actual and target seconds, how the slide opens, heading, and ready-made display lines.
 */
namespace RALVALIA.Core.Slides.Contracts;

/// <summary>One slide's timing and animation facts.</summary>
public sealed record SlideFacts
{
    public int Words { get; set; }
    public double Seconds { get; set; }
    public double TargetSeconds { get; set; }
    public string StartsWith { get; set; } // "word" | "animation"
    public int AnimationsFollowingWords { get; set; }
    public string Heading { get; set; } = "";
    public string DurationLine { get; set; } = "";
    public bool OverTarget { get; set; }
    public string StartLine { get; set; } = "";
    public string AnimationLine { get; set; }
}
