using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Record;

namespace RALVALIA.Presentation.Slides;

public sealed record MakingSlideTile(string AutomationName, bool IsWriting, DisplayList Preview);

public readonly record struct ActiveDisplayPath(string SourceKey, string GdiDeviceName, string TargetKey);

public sealed record DisplayFacts(string Id, string GdiDeviceName, bool IsPrimary, bool IsPresenter, int X, int Y, int Width, int Height);

public static class PresentDisplayList
{
    // Windows can attach one adapter source to more than one physical connector.
    // Enumerating every HMONITOR would then present the same pixels twice.
    public static IReadOnlyList<PresentDisplay> Build(IReadOnlyList<DisplayFacts> displays, IReadOnlyList<ActiveDisplayPath> paths)
    {
        ArgumentNullException.ThrowIfNull(displays);
        ArgumentNullException.ThrowIfNull(paths);
        var duplicated = DuplicatedSources(paths);
        var mapped = duplicated.Count > 0;
        // This is false when every duplicated source was recorded as "" or names no listed
        // display. That false value switches line 39 to marking all displays.
        var foundMapped = mapped && displays.Any(d => d.GdiDeviceName.Length > 0 && duplicated.Contains(d.GdiDeviceName));
        var output = new List<PresentDisplay>(displays.Count);
        for (var index = 0; index < displays.Count; index++)
        {
            var display = displays[index];
            // When sources are duplicated but no display's GDI name matches one of them, every
            // display is marked mirrored, because the mirrored one cannot be singled out. With no
            // duplication, none is marked.
            var isMirror = mapped && (!foundMapped || (display.GdiDeviceName.Length > 0 && duplicated.Contains(display.GdiDeviceName)));
            output.Add(new PresentDisplay(
                display.Id,
                display.IsPrimary
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Display {index + 1} (main)")
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Display {index + 1}"),
                display.IsPresenter,
                isMirror,
                display.IsPrimary,
                display.X,
                display.Y,
                display.Width,
                display.Height));
        }
        return output;
    }

    public static IReadOnlySet<string> DuplicatedSources(IReadOnlyList<ActiveDisplayPath> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Grouping by source is ordinal, but GDI names are looked up ignoring case.
        var duplicated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in paths.GroupBy(p => p.SourceKey, StringComparer.Ordinal))
        {
            // A source feeding more than one distinct target is duplicated. Its first non-empty
            // GDI name is recorded. If it has none, "" is added, which never matches because Build
            // checks for a non-empty name first.
            if (group.Select(p => p.TargetKey).Distinct(StringComparer.Ordinal).Skip(1).Any()) duplicated.Add(group.Select(p => p.GdiDeviceName).FirstOrDefault(n => n.Length > 0) ?? "");
        }
        return duplicated;
    }
}

public sealed class PresenterFrameSource : IRecordFrameSource, IDisposable
{
    // A missing rendition is normal during prepare/install: try the finite,
    // real asset window before showing the held/blank fallback.
    private static readonly TimeSpan[] RetryDelays = [
        TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(800)
    ];
    private readonly IPresenter _presenter;
    private readonly ISlideDisplaySource _displays;
    private readonly ISlideRasterizer _rasterizer;
    private readonly Func<string, string> _script;
    private readonly object _gate = new();
    private string _slideId = "";
    private string _title = "";
    private int _build;
    // Identity of the work in flight.  BuildStep restarts at zero on every
    // new slide, so a step number alone collides across slides and a load
    // still unwinding when the presenter switches back would publish its
    // old page.  The key carries both.
    private string _wantedKey = "";
    private string _drawnKey = "";
    private byte[] _pixels;
    private byte[] _held;
    private int _drawnWidth;
    private int _drawnHeight;
    private DisplayList _list;
    private CancellationTokenSource _loading;
    private bool _disposed;
    // The live paper is redrawn whenever its revision, focus colour, the motion
    // setting or the pending flag changes.
    private LivePresentationSnapshot _live;
    private bool _reduceMotion;
    // While set, no new frame is drawn; the last held frame is shown instead.
    private bool _livePending;
    // Set and read by the draw loop: whether the paper was mid-transition on the
    // frame just drawn, so the next frame is drawn once more to land on the settled state.
    private bool _wasAnimating;

