/*
 * Composes each audience frame in stages. The inner source draws a clean slide into a pinned
 * buffer, that buffer is copied into a second pinned output buffer, and annotation overlays from
 * the annotation source are drawn onto the output surface before it is copied into the caller's
 * span. Almost all state is guarded by one lock. An epoch counter, optionally bound to a slide id,
 * decides which overlay frames, prepared text and reveal layers are accepted, and Invalidate,
 * BindEpoch and ClearAnnotations advance it. Prepare must run with the capture size before
 * DrawFrame, which otherwise throws. Reveal underlayers and next-slide rasters are rendered ahead
 * of time into their own surfaces and handed to the renderer while drawing.
 */
using System.Runtime;
using System.Runtime.InteropServices;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using RALVALIA.Slides.Rendering.Annotation;

namespace RALVALIA.App.Slides.Annotation;

/// <summary>Renders the complete annotated audience frame from the recorder's clean slide source.</summary>
/// <remarks>One monotonic epoch keeps undo, reveal, and deferred layout from mixing older marks into audience output.</remarks>
public sealed class AnnotatedSlideFrameDecorator : IRecordFrameSource, IDisposable
{
    /// <summary>
    /// Bounds each side, so the largest buffer is 4096 × 4096 × 4 = 67,108,864 bytes, which still
    /// fits the int byte counts used below.
    /// </summary>
    private const int MaximumDimension = 4096;
    private readonly IRecordFrameSource _inner;
    private readonly IAnnotationFrameSource _annotations;
    private readonly Action<AnnotationOverlayFrame> _drawAnnotations;
    private readonly AnnotationSkiaRenderer _renderer = new();
    /// <summary>
    /// Each surface wraps one of the pinned byte arrays below. Clean and output exist after
    /// Prepare, while underlay and next-slide exist only after their reveal preparation.
    /// </summary>
    private SkiaSharp.SKSurface? _cleanSurface, _outputSurface, _underlaySurface, _nextSlideSurface;
    private readonly object _gate = new();
    /// <summary>
    /// Empty arrays rather than null, so the byte total and the Clear calls work before Prepare and
    /// after release.
    /// </summary>
    private byte[] _clean = [];
    private byte[] _output = [];
    private byte[] _underlay = [];
    private byte[] _nextSlide = [];
    /// <summary>
    /// Key and region of the prepared underlayer, passed with its surface to the renderer and to
    /// reveal checks.
    /// </summary>
    private string? _underlayKey;
    private AnnotationBounds? _underlayRegion;
    private readonly AnnotationAnswerSourceAuthority _answerAuthority = new();
    private string _slideId = "";
    private int _width, _height;
    /// <summary>
    /// Only rises; calls carrying a smaller generation are rejected or ignored.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Pairs the generation with a slide id. It is null after Invalidate(long) until BindEpoch sets
    /// it again.
    /// </summary>
    private AnnotationSlideEpoch? _boundEpoch;
    private bool _disposed;
    /// <summary>
    /// _visibleForMeasurement is reset in every DrawFrame, set by DrawAnnotations, and read by
    /// EndFrame.
    /// </summary>
    private bool _measuring, _visibleForMeasurement;
    private double _refreshHz;

    /// <summary>Gets the frame timing measurements for the current benchmark.</summary>
    public AnnotationPerformanceCounters Performance { get; } = new();

