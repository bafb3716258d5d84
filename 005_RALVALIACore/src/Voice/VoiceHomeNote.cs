using System;

namespace RALVALIA.Core.Voice;

/// <summary>
/// The one-time home note saying RALVALIA now recognizes the voice. Pure: the
/// decision over shared inputs.
/// </summary>
public static class VoiceHomeNote
{
    /// <summary>While true, the note is computed but never shown on home.</summary>
    public const bool HiddenByVector = true;

    /// <summary>
    /// Shows once the automatic setting, by the rule, has turned recognition on,
    /// unless the stage is busy or the note was already shown.
    /// </summary>
    public static bool Shows(VoiceRecognitionInputs inputs,
        bool alreadyShown, bool stageBusy)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // A user who chose On never gets the note; only Automatic that the rule turned On
        // qualifies.
        return !stageBusy && !alreadyShown
            && inputs.Setting == VoiceRecognitionSetting.Automatic
            && inputs.Source == VoiceModeSource.Rule
            && inputs.Mode == VoiceGateMode.On;                      // ready and not floor-held
    }

    /// <summary>
    /// True once the voice is no longer ready, so the next readiness shows the
    /// note again.
    /// </summary>
    public static bool ClearsFlag(VoiceRecognitionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Losing readiness, for example after forgetting the voice resets the counts, makes the
        // note eligible again.
        return !inputs.IsReady;
    }

    /// <summary>
    /// <see cref="Shows"/>, unless the note is hidden.
    /// </summary>
    public static bool ShowsOnHome(VoiceRecognitionInputs inputs,
        bool alreadyShown, bool stageBusy, bool hidden = HiddenByVector) =>
        !hidden && Shows(inputs, alreadyShown, stageBusy);
}

/// <summary>
/// The flag lives only in this object, so a new instance starts unshown.
/// </summary>
public sealed class InMemoryVoiceNoteStore : IVoiceNoteStore
{
    public bool Shown { get; private set; }
    public void MarkShown() => Shown = true;
    public void Reset() => Shown = false;
}

/// <summary>
/// Evaluates the note against the shared inputs and owns the flag's lifecycle:
/// the note appears once after readiness, and losing readiness clears the flag,
/// so the next readiness delivers it again.
/// </summary>
public sealed class VoiceNoteController
{
    readonly IVoiceNoteStore store;
    readonly bool hidden;

    public VoiceNoteController(IVoiceNoteStore store,
        bool hidden = VoiceHomeNote.HiddenByVector)
    {
        this.store = store;
        this.hidden = hidden;
    }

    /// <summary>Whether the note showed at the last evaluation.</summary>
    public bool Visible { get; private set; }

    public bool Evaluate(VoiceRecognitionInputs inputs, bool stageBusy)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Cleared before the show check, so the same evaluation already sees the reset flag.
        if (VoiceHomeNote.ClearsFlag(inputs) && store.Shown) store.Reset();
        // Visible is rewritten on every evaluation, not only when the note first shows.
        return Visible = VoiceHomeNote.ShowsOnHome(
            inputs, store.Shown, stageBusy, hidden);
    }

    /// <summary>Marks the note shown and hides it.</summary>
    public void Dismiss() { store.MarkShown(); Visible = false; }
}
