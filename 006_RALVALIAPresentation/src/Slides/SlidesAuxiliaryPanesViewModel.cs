using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The shell's auxiliary panes on top of the deck: on the left, the Outline / All Slides / Talk
/// and Slides content (with a "Back to slides" bar naming whichever one is showing); in the
/// middle, the canvas, the notes under it, and the filmstrip; on the right, an optional Details
/// or Format pane. Plain VM over the bindings — no WinUI — so the layout rules are testable here.
/// </summary>
public sealed partial class SlidesAuxiliaryPanesViewModel : ObservableObject
{
    /// <summary>
    /// The view starts in Slides mode with no side panel open.
    /// </summary>
    private SlidesAuxiliaryMode _mode = SlidesAuxiliaryMode.Slides;
    private SlidesAuxiliarySidePanel _sidePanel = SlidesAuxiliarySidePanel.None;
    private bool _hasSelectedSlide;
    private bool _formatDismissed;
    private bool _objectDeselected;

    // Whether the canvas's pointer is down right now (test seam; see PointerIsDown). Null → the
    // process-wide DefaultPointerIsDown.
    private Func<bool>? _pointerIsDown;

    // How long after the pointer is released before the layout may open the format pane — lets a
    // double tap and a just-finished resize settle for a moment. Null → the shared default.
    private TimeSpan? _settleAfterRelease;

    // The injected clock: every clock this file reads — the press memory, the settle wait and
    // its Task.Delay — goes through it, so a test clock drives them all together.
    private readonly TimeProvider _time;

    // The canvas's most recent press, for the format-pane-on-select rule's short memory of
    // "deliberately moving something" — see NoteCanvasPress and CanvasPressMemory.
    private DateTimeOffset _canvasPressedAt = DateTimeOffset.MinValue;

    // Until this moment the panes open nothing on their own (see BeginCompoundEdit).
    private DateTimeOffset _pausedUntil = DateTimeOffset.MinValue;

    private const double SidePaneWidth = 300;        // matches _sidePanel.Width in XAML — two can be open
    private const double CompactTalkPaneWidth = 220; // talk-and-slides pane that still fits with both
                                                     // panels open and a usable centre column
    private const double MinimumCanvasWidth = 400;

