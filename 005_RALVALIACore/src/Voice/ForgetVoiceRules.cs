namespace RALVALIA.Core.Voice;

/// <summary>
/// Reusable Forget rules.
/// </summary>
public static class ForgetVoiceRules
{
    /// <summary>
    /// Whether the Forget button is drawn at all: while a voice is saved, this
    /// run compared voices, or a result is waiting to be said.
    /// </summary>
    public static bool IsDrawn(bool hasVoice, bool witnessRuns, bool resultToSay)
        => hasVoice || witnessRuns || resultToSay;

    /// <summary>
    /// The delete's gate, after the prompt answers: not if a talk began while
    /// the prompt was open, and not while the page is locked now.
    /// </summary>
    public static bool MayDelete(bool takeBegan, bool locked)
        => !takeBegan && !locked;
}
