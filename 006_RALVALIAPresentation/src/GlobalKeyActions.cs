using RALVALIA.Core.Settings;

namespace RALVALIA.Presentation;

/// <summary>Handles the global pause/resume and stop keys while a talk is live.</summary>
public sealed class GlobalKeyActions(
    ITalkTransport transport, TimeProvider clock, Action<Action> post,
    Func<GlobalShortcutSet> shortcuts, Action<string?> showStopHint)
    : IDisposable
{
    public static bool IsLive(TalkStage stage) => stage is TalkStage.Reading or TalkStage.Paused
        or TalkStage.Opening;

    /// <summary>The pause/resume key's label, or null when no talk is live or the
    /// key was refused.</summary>
    public static string? ResumeKey(GlobalShortcutSet set, bool live, bool refused) =>
        live && !refused ? set.PauseResume?.Label : null;

    private readonly StopDoublePressModel _doublePress = new();
    /// <summary>
    /// Press times are seconds since construction, read from the injected clock.
    /// </summary>
    private readonly long _origin = clock.GetTimestamp();
    private ITimer? _hintTimer;
    private int _hintGeneration;

    public void Pressed(int bindingId)
    {
        var stage = transport.Stage;
        if (!IsLive(stage)) return;
        // Maps the raw binding id to an action; any other id yields null.
        GlobalShortcutAction? action = bindingId == GlobalShortcutSet.BindingId(GlobalShortcutAction.PauseResume) ? GlobalShortcutAction.PauseResume :
            bindingId == GlobalShortcutSet.BindingId(GlobalShortcutAction.StopReading) ? GlobalShortcutAction.StopReading : null;
        if (action is not { } reaction) return;        // an id this build never bound
        var current = shortcuts();
        if (current[reaction] is null) return;         // the binding was cleared

        // Pause/resume acts on a single press in every live stage.
        if (reaction == GlobalShortcutAction.PauseResume) { transport.PlayPause(); return; }
        // Stop is honoured only while paused or opening, so a press during reading neither
        // stops nor arms the double press.
        if (stage is not (TalkStage.Paused or TalkStage.Opening)) return;
        // The first press only arms the double press and shows a hint naming the stop key; a
        // second press that the model accepts stops the talk.
        if (!_doublePress.Press(Now()))
        {
            ShowHint(GlobalShortcutCopy.StopPressAgain(current.LabelOf(GlobalShortcutAction.StopReading)));
            return;
        }
        ClearHint();
        transport.Stop();
    }

    /// <summary>Talk ended: a pending Stop press must not leak across sessions.</summary>
    public void Reset()
    {
        _doublePress.Reset();
        ClearHint();
    }

    public void Dispose()
    {
        _hintTimer?.Dispose();
        _hintTimer = null;
    }

    private double Now() => clock.GetElapsedTime(_origin).TotalSeconds;

    // The timer fires off the UI thread, so the hint is cleared through post.
    private void ShowHint(string line)
    {
        // Bumping the generation invalidates any earlier timer's pending clear.
        var generation = ++_hintGeneration;
        showStopHint(line);
        _hintTimer?.Dispose();
        _hintTimer = clock.CreateTimer(_ => post(() =>
        {
            // A timer dying as its successor appears must not erase a fresh hint.
            if (generation == _hintGeneration) showStopHint(null);
        }), null, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
    }

    private void ClearHint()
    {
        // The bump also cancels a clear already posted by a fired timer.
        _hintGeneration++;
        _hintTimer?.Dispose();
        _hintTimer = null;
        showStopHint(null);
    }
}
