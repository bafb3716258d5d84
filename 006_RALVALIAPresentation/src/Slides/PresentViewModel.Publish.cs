/*
 * Gathers the presenter's fields into one PresentState and pushes it to the State property, the
 * audience window and StateChanged listeners, so all three see the same snapshot. Each call
 * rebuilds the whole state rather than patching the last one.
 */
namespace RALVALIA.Presentation.Slides;

public sealed partial class PresentViewModel
{
    /// <summary>
    /// Puts the current fields together as one <see cref="PresentState"/>, hands it to the
    /// audience window and tells every listener. Nothing is published after disposal.
    /// </summary>
    private void Publish()
    {
        // Returning before anything is read means a late call after disposal changes neither State
        // nor the window.
        if (_disposed)
            return;
        var slide = CurrentSlide;
        // position counts among _slides, not by _index. With five slides and position 4, the check
        // 5 < 5 fails, so next is null. VisibleNumber is position + 1, or 0 when there are no
        // slides.
        int position = IndexOfVisible(_index);
        var next = position + 1 < _slides.Count ? _slides[position + 1] : null;
        var activeCue = _activeCueId is null ? null : Cues.FirstOrDefault(cue => cue.Id == _activeCueId);
        // Live content is sent only while presenting on the slide it belongs to. The focus colour
        // is read fresh on each publish and set on a copy.
        var live = _presenting && LiveMatchesCurrentSlide && _live.Current is { } current
            ? current with { FocusColor = _liveFocusColor() }
            : null;
        // VoiceStatus takes the next build's status while voice follow is on and NextBuildStatus
        // returns one; otherwise it takes the stored _voiceStatus.
        var state = new PresentState
        {
            Live = live,
            LivePending = _presenting && _livePending,
            ReduceMotion = _reduceMotion() || _live.ReduceMotion,
            LiveAutomationPaused = live is not null && _live.AutomationPaused,
            IsPresenting = _presenting,
            IsRehearsing = _rehearsing,
            SlideIndex = _index,
            SlideId = slide.SlideId,
            SlideTitle = slide.Title,
            VisibleNumber = _slides.Count == 0 ? 0 : position + 1,
            VisibleCount = _slides.Count,
            BuildStep = _build,
            BuildCount = slide.ClickSteps,
            BlackedOut = _blackout,
            WhiteScreen = _white,
            VoiceFollow = _voice,
            VoiceStatus = _voice && NextBuildStatus(slide) is { } build ? build : _voiceStatus,
            NextTurnPhrase = next is { TurnPhrase.Length: > 0 } ? next.TurnPhrase : null,
            NextTurnRequiresClick = next?.NeedsClick ?? false,
            EndConfirmation = _endConfirmation,
            EscapeArmed = _escapeAt is not null,
            ClickerPaused = _clickerPaused,
            Notice = _notice,
            AudienceTarget = _audienceTarget,
            PresenterFullScreen = _presenterFullScreen,
            CanShareSlides = _presenting && !_rehearsing,
            ShareWindowUp = _sharing,
            Hint = _hint,
            ScriptHidden = ScriptIsHidden(_window.Displays),
            CueOverlayVisible = activeCue is not null,
            ActiveCue = activeCue,
            KeyboardHelp = _keyboardHelp,
            ShowRehearsalSummary = _showRehearsalSummary,
            StartedAt = _startedAt,
        };
        // State is set before the window and listeners are told, so a listener that reads State
        // sees this same snapshot.
        State = state;
        _window.Update(state);
        StateChanged?.Invoke(state);
    }
}
