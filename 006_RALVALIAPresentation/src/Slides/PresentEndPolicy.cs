namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Decides how a request to end presentation behaves. A first Esc only arms;
/// a second Esc within three seconds ends, or asks for confirmation while
/// there is output.
/// </summary>
public static class PresentEndPolicy
{
    public static PresentEndAction Decide(
        bool fromEscape,
        bool alreadyConfirming,
        DateTimeOffset? firstEscape,
        DateTimeOffset now,
        bool hasOutput)
    {
        // A request that is not Esc goes straight to confirmation.
        if (!fromEscape)
            return PresentEndAction.Confirm;
        // A confirmation already on screen is kept rather than stacked.
        if (alreadyConfirming)
            return PresentEndAction.KeepConfirmation;
        if (firstEscape is not { } at)
            return PresentEndAction.ArmEscape;

        // Example: first Esc at 10.0 s, second at 12.5 s gives 2.5, within the window; at 13.1 s
        // it re-arms.
        var elapsed = (now - at).TotalSeconds;
        // Clamped at both ends: a negative elapsed arms rather than confirms.
        if (elapsed < 0 || elapsed > 3)
            return PresentEndAction.ArmEscape;
        // With no output there is nothing to lose, so the second Esc ends at once.
        if (!hasOutput)
            return PresentEndAction.End;
        return PresentEndAction.Confirm;
    }
}
