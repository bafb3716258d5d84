/*
 * Passes frames through from the wrapped source while the presenter shows slides. While blacked
 * out or white-screened, it fills the frame itself and sets LastFrameBlackedOut, which
 * RecordCameraCompositionRecorder reads to hide the camera bubble. Presenter state arrives through
 * StateChanged and is read on the drawing thread.
 */
namespace RALVALIA.Presentation.Slides.Record;

public sealed class RecordFrameSource : IRecordFrameSource, IRecordFrameVisibility, IDisposable
{
    private readonly IRecordFrameSource _frames;
    private readonly IPresenter _presenter;
    private PresentState _state;
    private bool _disposed;
    private bool _lastFrameBlackedOut;
    public bool LastFrameBlackedOut => Volatile.Read(ref _lastFrameBlackedOut);

    public RecordFrameSource(IRecordFrameSource frames, IPresenter presenter)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(presenter);
        _frames = frames;
        _presenter = presenter;
        _state = presenter.State;
        _presenter.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// This is written from the event and read by DrawFrame through Volatile.
    /// </summary>
    private void OnStateChanged(PresentState state) => Volatile.Write(ref _state, state);

    public RecordSlide DrawFrame(Span<byte> bgra, int width, int height)
    {
        var state = Volatile.Read(ref _state);
        if (!state.BlackedOut && !state.WhiteScreen)
        {
            var slide = _frames.DrawFrame(bgra, width, height);
            Volatile.Write(ref _lastFrameBlackedOut, false);
            return slide;
        }
        // The size check runs only on the blanking path; the pass-through path leaves checking to
        // the wrapped source.
        if (width <= 0 || height <= 0 || bgra.Length != checked(width * height * 4))
        {
            throw new ArgumentException("The frame buffer must match its dimensions.", nameof(bgra));
        }
        // Black wins when both flags are set. White is 255 in every channel.
        bgra.Fill(state.WhiteScreen && !state.BlackedOut ? (byte)255 : (byte)0);
        // Every fourth byte from index 3 is the BGRA alpha byte, set opaque here.
        for (var index = 3; index < bgra.Length; index += 4)
        {
            bgra[index] = 255;
        }
        Volatile.Write(ref _lastFrameBlackedOut, true);
        return new RecordSlide(state.SlideId, state.SlideTitle, "");
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _presenter.StateChanged -= OnStateChanged;
    }
}
