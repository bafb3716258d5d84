namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Whether the slide editor lays text out character by character story flow or as rich boxes.
/// Off is the release path until layout, measurement, emoji, zoom and performance qualification passes.
/// </summary>
public static class SlidesStoryMode
{
    public const string LaunchArgument = "-RALVALIAStory";
    public const bool Default = false;

    /// <summary>
    /// Read once at type initialization, so the mode cannot change while the process runs.
    /// </summary>
    public static bool IsEnabled { get; } = Resolve(Environment.GetCommandLineArgs());

    public static bool Resolve(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var value = -1;
        // The last occurrence of the switch wins, so "-RALVALIAStory on -RALVALIAStory off" resolves
        // to off.
        for (var i = 0; i < arguments.Count; i++)
            if (string.Equals(arguments[i], LaunchArgument, StringComparison.Ordinal))
                value = i;
        // The switch with no following value counts as off.
        if (value < 0 || value + 1 >= arguments.Count)
            return false;
        // Only "on", in any letter case, enables the mode; any other value is off.
        return arguments[value + 1].ToLowerInvariant() switch
        {
            "on" => true,
            "off" => false,
            _ => false
        };
    }
}
