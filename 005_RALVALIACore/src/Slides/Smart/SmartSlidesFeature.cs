namespace RALVALIA.Core.Slides.Smart;

public static class SmartSlidesFeature
{
    /// <summary>Provider-qualified: changing AI companies requires its own informed choice.</summary>
    public const string ConsentVersion = "CLAUDE-PARAGRAPH-1";
    internal const string Provider = "anthropic";
    internal const string ProcessingRegion = "global";
    public static bool IsOffered => true;
}