    public PresenterFrameSource(IPresenter presenter, ISlideDisplaySource displays, ISlideRasterizer rasterizer,
        Func<string, string> script = null)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(displays);
        ArgumentNullException.ThrowIfNull(rasterizer);
        _presenter = presenter;
        _displays = displays;
        _rasterizer = rasterizer;
        _script = script ?? (_ => "");
        _presenter.StateChanged += OnState;
        // The current state is applied at once, so a source created mid-presentation starts
        // loading without waiting for an event.
        OnState(_presenter.State);
    }

    public int Draws { get; private set; }
    public int LoadMisses { get; private set; }

    private void OnState(PresentState state)
    {
        if (!state.IsPresenting || state.SlideId.Length == 0) return;
        // The key carries both slide and step, e.g. slide "s1" at step 2 gives "s1#2".
        var key = state.SlideId + "#" + state.BuildStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        lock (_gate)
        {
            if (_disposed) return;
            // A draw is content-addressed by (key, size). These fields change what
            // a draw emits WITHOUT changing the key or the presented surface size —
            // so key alone would keep skipping and compositing a stale frame.
            if (state.Live?.Revision != _live?.Revision
                || state.Live?.FocusColor != _live?.FocusColor
                || state.ReduceMotion != _reduceMotion
                || state.LivePending != _livePending)
            {
                _drawnKey = "";
            }
            _live = state.Live;
            _reduceMotion = state.ReduceMotion;
            _livePending = state.LivePending;
            // Live fields are stored even when the key is unchanged, so a live-only change reaches
            // the next draw without starting a new load.
            if (key == _wantedKey) return;
            _wantedKey = key;
            _list = null;
            // Keep the last page we had so the recorded line never shows the background.
            if (_pixels != null) _held = _pixels;
            _pixels = null;
            _slideId = state.SlideId;
            _title = state.SlideTitle;
            // Stale work points at a slide we have left. Its result, when it arrives, is identified by key.
            _build = state.BuildStep;
            _loading?.Cancel();
            _loading = new CancellationTokenSource();
            _ = LoadAsync(state.SlideId, state.BuildStep, key, _loading.Token);
        }
    }

    private async Task LoadAsync(string slideId, int build, string key, CancellationToken token)
    {
        DisplayList resolved = null;
        for (var attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            resolved = await _displays.GetAsync(slideId, build, 1.0, token)
                .ConfigureAwait(false);
            // There are at most four resolve attempts, with 1.2 s of total waiting. Cancellation
            // during a delay ends the task by exception, so nothing is published.
            if (resolved != null || token.IsCancellationRequested || attempt == RetryDelays.Length) break;
            await Task.Delay(RetryDelays[attempt], token).ConfigureAwait(false);
        }
        lock (_gate)
        {
            // A result counts only if its key is still the wanted one. A load from a slide the
            // presenter has left and come back to is dropped here, because the newer load carries
            // the same key.
            if (_disposed || token.IsCancellationRequested || key != _wantedKey) return;
            if (resolved == null) LoadMisses++;
            _list = resolved;     // a null here is a real miss; the recorded line holds the last page we had
        }
    }

    public RecordSlide DrawFrame(Span<byte> bgra, int width, int height)
    {
        string slide;
        string title;
        DisplayList list;
        lock (_gate)
        {
            slide = _slideId;
            title = _title;
            list = _list;
            var now = DateTimeOffset.UtcNow;
            var live = _live;
            // Elements count as animating for 0.167 s after entering. HighlightCurrent and Callout
            // effects last their duration plus hold. Zoom lasts twice the duration plus hold,
            // e.g. 0.4 s duration and 1 s hold gives 1.8 s.
            var animating = !_reduceMotion && live != null && !live.Frozen
                && (live.Elements.Any(element => !element.IsStatic && element.State == LiveRevealState.Entering && (now - element.ChangedAt).TotalSeconds < 0.167)
                    || live.Effects.Any(effect => !effect.IsStatic && effect.State != LiveRevealState.Past && (now - effect.StartedAt).TotalSeconds < effect.Kind switch
                    {
                        LiveEffectKind.HighlightCurrent or LiveEffectKind.Callout => effect.DurationSeconds + effect.HoldSeconds,
                        LiveEffectKind.Zoom => 2 * effect.DurationSeconds + effect.HoldSeconds,
                        _ => effect.DurationSeconds,
                    }));
            // Drawing waits for a resolved list and no pending live state. It then redraws on a
            // new key, a size change, or animation in this frame or the last one. The extra frame
            // after the last animating one lands the settled state.
            if (!_livePending && list != null
                && (_drawnKey != _wantedKey || animating || _wasAnimating
                    || _pixels == null || _drawnWidth != width || _drawnHeight != height))
            {
                // The buffer is reused while the frame size in bytes stays the same.
                if (_pixels == null || _pixels.Length != bgra.Length) _pixels = new byte[bgra.Length];
                if (live != null)
                {
                    // This is clamped at zero so a snapshot stamped slightly ahead of this clock
                    // does not draw a negative time.
                    var elapsed = Math.Max(0, (now - live.ObservedAt).TotalSeconds);
                    if (_rasterizer is ILiveSlideRasterizer raster)
                        raster.DrawLive(list, live, elapsed, _reduceMotion, _pixels, width, height);
                    else
                        _rasterizer.Draw(list, _pixels, width, height);
                }
                else
                {
                    _rasterizer.Draw(list, _pixels, width, height);
                }
                _drawnKey = _wantedKey;
                _drawnWidth = width;
                _drawnHeight = height;
                Draws++;
            }
            _wasAnimating = animating;
            // The held page is dropped only once a fresh page of matching size has been shown.
            // Otherwise the held page, or a cleared frame as a last resort, keeps the recording
            // from showing stale-sized data.
            if (!_livePending && _pixels != null && _pixels.Length == bgra.Length)
            {
                _pixels.CopyTo(bgra);
                _held = null;
            }
            else if (_held != null && _held.Length == bgra.Length)
                _held.CopyTo(bgra);
            else bgra.Clear();
        }
        // The script callback runs outside the lock, so it cannot block state updates.
        return new RecordSlide(slide, title, _script(slide));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _loading?.Cancel();
            _loading?.Dispose();
        }
        // Unsubscribing happens outside the lock. A concurrent OnState still sees _disposed and
        // returns.
        _presenter.StateChanged -= OnState;
    }
}

