using System;
using System.Collections.Generic;
using System.Linq;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;
namespace RALVALIA.Core.Prompter;
/// <summary>The far-text presentation: view state derived from engine events.</summary>
public sealed class FarDisplay
{
    private readonly ReadingSession _session;
    private readonly FollowedSkipRecord _skips;
    private readonly FarTapHandler _tap;
    private readonly FarAccessHandler _access;
    private string[]? _words;
    private ReadingPhase _phase;
    private bool _holding;
    private bool _suppressed;
    private bool _detached;
    // Band and chain start last passed to the skip record.
    private int? _seenBand;
    private int? _seenChain;
    // The engine and main skip pair last reported through MainSkipDiffered.
    private (WordRun? Engine, WordRun? Main)? _reportedDifference;
    /// <summary>Creates the display over the reading session and subscribes to its events.</summary>
    public FarDisplay(ReadingSession session, Action<TimeSpan, Action> schedule)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _phase = session.Phase;
        Presentation = new FarPresentation(schedule);
        _skips = new FollowedSkipRecord(count => FollowedSkipConfirmed?.Invoke(count));
        _tap = new(() => PlaceShown, () => SendClick(FarClickOrigin.Pointer));
        _access = new(() => Presentation.Band is null ? null : StartWord, DisplayWords, () => PlaceShown, () => SendClick(FarClickOrigin.AccessKey));
        Presentation.Changed += OnPresentationChanged;
        session.FarReceived += OnFar;
        session.CursorApplied += OnCursor;
        session.PhaseChanged += OnPhase;
        session.StatusChanged += OnStatus;
    }
    /// <summary>The presentation state: chain and fade.</summary>
    public FarPresentation Presentation { get; }
    /// <summary>The displayed band.</summary>
    public int? ControllerBand { get; private set; }
    public bool Lingering { get; private set; }
    public FarLevel? Level { get; private set; }
    /// <summary>The engine's direction for the displayed band.</summary>
    public FarDirection BandDirection { get; private set; }
    public FarHideReason? LastHideReason { get; private set; }
    /// <summary>The band's take-start word.</summary>
    public int TakeStart { get; private set; }
    /// <summary>The first word of the place span, or 0 when no band is displayed.</summary>
    public int StartWord
    {
        get
        {
            if (Presentation.Band is not int band) { return 0; }
            return FarPaint.StartWord(Presentation.ChainStart, band, TakeStart);
        }
    }
    /// <summary>The engine's span start for the displayed band, as last sent.</summary>
    public int? EngineStartWord { get; private set; }
    /// <summary>While set, the place is not shown.</summary>
    public bool Suppressed
    {
        get => _suppressed;
        set { if (_suppressed == value) { return; } _suppressed = value; Notify(); }
    }
    /// <summary>A band is current, not suppressed, fully faded in.</summary>
    public bool PlaceShown => !_suppressed && Presentation.Band is not null && Presentation.Opacity == 1;
    /// <summary>The main body's own skip, computed from the current frame.</summary>
    public WordRun? MainSkip { get; private set; }
    /// <summary>The engine's announced skip, or null when the announced run is incomplete or empty.</summary>
    public WordRun? EngineMainSkip { get; private set; }
    /// <summary>Skips confirmed out of far areas, as counted by the skip record.</summary>
    public int FollowedSkips => _skips.FollowedSkips;
    /// <summary>The session's message when a far click was refused.</summary>
    public string? ClickFailure { get; private set; }
    /// <summary>The accessible value of the place words, or empty when there are none.</summary>
    public string AccessibleValue
    {
        get
        {
            var words = _access.PlaceWords();
            return words is null ? "" : FarAccess.Value(words);
        }
    }
    public event Action? Changed;
    /// <summary>Raised when this display's own skip changes.</summary>
    public event Action? MainSkipChanged;
    /// <summary>Raised once for each differing pair of the engine's skip and this display's own skip; rearmed when they agree again.</summary>
    public event Action<WordRun?, WordRun?>? MainSkipDiffered;
    /// <summary>Raised with the count the skip record confirms.</summary>
    public event Action<int>? FollowedSkipConfirmed;
    /// <summary>Whether the far region has a band to show: one is current and not suppressed, fading or not.</summary>
    public bool RegionVisible => !_suppressed && Presentation.Band is not null;
    /// <summary>Routes a panel-relative tap; true when it landed on the shown band and the click was sent.</summary>
    public bool Tap(double x, double y, double width, double height) =>
        _tap.Handle(x, y, width, height) == FarTapRoute.BandClick;
    /// <summary>Activates the place through the access handler.</summary>
    public bool Activate() => _access.Activate();
    /// <summary>Handles Tab: sends a far click when the keys resolve to a click.</summary>
    public FarTabResult Tab(bool command, bool isRepeat)
    {
        var reading = _session.Phase is ReadingPhase.Reading or ReadingPhase.Starting;
        var result = FarKeys.Tab(reading, command, isRepeat, ControllerBand is not null && !_suppressed);
        if (result == FarTabResult.Click) { SendClick(FarClickOrigin.Tab); }
        return result;
    }
    /// <summary>The place words from the access handler.</summary>
    public IReadOnlyList<string> PlaceWords() => _access.PlaceWords()!;
    /// <summary>Unsubscribes from the session and the presentation; later calls do nothing.</summary>
    public void Detach()
    {
        if (_detached) { return; }
        _detached = true;
        Presentation.Changed -= OnPresentationChanged;
        _session.FarReceived -= OnFar;
        _session.CursorApplied -= OnCursor;
        _session.PhaseChanged -= OnPhase;
        _session.StatusChanged -= OnStatus;
    }
    private void OnFar(EngineEvent e)
    {
        switch (e)
        {
            case FarBandChanged band:
                ApplyBand(band.Band);
                break;
            case FarMainSkipChanged skip:
                {
                    // A run needs both ends and a positive length; From 5 and To 5 gives null.
                    EngineMainSkip = skip is { From: { } from, To: { } to } && to > from ? new(from, to) : null;
                    CompareMainSkip();
                    break;
                }
        }
    }
    /// <summary>Reports a difference between the engine's skip and this display's own skip once per differing pair.</summary>
    private void CompareMainSkip()
    {
        // Agreement rearms the report, so a pair that recurs later is raised again.
        if (EngineMainSkip == MainSkip) { _reportedDifference = null; return; }
        var difference = (EngineMainSkip, MainSkip);
        if (_reportedDifference == difference) { return; }
        _reportedDifference = difference;
        MainSkipDiffered?.Invoke(EngineMainSkip, MainSkip);
    }
    private void ApplyBand(FarBand band)
    {
        TakeStart = band.TakeStart;
        EngineStartWord = band.StartWord;
        if (band.Action == FarAction.Idle)
        {
            TakeEnded();
            return;
        }
        var previousBand = ControllerBand;
        if (band.Action == FarAction.Hold)
        {
            Lingering = true;
        }
        else if (band.Action == FarAction.Hide)
        {
            LastHideReason = band.HideReason;
            ControllerBand = null;
            Lingering = false;
        }
        else
        {
            // A band change without a target keeps the current band.
            ControllerBand = band.Target ?? ControllerBand;
            Lingering = false;
            BandDirection = band.Direction;
            LastHideReason = null;
        }
        Level = band.Level;
        // Fade timing, landing and jump-off are set only when the shown band changes; a Hold keeps
        // the chain as it is.
        if (ControllerBand != previousBand)
        {
            // Hiding uses the event's fade seconds when given, otherwise the time for the hide
            // reason; showing always uses the time for no reason.
            Presentation.Prepare(BandDirection, ControllerBand is null ? band.FadeSeconds ?? FarFade.Seconds(LastHideReason) : FarFade.Seconds(null));
            if (ControllerBand is null && SwapContinuity.IsLanding(LastHideReason)) { Presentation.NoteLanding(); }
            // A hidden band takes no offset.
            Presentation.FollowChain(ControllerBand, band.ChainStart, ControllerBand is null ? null : band.Offset);
            Presentation.NoteJumpOff(_session.Progress.Cursor);
        }
        else if (ControllerBand is not null && band.Action != FarAction.Hold)
        {
            Presentation.FollowChain(ControllerBand, band.ChainStart, band.Offset);
        }
        Notify();
    }
    private void TakeEnded()
    {
        ControllerBand = null;
        Lingering = false;
        Level = null;
        LastHideReason = null;
        // A new take may report again a pair that was already raised.
        _reportedDifference = null;
        Presentation.Reset();
        Notify();
    }
    private void OnCursor()
    {
        var cursor = _session.Progress.Cursor;
        Presentation.NoteMainCursor(cursor);
        // Only cursor moves while reading are committed as followed skips.
        if (_session.Phase == ReadingPhase.Reading) { _skips.Committed(cursor); }
        RecomputeMainSkip();
    }
    private void OnPhase()
    {
        var phase = _session.Phase;
        var previous = _phase;
        _phase = phase;
        // Repeated phase events with no change do not reach the skip record or listeners.
        if (previous == phase) { return; }
        _skips.PhaseChanged(previous, phase);
        Notify();
    }
    /// <summary>Notes each transition into Waiting.</summary>
    private void OnStatus()
    {
        var holding = _session.Status.Kind == ReadingStatusKind.Waiting;
        // Only the edge into Waiting counts, not every status event while waiting.
        if (holding && !_holding) { _skips.Held(); }
        _holding = holding;
    }
    private void OnPresentationChanged()
    {
        if (_seenBand != Presentation.Band)
        {
            _seenBand = Presentation.Band;
            _seenChain = Presentation.ChainStart;
            _skips.BandChanged(_seenBand, _seenChain);
        }
        else if (_seenChain != Presentation.ChainStart)
        {
            _seenChain = Presentation.ChainStart;
            // With no band, a chain start change alone is not passed on.
            if (_seenBand is int band) { _skips.BandChanged(band, _seenChain); }
        }
        RecomputeMainSkip();
        Notify();
    }
    /// <summary>Computes this display's own skip from the current frame; MainSkipChanged is raised only when the value differs.</summary>
    private void RecomputeMainSkip()
    {
        // The band counts only once fully faded in; during a fade the skip is computed as if no
        // band were shown.
        var skip = SwapContinuity.MainSkip(TakeStart, _session.Progress.Cursor, Presentation.Opacity == 1 ? Presentation.Band : null, Presentation.ChainStart, Presentation.Direction == FarDirection.Ahead, Presentation.JumpOff, Presentation.LandedSkip);
        if (skip != MainSkip) { MainSkip = skip; MainSkipChanged?.Invoke(); CompareMainSkip(); }
    }
    private void Notify() => Changed?.Invoke();
    private void SendClick(FarClickOrigin origin)
    {
        // A refused click keeps its message for display and does not throw to the caller.
        try { _session.FarClick(origin); }
        catch (EngineException e) { ClickFailure = e.Message; }
    }
    private string[] DisplayWords(WordRun run)
    {
        var words = Words();
        // The run is clamped to the known words; an empty or inverted run gives no words.
        var from = Math.Max(0, run.Start);
        var to = Math.Min(words.Length, run.End);
        return from >= to ? [] : words[from..to];
    }
    /// <summary>The reading's words by index, built once from the session's paragraphs; words not found stay empty.</summary>
    private string[] Words()
    {
        var words = _words;
        if (words is not null) { return words; }
        // Built lazily and cached, so paragraphs loaded after the first call are not seen.
        words = new string[_session.Progress.WordCount];
        Array.Fill(words, "");
        foreach (var paragraph in _session.Paragraphs)
        {
            foreach (var segment in paragraph.Segments)
            {
                if (segment.Kind == SegmentKind.Word && segment.Word >= 0 && segment.Word < words.Length) { words[segment.Word] = segment.Text; }
            }
        }
        _words = words;
        return words;
    }
}
