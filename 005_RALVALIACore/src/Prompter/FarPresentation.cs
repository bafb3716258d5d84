using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// The far block's presentation as a pure, testable model: the native panel
/// observes Changed and redraws. An unshown state has no band.
/// </summary>
public sealed class FarPresentation(
    Action<TimeSpan, Action> schedule,
    Action<string, IReadOnlyDictionary<string, double>>? recordRow = null)
{
    /// <summary>
    /// The band fade's default duration; see FarFade.cs.
    /// </summary>
    public const double FadeSeconds = 0.2;

    /// <summary>
    /// A missing recorder becomes a no-op, so calls need no null checks.
    /// </summary>
    private readonly Action<string, IReadOnlyDictionary<string, double>> _record =
        recordRow ?? ((_, _) => { });
    /// <summary>
    /// Each show, fade or reset bumps this counter, so a fade scheduled earlier can tell it has
    /// been overtaken.
    /// </summary>
    private int _generation;

    /// <summary>The shown band's word start; null when withdrawn.</summary>
    public int? Band { get; private set; }

    /// <summary>The chain's start behind the band, or null when there is none.</summary>
    public int? ChainStart { get; private set; }

    /// <summary>The block's current opacity: 1 shown, 0 fading.</summary>
    public double Opacity { get; private set; } = 1;

    /// <summary>The block's offset, as last supplied.</summary>
    public double Offset { get; private set; }

    /// <summary>
    /// The reserved height of the far text region, from the native panel.
    /// </summary>
    public double RegionHeight { get; private set; }

    /// <summary>The move's direction.</summary>
    public FarDirection Direction { get; private set; }

    /// <summary>The duration of this move's fade — see FarFade.cs.</summary>
    public double Fade { get; private set; } = FadeSeconds;

    /// <summary>
    /// The skip run recorded at the landing, from the live chain's jump-off up
    /// to the forward start.
    /// </summary>
    public WordRun? LandedSkip { get; private set; }

    /// <summary>
    /// Where the live chain's skip actually begins.
    /// </summary>
    public int? JumpOff { get; private set; }

    /// <summary>
    /// How many times the band has appeared: a first show and every re-show
    /// after a fade count; a show of an already shown band does not.
    /// </summary>
    public int Appearances { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Sets the next move's direction and fade duration.
    /// </summary>
    public void Prepare(FarDirection direction, double fade)
    {
        // Prepare has to run before Follow, because Show reads Direction to pick the chain's
        // start.
        Direction = direction;
        Fade = fade;
    }

    /// <summary>
    /// Shows the band with the lowest mark behind it as the chain's start, or
    /// fades the block out when there is no band.
    /// </summary>
    /// <param name="band">The target band's start word; null withdraws.</param>
    /// <param name="marks">The cue's navigated-word starts; the lowest one behind the band starts the chain.</param>
    /// <param name="offset">The block's Offset.</param>
    public void Follow(int? band, IEnumerable<int> marks, double? offset = null)
    {
        ArgumentNullException.ThrowIfNull(marks);
        if (band is not { } word)
        {
            // With no band the block fades out; it never withdraws at once.
            FadeOut();
            return;
        }

        int? firstMark = null;
        foreach (var mark in marks)
        {
            // Only marks strictly behind the band count; with none, Show falls back to the band
            // itself.
            if (mark < word && (firstMark is null || mark < firstMark.Value))
            {
                firstMark = mark;
            }
        }

        Show(word, firstMark, offset);
    }

    /// <summary>
    /// Follows the exported chain record directly.
    /// </summary>
    public void FollowChain(int? band, int? chainStart, double? offset = null)
    {
        if (band is not { } word)
        {
            FadeOut();
            return;
        }

        Show(word, chainStart, offset);
    }

    /// <summary>
    /// The native panel's reservation, written directly; a height below the
    /// wanted one is recorded as clamped.
    /// </summary>
    /// <param name="height">Actual reserved height.</param>
    /// <param name="want">The region's own wanted height.</param>
    public void SetRegionHeight(double height, double want)
    {
        // An unchanged height neither records nor raises Changed.
        if (height == RegionHeight)
        {
            return;
        }

        RegionHeight = height;
        // The clamp is recorded only when the height changes.
        if (height < want)
        {
            _record("clamped", new Dictionary<string, double>
            {
                ["heightPx"] = height,
                ["wantPx"] = want
            });
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The transcript reported the landing: records the skip run from the
    /// jump-off to the forward start, when there is one.
    /// </summary>
    public void NoteLanding()
    {
        // No landing is recorded without a fully shown forward band and a jump-off before its
        // start.
        if (ForwardStart is not { } start || SwapContinuity.Run(JumpOff, start) is not { } run)
        {
            return;
        }

        LandedSkip = run;
        Changed?.Invoke();
    }

    /// <summary>
    /// Records where the live chain's skip begins: while the cursor is before
    /// the forward start, the furthest cursor so far; otherwise nothing.
    /// </summary>
    /// <param name="cursor">The report's Cursor.</param>
    public void NoteJumpOff(int cursor)
    {
        var before = JumpOff;
        var target = ForwardStart;
        // A cursor at or past the forward start clears the jump-off; before it, the jump-off keeps
        // the furthest cursor. For example, cursors 4 then 7 against a start of 10 leave 7.
        JumpOff = target is not { } chainStart || cursor >= chainStart
            ? null
            : Math.Max(JumpOff ?? cursor, cursor);
        if (JumpOff != before)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Follows the main cursor: the landed skip is dropped while the cursor is
    /// before its end, and the jump-off advances while the cursor is before the
    /// forward start.
    /// </summary>
    /// <param name="cursor">The report's Cursor.</param>
    public void NoteMainCursor(int cursor)
    {
        // The old values are kept so that Changed fires only on a real change.
        var (landed, jump) = (LandedSkip, JumpOff);
        // A cursor back inside or before the landed run drops that run.
        if (LandedSkip is { } skipped && cursor < skipped.End)
        {
            LandedSkip = null;
        }
        if (ForwardStart is { } start && cursor < start)
        {
            JumpOff = Math.Max(JumpOff ?? cursor, cursor);
        }

        if (LandedSkip != landed || JumpOff != jump)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Clears the band, the chain, the marks and the move's shape.
    /// </summary>
    public void Reset()
    {
        // Bumping the generation cancels any pending fade callback.
        _generation++;
        Band = null;
        ChainStart = null;
        LandedSkip = null;
        JumpOff = null;
        Opacity = 1;
        Direction = FarDirection.Forward;
        Fade = FadeSeconds;
        Changed?.Invoke();
    }

    /// <summary>
    /// Where the forward skip starts: the chain's start, never past the band;
    /// null unless a forward band is fully shown.
    /// </summary>
    private int? ForwardStart
    {
        get
        {
            // A fading band (opacity 0) or a backward move has no forward start.
            if (Direction != FarDirection.Forward || Opacity != 1 || Band is not { } band)
            {
                return null;
            }
            return Math.Min(ChainStart ?? band, band);
        }
    }

    /// <param name="newBand">The target band's start word (never null here — null goes to FadeOut).</param>
    /// <param name="firstMark">The first navigated word behind the band — the chain's lower bound.</param>
    /// <param name="offset">The block's Offset, when supplied.</param>
    private void Show(int newBand, int? firstMark, double? offset)
    {
        _generation++;
        // A band that is fading counts as newly shown, so a re-show during a fade adds an
        // appearance.
        var newlyShown = Band is null || Opacity == 0;
        Band = newBand;
        // A backward move never chains behind, so its chain starts at the band.
        ChainStart = Direction == FarDirection.Backward
            ? newBand
            : Math.Min(firstMark ?? newBand, newBand);
        if (offset is { } o)
        {
            Offset = o;
        }
        Opacity = 1;
        if (newlyShown)
        {
            Appearances++;
            _record("shown", new Dictionary<string, double> { ["target"] = newBand });
        }
        Changed?.Invoke();
    }

    private void FadeOut()
    {
        // A second hide during a fade is ignored and does not restart the timer.
        if (Band is not { } last || Opacity != 1)
        {
            return;
        }
        _generation++;
        // The callback withdraws only if nothing has shown or reset since then.
        var fading = _generation;
        Opacity = 0;
        _record("fade_start", new Dictionary<string, double> { ["target"] = last });
        schedule(TimeSpan.FromSeconds(Fade), () =>
        {
            if (_generation != fading)
            {
                return;
            }
            Band = null;
            ChainStart = null;
            Opacity = 1;
            _record("withdrawn", new Dictionary<string, double> { ["target"] = last });
            Changed?.Invoke();
        });
        Changed?.Invoke();
    }
}
