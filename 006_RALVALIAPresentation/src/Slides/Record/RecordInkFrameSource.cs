namespace RALVALIA.Presentation.Slides.Record;

/// <summary>
/// Draws recorded frames through the ink source once one is attached, falling back to the
/// clean source otherwise.
/// </summary>
public sealed class RecordInkFrameSource : IRecordFrameSource, IRecordFrameVisibility
{
    /// <summary>
    /// Fallback size reported before any frame has been drawn.
    /// </summary>
    public const int DefaultWidth = 1280, DefaultHeight = 720;
    private long _frameSize;
    private IRecordFrameSource? _ink;

    public RecordInkFrameSource(IRecordFrameSource clean)
    {
        Clean = clean;
    }

    /// <summary>Attaches the ink source; until then frames come from the clean source.</summary>
    public void UseInk(IRecordFrameSource ink) => Volatile.Write(ref _ink, ink);
    public IRecordFrameSource Clean { get; }
    public bool HasInk => Volatile.Read(ref _ink) is not null;

    /// <summary>
    /// The size last drawn, or the default size before the first frame.
    /// </summary>
    public (int Width, int Height) FrameSize =>
        Interlocked.Read(ref _frameSize) is { } used and > 0
            ? ((int)(used >> 32), (int)used)
            : (DefaultWidth, DefaultHeight);

    public bool LastFrameBlackedOut => Clean is IRecordFrameVisibility visibility && visibility.LastFrameBlackedOut;

    public RecordSlide DrawFrame(Span<byte> bgra, int width, int height)
    {
        // Non-positive sizes are not recorded, so FrameSize never reports them.
        if (width > 0 && height > 0)
        {
            Volatile.Write(ref _frameSize, (long)width << 32 | (uint)height);
        }
        // Read once: the ink source may be detached while this frame is drawn.
        var ink = Volatile.Read(ref _ink);
        if (ink is not null)
        {
            try
            {
                var labeled = ink.DrawFrame(bgra, width, height);
                // A blanked frame is drawn by the clean source instead.
                if (!LastFrameBlackedOut) return labeled;
            }
            catch (Exception exception) when (
                exception is ObjectDisposedException or InvalidOperationException or ArgumentException)
            {
                // The ink source went away; detach it unless it was replaced meanwhile.
                Interlocked.CompareExchange(ref _ink, null, ink);
            }
        }
        // Also used after an ink failure, so the same frame is redrawn cleanly.
        return Clean.DrawFrame(bgra, width, height);
    }
}
