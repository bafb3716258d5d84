namespace RALVALIA.Core.Pace;

// The pace cue's text, shared by every place that shows it.
public static class PaceCueText
{
    // Ahead carries a plus sign, behind a minus.
    public static string Text(PaceBandCue cue) =>
        FormattableString.Invariant($"{(cue.Ahead ? "+" : "−")}{cue.LowerSeconds}–{cue.UpperSeconds}")
        + " s " + (cue.Ahead ? "ahead" : "behind");

    // The spoken form of the cue, in words instead of signs.
    public static string SpokenText(PaceBandCue cue) =>
        FormattableString.Invariant($"{cue.LowerSeconds} to {cue.UpperSeconds} seconds ")
        + (cue.Ahead ? "ahead of" : "behind") + " the target";
}
