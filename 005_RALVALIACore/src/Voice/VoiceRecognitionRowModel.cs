namespace RALVALIA.Core.Voice;

public sealed record VoiceRecognitionInputs
{
    public VoiceRecognitionSetting Setting { get; init; }
    public VoiceGateMode Mode { get; init; } = VoiceGateMode.Shadow;
    public VoiceModeSource Source { get; init; } = VoiceModeSource.Rule;
    public int CountedTalks { get; init; }
    public int DistinctDays { get; init; }
    /// <summary>
    /// Defaults used before the hub has a snapshot: five talks over two days.
    /// </summary>
    public int MinTalks { get; init; } = 5;
    public int MinDays { get; init; } = 2;
    public bool IsReady { get; init; }
    public bool IsLocked { get; init; }
}

public static class VoiceRecognitionRowModel
{
    public static IReadOnlyList<VoiceRecognitionSetting> Settings { get; } =
    [
        VoiceRecognitionSetting.Automatic,
        VoiceRecognitionSetting.On,
        VoiceRecognitionSetting.Off
    ];

    public static string Label(VoiceRecognitionSetting setting) => setting switch
    {
        VoiceRecognitionSetting.Automatic => "Automatically",
        VoiceRecognitionSetting.On => "On",
        _ => "Off"
    };

    public static string Talks(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Floors the minimum at 1 so a zero or negative MinTalks never produces "0 of 0"; counted
        // talks are clamped into 0..minimum, e.g. 7 counted with minimum 5 reads as 5 of 5.
        var minimum = Math.Max(1, inputs.MinTalks);
        return VoiceCopy.Talks(Math.Max(0, Math.Min(inputs.CountedTalks, minimum)), minimum);
    }

    public static string StatusLine(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // A launch argument wins over every setting and mode.
        if (inputs.Source == VoiceModeSource.LaunchArgument)
        {
            return "Set for this launch.";
        }

        // Arms are tried in order: On while still in Shadow mode reads as learning before IsReady
        // is considered; Automatic falls to the last two arms.
        return inputs.Setting switch
        {
            VoiceRecognitionSetting.On when inputs.Mode == VoiceGateMode.Shadow => LearningLine(inputs),
            VoiceRecognitionSetting.On when !inputs.IsReady => VoiceCopy.OnEarly(Talks(inputs)),
            VoiceRecognitionSetting.On => "On. RALVALIA listens for your voice.",
            VoiceRecognitionSetting.Off => "Off. RALVALIA follows any voice that reads your script.",
            _ when inputs.Mode != VoiceGateMode.On => LearningLine(inputs),
            _ => "On. RALVALIA listens for your voice."
        };
    }

    private static string LearningLine(VoiceRecognitionInputs inputs)
    {
        var minimumTalks = Math.Max(1, inputs.MinTalks);
        // Enough talks but too few days reports the days still needed, e.g. 5 talks, MinDays 2 and
        // 1 distinct day asks for 1 more day.
        if (inputs.CountedTalks >= minimumTalks && inputs.DistinctDays < inputs.MinDays)
        {
            return VoiceCopy.LearningDays(Talks(inputs), inputs.MinDays - inputs.DistinctDays);
        }

        return VoiceCopy.Learning(Talks(inputs));
    }

    /// <summary>
    /// Whether the host must disable the whole chooser: while locked, or when
    /// a launch argument chose the mode.
    /// </summary>
    public static bool PopUpIsDisabled(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return inputs.IsLocked || inputs.Source == VoiceModeSource.LaunchArgument;
    }

    /// <summary>
    /// The locked reading, <see langword="null"/> while the page works.
    /// </summary>
    public static string? LockedLine(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return inputs.IsLocked ? "Available when you stop reading." : null;
    }

    public static string Help(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Both minimums are floored at 1 so the help never asks for zero talks or days.
        var minimum = Math.Max(1, inputs.MinTalks);
        return VoiceCopy.Help(minimum, Math.Max(1, inputs.MinDays));
    }

    /// <summary>
    /// The accessible name a platform's row should carry: the row's own name,
    /// its setting, then its current reading.
    /// </summary>
    public static string VoiceOverLabel(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var status = Spoken(StatusLine(inputs));

        // A reading that already starts with the setting's name would read it twice.
        var leading = Label(inputs.Setting).ToLowerInvariant() + ", ";
        if (status.StartsWith(leading, StringComparison.Ordinal))
        {
            status = status[leading.Length..];
        }

        return $"Recognize my voice, {Label(inputs.Setting)}, {status}";
    }

    /// <summary>
    /// A status or help line turned into the phrase an accessibility label reads:
    /// no trailing period, ": " and ". " become commas, a parenthetical is spoken
    /// without its parentheses, and the first character is lowercased.
    /// </summary>
    public static string Spoken(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        var spoken = line;
        // Only one trailing period is dropped; replacements then turn "Off. RALVALIA follows ..." into
        // "off, RALVALIA follows ...".
        if (spoken.EndsWith('.'))
        {
            spoken = spoken[..^1];
        }

        spoken = spoken.Replace(": ", ", ", StringComparison.Ordinal)
            .Replace(". ", ", ", StringComparison.Ordinal)
            .Replace(" (", ", ", StringComparison.Ordinal)
            .Replace(")", "", StringComparison.Ordinal);
        // An empty line stays empty rather than indexing past its end.
        return spoken.Length == 0 ? spoken : char.ToLowerInvariant(spoken[0]) + spoken[1..];
    }
}