    // Within this of the press, the layout may open the format pane for the selection.
    public TimeSpan CanvasPressMemory { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Without a TimeProvider the real system clock is used for the press memory, settle timing and
    /// delays.
    /// </summary>
    public SlidesAuxiliaryPanesViewModel(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public SlidesAuxiliaryMode Mode
    {
        get => _mode;
        // Every derived Shows/Is/BackBarTitle property reads Mode or SidePanel, so a real change
        // re-raises all of them through NotifyLayout.
        set { if (SetProperty(ref _mode, value)) NotifyLayout(); }
    }

    public SlidesAuxiliarySidePanel SidePanel
    {
        get => _sidePanel;
        set { if (SetProperty(ref _sidePanel, value)) NotifyLayout(); }
    }

    public bool ShowsTalkAndCanvas => Mode == SlidesAuxiliaryMode.Slides;
    public bool ShowsFilmstrip => Mode == SlidesAuxiliaryMode.Slides;
    public bool ShowsDetails => SidePanel == SlidesAuxiliarySidePanel.Details;

    // Slide formatting needs Slides mode and a selected slide.
    public bool ShowsFormat => Mode == SlidesAuxiliaryMode.Slides && SidePanel == SlidesAuxiliarySidePanel.Format && _hasSelectedSlide;

    /// <summary>The right pane holds Details or Format.</summary>
    public bool ShowsSidePanel => ShowsDetails || ShowsFormat;
    public bool ShowsAllSlides => Mode == SlidesAuxiliaryMode.AllSlides;
    public bool ShowsOutline => Mode == SlidesAuxiliaryMode.Outline;
    public bool ShowsTalkAndSlides => Mode == SlidesAuxiliaryMode.TalkAndSlides;
    public bool ShowsBackBar => Mode != SlidesAuxiliaryMode.Slides;
    public bool IsDetailsOpen => SidePanel == SlidesAuxiliarySidePanel.Details;
    public bool IsFormatOpen => SidePanel == SlidesAuxiliarySidePanel.Format;

    /// <summary>
    /// Slides mode has no back bar, so its title is empty.
    /// </summary>
    public string BackBarTitle => Mode switch
    {
        SlidesAuxiliaryMode.TalkAndSlides => "Talk and slides side by side",
        SlidesAuxiliaryMode.Outline => "Start from an outline",
        SlidesAuxiliaryMode.AllSlides => "All slides",
        _ => "",
    };

    /// <summary>Fed from the shell's bindings whenever the current slide changes.</summary>
    public void UpdateSelection(bool hasSelectedSlide)
    {
        // Unchanged input raises no notifications.
        if (_hasSelectedSlide == hasSelectedSlide) return;
        _hasSelectedSlide = hasSelectedSlide;
        // ShowsFormat depends on the slide selection, and ShowsSidePanel depends on ShowsFormat,
        // so both are raised.
        OnPropertyChanged(nameof(ShowsFormat));
        OnPropertyChanged(nameof(ShowsSidePanel));
    }

    /// <summary>Native pane requests (toolbar and Window menu); pure so it's testable here.</summary>
    public bool ShowPane(SlidesShellPane pane)
    {
        switch (pane)
        {
            case SlidesShellPane.AllSlides:     Mode = SlidesAuxiliaryMode.AllSlides; return true;
            case SlidesShellPane.TalkAndSlides: Mode = SlidesAuxiliaryMode.TalkAndSlides; return true;
            case SlidesShellPane.Outline:       Mode = SlidesAuxiliaryMode.Outline; return true;
            // Format goes through ToggleFormat, so requesting it while it is open closes it and
            // marks it dismissed; the other panes only switch Mode.
            case SlidesShellPane.Format:        ToggleFormat(); return true;
            default:                            return false;
        }
    }

    [RelayCommand]
    public void ToggleDetails() => SidePanel = IsDetailsOpen ? SlidesAuxiliarySidePanel.None : SlidesAuxiliarySidePanel.Details;

    // Opening Details keeps the current mode; the inspector itself shows outside Slides mode.
    public void ShowDetails() => SidePanel = SlidesAuxiliarySidePanel.Details;

    [RelayCommand]
    public void ToggleFormat()
    {
        var wasOpen = IsFormatOpen;
        SidePanel = wasOpen ? SlidesAuxiliarySidePanel.None : SlidesAuxiliarySidePanel.Format;
        // Closing Format through the toggle marks it dismissed, and reopening it clears that mark,
        // so selection can auto-open Format again.
        _formatDismissed = wasOpen;
    }

    [RelayCommand]
    public void CloseSidePanel()
    {
        // Only closing Format counts as a dismissal; closing Details leaves the auto-open rule
        // untouched.
        if (IsFormatOpen) _formatDismissed = true;
        SidePanel = SlidesAuxiliarySidePanel.None;
    }

    /// <summary>Whether they've closed Format this session (withholding it pending that). [PR-QA-2b]</summary>
    public bool FormatDismissed => _formatDismissed;

    /// <summary>Selecting reveals Format — but not once dismissed, or while Format is already open. [PR-QA-2]</summary>
    public bool OpensFormatOnSelection =>
        Mode == SlidesAuxiliaryMode.Slides && SidePanel != SlidesAuxiliarySidePanel.Format && !_formatDismissed && !_objectDeselected
        && _time.GetUtcNow() >= _pausedUntil;

    /// <summary>
    /// Holds back opening Format on selection while one user action runs (a context menu is open),
    /// until EndCompoundEdit, or on its own once restoreAfter has passed.
    /// </summary>
    public void BeginCompoundEdit(ActivityPauseReason reason, TimeSpan restoreAfter) => _pausedUntil = _time.GetUtcNow() + restoreAfter;

    public void EndCompoundEdit() => _pausedUntil = DateTimeOffset.MinValue;

    /// <summary>Fed from the shell's canvas bindings: nothing to format means nothing to show. [PR-QA-2c]</summary>
    public void UpdateObjectSelection(bool hasSelectedObject) => _objectDeselected = !hasSelectedObject;

    /// <summary>
    /// Whether the canvas's pointer is down right now, for the settle wait in
    /// OpenFormatForSelectionAsync. Falls back to DefaultPointerIsDown when not set; a null
    /// reader counts as not down.
    /// </summary>
    public Func<bool>? PointerIsDown { get => _pointerIsDown ?? DefaultPointerIsDown; set => _pointerIsDown = value; }

    /// <summary>The process-wide reader behind PointerIsDown; app startup points this at the WinUI hook.</summary>
    public static Func<bool>? DefaultPointerIsDown { get; set; }

    /// <summary>The process-wide release settle behind SettleAfterRelease; app startup points it at Slides' timing.</summary>
    public static TimeSpan DefaultSettleAfterRelease { get; set; }

    /// <summary>
    /// A per-instance value overrides the process-wide default; until one of them is set, the
    /// settle time is zero.
    /// </summary>
    public TimeSpan SettleAfterRelease { get => _settleAfterRelease ?? DefaultSettleAfterRelease; set => _settleAfterRelease = value; }

    /// <summary>The layout calls this on every canvas press; opens Format for a selection soon after. [PR-QA-2a]</summary>
    public void NoteCanvasPress() => _canvasPressedAt = _time.GetUtcNow();

    /// <summary>
    /// Waits out the interaction the press started: only within CanvasPressMemory of the press,
    /// polls every 50 ms (at most 120 times) while OpensFormatOnSelection holds. While the
    /// pointer is down the settle wait restarts; once the pointer has been up for
    /// SettleAfterRelease, opens the format pane if OpensFormatOnSelection still holds.
    /// </summary>
    public async Task OpenFormatForSelectionAsync()
    {
        // A canvas that was never pressed leaves _canvasPressedAt at MinValue, so the gap is huge
        // and this returns at once; likewise for a press older than CanvasPressMemory.
        if (_time.GetUtcNow() - _canvasPressedAt > CanvasPressMemory) return;
        long? releasedAt = null;
        // The 120 polls of 50 ms cap the wait at about six seconds of polling. The loop also stops
        // as soon as OpensFormatOnSelection turns false, for example on dismissal, deselection or
        // leaving Slides mode.
        for (var waits = 0; waits < 120 && OpensFormatOnSelection; waits++)
        {
            if (PointerIsDown?.Invoke() == true)
            {
                // A press during the wait clears the release time, so the settle period starts
                // over from the next release rather than from the first one.
                releasedAt = null;
            }
            else
            {
                // Only the first poll after a release stamps the time; later polls measure from
                // it. With SettleAfterRelease of zero, the pane opens on the first poll that sees
                // the pointer up.
                releasedAt ??= _time.GetTimestamp();
                if (_time.GetElapsedTime(releasedAt.Value) >= SettleAfterRelease)
                {
                    // The condition is read again right before Format is set, so the pane opens
                    // only if the selection still qualifies at that moment.
                    if (OpensFormatOnSelection)
                        SidePanel = SlidesAuxiliarySidePanel.Format;
                    return;
                }
            }
            // The delay runs on the injected TimeProvider, so a test clock that advances the
            // timestamps also completes these waits.
            await Task.Delay(TimeSpan.FromMilliseconds(50), _time);
        }
    }

    [RelayCommand]
    public void BackToSlides() => Mode = SlidesAuxiliaryMode.Slides;

    /// <summary>Escape on a non-slide pane returns to slides; otherwise the shell closes its panel.</summary>
    public bool Escape()
    {
        // Mode is checked first, so Escape outside Slides mode only returns to slides and leaves
        // any open side panel as it was. A second Escape closes the panel.
        if (Mode != SlidesAuxiliaryMode.Slides)
        {
            BackToSlides();
            return true;
        }

        if (SidePanel != SlidesAuxiliarySidePanel.None)
        {
            CloseSidePanel();
            return true;
        }

        return false;
    }

    /// <summary>Narrows the talk pane so the canvas keeps room when a side panel is open or the window is small.</summary>
    public double TalkPaneWidth(double windowWidth)
    {
        // Any side panel counts here, including Format while ShowsFormat is false for lack of a
        // selected slide.
        var inspectorWidth = SidePanel != SlidesAuxiliarySidePanel.None;
        // Two 300-wide side panes plus a 400 canvas need 1000. With a panel open, a 999 window
        // gets the 220 compact width, while 1000 falls through to the rule below.
        if (inspectorWidth && windowWidth - SidePaneWidth - SidePaneWidth < MinimumCanvasWidth)
            return CompactTalkPaneWidth;
        // With no panel, a 900 window leaves 900 - 340 = 560 and gets 340, while 899 gets 300.
        // With a panel open, 1000 - 340 - 300 = 360 is under 560, so it gets 300.
        return windowWidth - 340d - (inspectorWidth ? SidePaneWidth : 0d) < 560d
            ? 300
            : 340;
    }

    private void NotifyLayout()
    {
        OnPropertyChanged(nameof(ShowsTalkAndCanvas));
        OnPropertyChanged(nameof(ShowsFilmstrip));
        OnPropertyChanged(nameof(ShowsDetails));
        OnPropertyChanged(nameof(ShowsFormat));
        OnPropertyChanged(nameof(ShowsSidePanel));
        OnPropertyChanged(nameof(ShowsAllSlides));
        OnPropertyChanged(nameof(ShowsOutline));
        OnPropertyChanged(nameof(ShowsTalkAndSlides));
        OnPropertyChanged(nameof(ShowsBackBar));
        OnPropertyChanged(nameof(IsDetailsOpen));
        OnPropertyChanged(nameof(IsFormatOpen));
        OnPropertyChanged(nameof(BackBarTitle));
    }
}
