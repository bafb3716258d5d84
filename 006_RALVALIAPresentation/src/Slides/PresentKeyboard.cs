using System.Globalization;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// A key press during presentation. <c>Question</c> is produced by any key
/// whose typed character is "?", including a remapped key on another layout.
/// </summary>
public readonly record struct PresentKeyPress(
    PresentKey Key,
    bool Shift = false,
    bool Alt = false,
    bool Control = false,
    bool IsRepeat = false,
    char Digit = '\0');

/// <summary>
/// Handles presentation input before it reaches Script or the slide note.
/// </summary>
public sealed class PresentKeyboard
{
    private PresentViewModel _presenter;
    private readonly TimeProvider _time;
    private string _number;
    private DateTimeOffset _numberAt;

    public PresentKeyboard(PresentViewModel presenter, TimeProvider? time = null)
    {
        _presenter = presenter;
        _time = time ?? TimeProvider.System;
        _number = "";
        _numberAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Asks the shell to stop even though a text box owns keyboard focus.
    /// </summary>
    public Func<bool, bool>? StopShortcut { get; set; }

    /// <summary>
    /// Resolves which key a press is, from its hardware position and the
    /// character it produced.
    ///
    /// A typed "?" is read as Question on every layout. A "." from a position
    /// that maps to nothing is read as Period. A position mapped to Question
    /// that typed some other character is not Question. A press with no
    /// character keeps its position.
    /// </summary>
    public static PresentKey Resolve(PresentKey byPosition, char typed)
    {
        if (typed == '?')
            return PresentKey.Question;
        if (typed == '.' && byPosition == PresentKey.Other)
            return PresentKey.Period;
        if (typed != '\0' && byPosition == PresentKey.Question)
            return PresentKey.Other;
        return byPosition;
    }

    /// <summary>
    /// Acts on a press and returns whether it was consumed.
    /// </summary>
    public bool Handle(PresentKeyPress press, bool typingInTextBox = false)
    {
        var state = _presenter.State;

        if (press.Key == PresentKey.Period && press.Control && !press.Shift && !press.Alt)
        {
            // A handler that claims the chord wins even while a text box has focus, so it runs
            // before the presenting check.
            if (StopShortcut?.Invoke(press.IsRepeat) == true)
                return true;
            // Outside presentation with no active output the chord is left to the application.
            if (!state.IsPresenting && !_presenter.HasActiveOutput)
                return false;
            // A held chord is still consumed, but only the first press requests the end, so one
            // confirmation is raised rather than many.
            if (!press.IsRepeat)
                _presenter.RequestEnd(fromEscape: false);
            return true;
        }

        // Every key below this point is ignored while typing in a text box, so digits and letters
        // reach the box.
        if (!state.IsPresenting || typingInTextBox)
            return false;
        // Other Ctrl chords are left to the application.
        if (press.Control)
            return false;
        // Alt+Right shows the next cue; other Alt chords are left alone.
        if (press.Alt)
        {
            if (press.Key == PresentKey.Right)
            {
                if (!press.IsRepeat)
                    _presenter.ShowNextCue();
                return true;
            }

            return false;
        }

        // C closes an open cue.
        if (state.ActiveCue is not null && press.IsRepeat == false && press.Key == PresentKey.C)
        {
            _presenter.CloseCue();
            return true;
        }

        if (press.Key == PresentKey.Question)
        {
            _presenter.ToggleKeyboardHelp();
            return true;
        }

        // Number entry: digits typed within three seconds of each other build
        // a slide number, and Return goes there.
        var now = _time.GetUtcNow();
        if (press.Key == PresentKey.Digit)
        {
            // A gap of more than three seconds starts a new number, so stale digits are dropped.
            if (now - _numberAt > TimeSpan.FromSeconds(3)) _number = "";
            _numberAt = now;
            _number += press.Digit;
            // Only the last four digits are kept: typing 1,2,3,4,5 leaves "2345".
            _number = _number.Length > 4 ? _number[^4..] : _number;
            _presenter.SetNotice($"Go to slide {_number} · press Return");
            return true;
        }

        // With no digits pending the parse fails and Return falls through to the switch.
        if (press.Key == PresentKey.Enter && int.TryParse(_number,
                NumberStyles.None, CultureInfo.InvariantCulture, out var typed))
        {
            _number = "";
            _presenter.SetNotice(null);
            // The number is cleared even when it is out of range or stale; 0 or a number above
            // VisibleCount goes nowhere.
            if (now - _numberAt <= TimeSpan.FromSeconds(3) && typed > 0 && typed <= state.VisibleCount)
                _presenter.GoToVisible(typed);
            return true;
        }

        // A held key is consumed without acting; only an unmapped key or
        // Return falls through.
        if (press.IsRepeat && press.Key is not (PresentKey.Other or PresentKey.Enter))
            return true;

        switch (press.Key)
        {
            case PresentKey.Left:
            case PresentKey.Up:
            case PresentKey.PageUp:
                _presenter.Previous();
                return true;
            case PresentKey.Right:
            case PresentKey.Down:
            case PresentKey.PageDown:
                _presenter.Next();
                return true;
            case PresentKey.Space:
                if (press.Shift)
                    _presenter.Previous();
                else
                    _presenter.Next();
                return true;
            case PresentKey.Home:
                _presenter.First();
                return true;
            case PresentKey.End:
                _presenter.Last();
                return true;
            case PresentKey.B:
            // Blackout and white screen are exclusive: each clears the other before toggling
            // itself.
            case PresentKey.Period:
                _presenter.SetWhiteScreen(false);
                _presenter.SetBlackout(!state.BlackedOut);
                return true;
            case PresentKey.W:
                _presenter.SetBlackout(false);
                _presenter.SetWhiteScreen(!state.WhiteScreen);
                return true;
            case PresentKey.V:
                // The task is discarded, so the press is consumed without waiting for the voice
                // toggle.
                _ = _presenter.ToggleVoiceAsync();
                return true;
            case PresentKey.Escape:
                // With help open, Escape closes it and does not arm the end.
                if (state.KeyboardHelp)
                    _presenter.ToggleKeyboardHelp();
                else
                    _presenter.RequestEnd(fromEscape: true);
                return true;
            default:
                return false;
        }
    }
}
