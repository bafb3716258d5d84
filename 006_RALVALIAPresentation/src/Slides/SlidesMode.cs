namespace RALVALIA.Presentation.Slides;

public static class SlidesMode
{
    /// <summary>
    /// Pass this switch followed by "on" or "off"; when it appears more than once only the last
    /// occurrence counts.
    /// </summary>
    public const string LaunchArgument = "-RALVALIASlides";
    public const bool Default = true;

    /// <summary>
    /// Read once from the process arguments when the class is first touched, so later argument
    /// changes have no effect.
    /// </summary>
    public static bool IsEnabled { get; } = Resolve(Environment.GetCommandLineArgs());

    // The value after the last launch argument decides: "on" or "off"; a
    // missing or unknown value keeps the default.
    public static bool Resolve(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        int last = -1;
        for (int index = 0; index < arguments.Count; index++)
        {
            if (string.Equals(arguments[index], LaunchArgument, StringComparison.Ordinal))
                last = index;
        }

        // A switch given as the final argument has no value after it and falls back to Default.
        if (last < 0 || last + 1 >= arguments.Count)
            return Default;

        return arguments[last + 1].ToLowerInvariant() switch
        {
            "on" => true,
            "off" => false,
            _ => Default,
        };
    }
}