    public AnnotatedSlideFrameDecorator(IRecordFrameSource inner, IAnnotationFrameSource annotations)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(annotations);
        (_inner, _annotations) = (inner, annotations);
        // Converts the method group once, so every DrawFrame passes the same delegate instance.
        _drawAnnotations = DrawAnnotations;
    }

    /// <summary>Gets draws whose text could not be proven from an already-published immutable frame.</summary>
    public long UnpreparedTextFrames => _renderer.UnpreparedTextFrames;

    /// <summary>Gets threshold-marking flushes that exceeded the live playful rendering contract.</summary>
    public long CapacityOverflows => _renderer.CapacityOverflows;

    /// <summary>Gets total retained raster source bytes; this bounded canvas must not become a growing frame history.</summary>
    public long RetainedRasterBytes
    {
        get
        {
            // The first cast makes the whole sum long.
            lock (_gate) return (long)_clean.Length + _output.Length + _underlay.Length + _nextSlide.Length;
        }
    }

    /// <summary>Gets the number of private SKSurface instances retained for Compose, reveal, or app-published next frames.</summary>
    public int PreparedRasterSurfaces
    {
        get
        {
            // Yields 0 to 4, one per non-null surface.
            lock (_gate) return (_cleanSurface is null ? 0 : 1) + (_outputSurface is null ? 0 : 1) + (_underlaySurface is null ? 0 : 1) + (_nextSlideSurface is null ? 0 : 1);
        }
    }

    /// <summary>Precomputes Skia text objects outside the audience flush.</summary>
    public void PrepareText(AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects = null) { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); _renderer.PrepareText(ink, effects); } }

    /// <summary>Commits text only for the published epoch; a UI-thread layout job cannot seed an abandoned snapshot.</summary>
    public bool PrepareText(long epoch, AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects = null) { lock (_gate) { if (_disposed || epoch != _epoch || (_boundEpoch is { } bound && !string.Equals(ink.SlideId, bound.SlideId, StringComparison.OrdinalIgnoreCase))) return false; _renderer.PrepareText(ink, effects); return true; } }

    /// <summary>Starts one exclusive benchmark window at the given display refresh rate.</summary>
    public void StartMeasurement(double refreshHz)
    {
        // NaN, infinity, zero and negative rates are rejected before taking the lock.
        if (!double.IsFinite(refreshHz) || refreshHz <= 0) throw new ArgumentOutOfRangeException(nameof(refreshHz));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Kept for EndFrame, which receives it on every measured frame.
            _refreshHz = refreshHz;
            Performance.StartMeasurement();
            _measuring = true;
        }
    }

    /// <summary>
    /// Only stops the per-frame Begin/End calls; the counters are left as they are.
    /// </summary>
    public void StopMeasurement() { lock (_gate) _measuring = false; }

    /// <summary>Records application-published pointer arrival in model seconds; its ticks are system-wide, not process-local.</summary>
    public void InputReceived(double modelSeconds)
    {
        // Converts seconds to Stopwatch ticks. For example, 1.5 s at 10,000,000 ticks per second
        // becomes 15,000,000. The upper bound keeps the product inside long, and non-finite or
        // non-positive values are silently dropped. This runs without the lock.
        if (double.IsFinite(modelSeconds) && modelSeconds > 0 && modelSeconds < (double)long.MaxValue / System.Diagnostics.Stopwatch.Frequency) Performance.InputReceived((long)(modelSeconds * System.Diagnostics.Stopwatch.Frequency));
    }

    /// <summary>Allocates exactly reusable clean and decorated capture buffers before capture starts.</summary>
    public void Prepare(int width, int height) { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); PrepareCore(width, height); } }

    /// <summary>Begins a monotonic epoch that hides all older ink and derived effects.</summary>
    public void Invalidate(long nextEpoch) { lock (_gate) { if (nextEpoch < _epoch) return; _epoch = Math.Max(_epoch, nextEpoch); Performance.CancelPendingInput(); _renderer.Invalidate(_epoch); _output.AsSpan().Clear(); _clean.AsSpan().Clear(); _underlay.AsSpan().Clear(); _nextSlide.AsSpan().Clear(); _underlaySurface?.Dispose(); _nextSlideSurface?.Dispose(); _underlaySurface = _nextSlideSurface = null; _underlay = _nextSlide = []; _underlayKey = null; _underlayRegion = null; _answerAuthority.Clear(); _slideId = ""; _boundEpoch = null; } }

    /// <summary>Clears visible marks for the bound slide and advances to the given epoch.</summary>
    public bool ClearAnnotations(AnnotationSlideEpoch epoch)
    {
        lock (_gate)
        {
            // Fails for an older generation, for no bound epoch, or for a different slide
            // (compared case-insensitively); an equal generation is accepted.
            if (_disposed || epoch.Generation < _epoch || _boundEpoch is not { } bound || !string.Equals(bound.SlideId, epoch.SlideId, StringComparison.OrdinalIgnoreCase)) return false;
            // Unlike Invalidate(long), this keeps the clean buffer, reveal layers and answer
            // authority, and clears only the output and the renderer's marks.
            _epoch = epoch.Generation;
            _boundEpoch = epoch;
            Performance.CancelPendingInput();
            _renderer.Invalidate(_epoch);
            _output.AsSpan().Clear();
            return true;
        }
    }

    /// <summary>Permits only the newest selected-slide epoch.</summary>
    public bool BindEpoch(AnnotationSlideEpoch epoch)
    {
        lock (_gate)
        {
            if (_disposed || epoch.Generation < _epoch) return false;
            // Rebinding an epoch that compares equal returns true without clearing anything, so
            // repeated binds are harmless.
            if (_boundEpoch is { } current && current == epoch) return true;
            // Invalidate clears all buffers and reveal layers and sets _boundEpoch to null, so the
            // binding has to be assigned after it.
            Invalidate(epoch.Generation);
            _boundEpoch = epoch;
            return true;
        }
    }

    /// <summary>
    /// Same as BindEpoch with its result discarded.
    /// </summary>
    public void Invalidate(AnnotationSlideEpoch epoch) => BindEpoch(epoch);

    /// <summary>Precisely swaps the private clean reveal layer only when the sealed answer authority grants it.</summary>
    public bool PrepareUnderlayer(AnnotationPreparedAnswer prepared, SlideRenderer slideRenderer)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(slideRenderer);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Needs the exact bound epoch and a prior Prepare. Straight after Invalidate(long),
            // _boundEpoch is null, so this returns false.
            if (_boundEpoch != prepared.Epoch || _width == 0 || _height == 0) return false;
            AnnotationUnderlayerFrame underlayer = prepared.Frame;
            // The slide check runs before the authority is asked, so a mismatched slide never
            // reaches Prepare on the authority.
            if (!string.Equals(underlayer.DisplayList.SlideId, prepared.Epoch.SlideId, StringComparison.OrdinalIgnoreCase) || !_answerAuthority.Prepare(underlayer.UnderlayerId, underlayer.Region, underlayer.AuthorizedRegions)) return false;
            // false selects the underlay slot rather than the next-slide slot.
            PrepareRevealCore(underlayer.DisplayList, slideRenderer, false);
            _underlayKey = underlayer.UnderlayerId;
            _underlayRegion = underlayer.Region;
            return true;
        }
    }

    /// <summary>Precomputes the app-published next slide only for the bound epoch.</summary>
    public bool PrepareNextSlide(AnnotationPreparedNextSlide prepared, SlideRenderer slideRenderer)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(slideRenderer);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The display list must be for the slide the prepared object targets.
            if (_boundEpoch != prepared.Epoch || _width == 0 || _height == 0 || !string.Equals(prepared.DisplayList.SlideId, prepared.TargetSlideId, StringComparison.OrdinalIgnoreCase)) return false;
            PrepareRevealCore(prepared.DisplayList, slideRenderer, true);
            return true;
        }
    }

    private unsafe void PrepareRevealCore(RALVALIA.Core.Slides.Contracts.DisplayList list, SlideRenderer slideRenderer, bool nextSlide)
    {
        // Same size as the clean buffer, width × height × 4. It is pinned, so the pointer handed
        // to Skia stays valid after the fixed block ends.
        byte[] surfaceBuffer = GC.AllocateUninitializedArray<byte>(_clean.Length, pinned: true);
        SkiaSharp.SKSurface surface;
        // Row stride is width × 4 for BGRA.
        fixed (byte* pixels = surfaceBuffer) surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(_width, _height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul), (nint)pixels, _width * 4) ?? throw new InvalidOperationException("The annotation reveal source could not be created.");
        try
        {
            SkiaSharp.SKCanvas c = surface.Canvas;
            // Black remains wherever the aspect-fit rectangle does not cover the output.
            c.Clear(SkiaSharp.SKColors.Black);
            // The scale is fit width over list width, so a 1280-wide fit of a 1920-wide list draws
            // at about 0.667.
            SkiaSharp.SKRect fit = AnnotationSkiaRenderer.AspectFit(list.Width, list.Height, SkiaSharp.SKRect.Create(_width, _height));
            // RestoreToCount below undoes the translation, leaving no transform on the canvas.
            int n = c.Save();
            c.Translate(fit.Left, fit.Top);
            // An empty fit skips the slide and leaves plain black.
            if (!fit.IsEmpty) slideRenderer.Draw(c, list, (float)(fit.Width / list.Width), null);
            c.RestoreToCount(n);
            c.Flush();
        }
        catch { surface.Dispose(); throw; }
        // The previous surface in the chosen slot is disposed, and its buffer reference is
        // replaced.
        if (nextSlide) { _nextSlideSurface?.Dispose(); _nextSlideSurface = surface; _nextSlide = surfaceBuffer; }
        else { _underlaySurface?.Dispose(); _underlaySurface = surface; _underlay = surfaceBuffer; }
    }

    /// <summary>Draws the clean slide and its visible teaching marks into the exact screen-capture buffer.</summary>
    public RecordSlide DrawFrame(Span<byte> bgra, int width, int height)
    {
        lock (_gate)
        {
            // Held until the using scope ends, so it covers the whole frame.
            using var priority = AnnotationPriorityScope.Enter();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The span length must be exact; 1920 × 1080 needs 8,294,400 bytes.
            if (width <= 0 || height <= 0 || width > MaximumDimension || height > MaximumDimension || bgra.Length != width * height * 4) throw new ArgumentException("The bounded frame buffer must match its dimensions.", nameof(bgra));
            // The size must match the last Prepare, and a released or never-prepared decorator
            // fails here.
            if (_width != width || _height != height || _outputSurface is null || _cleanSurface is null) throw new InvalidOperationException("Prepare the annotation output before starting capture or changing its format.");
            // Only BeginFrame depends on _measuring; the visibility reset runs every frame.
            if (_measuring) Performance.BeginFrame(); _visibleForMeasurement = false;
            try
            {
                // Touches the clean surface through its canvas before the inner source writes, and
                // the slide drawn next overwrites that pixel.
                _cleanSurface.Canvas.DrawRect(0, 0, 1, 1, _invalidateSource);
                // The output starts as a copy, so annotations never alter _clean, which the
                // renderer still reads as the clean source.
                RecordSlide drawn = _inner.DrawFrame(_clean, width, height); _slideId = drawn.SlideId; _clean.AsSpan().CopyTo(_output);
                // The annotation source receives the cached delegate; DrawAnnotations ignores
                // frames that do not match.
                _annotations.TryReadFrame(_drawAnnotations);
                // Flushing first makes pending Skia drawing land in _output before it is copied
                // out.
                _outputSurface.Canvas.Flush(); _output.AsSpan().CopyTo(bgra);
                return drawn;
            }
            finally { if (_measuring) Performance.EndFrame(_visibleForMeasurement, _refreshHz); }
        }
    }

    /// <summary>
    /// Src blending writes transparent pixels instead of blending over them.
    /// </summary>
    private readonly SkiaSharp.SKPaint _invalidateSource = new() { Color = SkiaSharp.SKColors.Transparent, BlendMode = SkiaSharp.SKBlendMode.Src };

    private void DrawAnnotations(AnnotationOverlayFrame frame)
    {
        // Drops overlays from an older epoch or for a slide other than the one the inner source
        // just drew.
        if (frame.Epoch != _epoch || !string.Equals(frame.Ink.SlideId, _slideId, StringComparison.OrdinalIgnoreCase)) return;
        // The null-forgiving operators rely on DrawFrame having checked both surfaces first.
        _renderer.Draw(_outputSurface!.Canvas, frame, SkiaSharp.SKRect.Create(_width, _height), _cleanSurface!, _underlaySurface, _underlayKey, false, _underlayRegion, _answerAuthority, _nextSlideSurface);
        // Invisible frames are still drawn but never count as visible for timing.
        if (!frame.IsVisible) return;
        // Wet ink with points, or a pointer with an effect, counts as visible.
        _visibleForMeasurement = frame.WetInkVisible && frame.WetPoints.Count > 0 || frame.Pointer is not null && frame.Effect != AnnotationPointerEffect.None;
        // Each loop stops at the first visible item.
        for (int i = 0; i < frame.Ink.Marks.Count && !_visibleForMeasurement; i++) _visibleForMeasurement = AnnotationVisualMath.MarkOpacity(frame.Ink.Marks[i], frame.Timestamp, frame.ReduceMotion) > 0;
        for (int i = 0; i < frame.PlayfulEffects.Count && !_visibleForMeasurement; i++)
        {
            AnnotationPlayfulEffect item = frame.PlayfulEffects[i];
            // Tip balloons and impact ripples always count. Other effects count only when their
            // reveal source exists (a null UnderlayKey means the next-slide surface) and the
            // reveal is authorized.
            _visibleForMeasurement = item.Kind is AnnotationPlayfulKind.TipBalloon or AnnotationPlayfulKind.ImpactRipple
                || (item.UnderlayKey is null ? _nextSlideSurface is not null : _underlaySurface is not null) && AnnotationVisualMath.RevealAuthorized(item, _underlayKey, item.UnderlayKey is null && _nextSlideSurface is not null, _underlayRegion, _answerAuthority);
        }
    }

    private unsafe void PrepareCore(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumDimension || height > MaximumDimension) throw new ArgumentOutOfRangeException(nameof(width));
        // The same size with live surfaces returns early, keeping the buffers and reveal layers.
        if (_width == width && _height == height && _cleanSurface is not null) return;
        // A size change discards every surface, the reveal layers and the answer authority.
        ReleaseSurfaces(); int bytes = width * height * 4;
        _clean = GC.AllocateUninitializedArray<byte>(bytes, pinned: true); _output = GC.AllocateUninitializedArray<byte>(bytes, pinned: true);
        var info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        fixed (byte* pixels = _clean) _cleanSurface = SkiaSharp.SKSurface.Create(info, (nint)pixels, width * 4) ?? throw new InvalidOperationException("The clean annotation source could not be created.");
        fixed (byte* pixels = _output) _outputSurface = SkiaSharp.SKSurface.Create(info, (nint)pixels, width * 4) ?? throw new InvalidOperationException("The annotation audience output could not be created.");
        // Reads each Canvas once here rather than on the first captured frame.
        _ = _cleanSurface.Canvas; _ = _outputSurface.Canvas; _width = width; _height = height;
    }

    /// <summary>
    /// Leaves empty arrays and zero size, so DrawFrame throws until Prepare runs again.
    /// </summary>
    private void ReleaseSurfaces() { _outputSurface?.Dispose(); _cleanSurface?.Dispose(); _underlaySurface?.Dispose(); _nextSlideSurface?.Dispose(); _outputSurface = _cleanSurface = _underlaySurface = null; _underlay = []; _nextSlideSurface = null; _nextSlide = []; _underlayKey = null; _underlayRegion = null; _answerAuthority.Clear(); _clean = _output = []; _width = _height = 0; }

    /// <summary>
    /// Repeated calls return early, so the renderer and paint are disposed once.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; ReleaseSurfaces(); _renderer.Dispose(); _invalidateSource.Dispose(); } }
}