public static class PresenterWindowPlacement
{
    public static bool Intersects(RectValue a, RectValue b) => a.X < b.X + b.Width && a.X + a.Width > b.X && a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;

    public static RectValue Fit(RectValue preferred, RectValue work, RectValue strip, double scale)
    {
        ArgumentNullException.ThrowIfNull(preferred);
        ArgumentNullException.ThrowIfNull(work);
        // The margin scales with DPI, e.g. scale 1.5 gives 12. It is capped at a quarter of the
        // smaller work side, so the width after margins stays at least half the work width.
        var margin = Math.Ceiling(8 * scale);
        var cappedMargin = Math.Min(margin, Math.Floor(Math.Min(work.Width, work.Height) / 4));
        var bottom = work.Y + work.Height - cappedMargin;
        var avoid = strip != null && Intersects(work, strip);
        // When the strip overlaps the work area, the window starts a margin below the strip. It is
        // clamped so at least one pixel of height remains above the bottom margin.
        var originY = avoid ? Math.Clamp(strip.Y + strip.Height + margin, work.Y + cappedMargin, bottom - 1) : work.Y + cappedMargin;
        var width = Math.Min(Math.Max(1, preferred.Width), work.Width - 2 * cappedMargin);
        var height = Math.Min(Math.Max(1, preferred.Height), bottom - originY);
        return new RectValue
        {
            X = Math.Floor(Math.Clamp(preferred.X + (preferred.Width - width) / 2, work.X + cappedMargin, work.X + work.Width - cappedMargin - width)),
            Y = avoid ? originY : Math.Clamp(preferred.Y, originY, bottom - height),
            Width = width,
            Height = height,
        };
    }
}
