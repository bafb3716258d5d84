namespace RALVALIA.Core.Pace;

// The words each place renders, in one file, so the words stay identical everywhere.
public static class PaceCopy
{
    // The display label.
    public const string Label = "Pace";

    // The sheet's own words.
    public const string TargetTitle = "Target length";
    /// <summary>
    /// The range in this help text is the band PaceCueText renders, e.g. "+25–40 s ahead"; keep
    /// both wordings in step.
    /// </summary>
    public const string TargetHelp = "How long the talk should take (minutes:seconds). On the Prompter, RALVALIA shows, as a range, when you are running ahead of or behind that time, e.g. “+25–40 s ahead”. Pauses count. Leave it empty to turn it off.";
    public const string Placeholder = "mm:ss";
    public const string Save = "Save";
    public const string Clear = "Clear";
    public const string Invalid = "Enter minutes:seconds, e.g. 7:30 (up to 4 hours).";
    public const string Locked = "The target can't change while a take runs.";

    // The open action and the tile's meta line.
    public const string SetTargetLength = "Set Target Length…";
    public const string StageEta = "Estimated finish";

    /// <summary>
    /// The formatted text comes from PaceTargetText.Format, so an out-of-range value arrives here
    /// as an empty string.
    /// </summary>
    public static string MetaTarget(string formatted) => "Target " + formatted;

    // The tile's meta line: the armed target, or the empty state before it is set.
    public static string MetaLineTarget(double? seconds) =>
        seconds is { } value && PaceTargetText.Format(value) is { Length: > 0 } text ? MetaTarget(text) : SetTargetLength;

    // The sheet's live preview of the text being typed, so a bad entry is plain before Save.
    public static string Preview(double seconds)
    {
        // Rounds half away from zero, so 89.5 s reads "= 1 min 30 s" and 59.5 s reads "= 1 min".
        var rounded = (long)Math.Round(seconds, MidpointRounding.AwayFromZero);
        var minutes = rounded / 60;
        var remainder = rounded % 60;
        // A whole minute drops the seconds part: 420 s gives "= 7 min", 450 s gives "= 7 min 30
        // s".
        return remainder == 0
            ? FormattableString.Invariant($"= {minutes} min")
            : FormattableString.Invariant($"= {minutes} min {remainder} s");
    }

    // The wording of an armed target.
    public static string Armed(double seconds) => "target " + PaceTargetText.Format(seconds);

    // A label joined with its value.
    public static string Capsule(string label, string value) => label + ", " + value;
}
