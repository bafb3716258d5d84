using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Infrastructure.Slides.Recording;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Share;

namespace RALVALIA.Infrastructure.Slides.VirtualCamera;

/// <summary>What the camera feed shows over the slides: the layout, and the presenter's camera when it is live.</summary>
public interface IVirtualCameraInset
{
    RecordCameraLayout Layout { get; }
    bool PresenterLive { get; }
    CameraFrame? LatestCamera { get; }
    CameraBubbleValue Bubble { get; }
}

/// <summary>Frames drawn and frames skipped because drawing failed or fell behind.</summary>
public readonly record struct VirtualCameraStats(long Published, long Skipped);

/// <summary>
/// Draws the camera picture at 30 fps (the slides, with the presenter composed in as the inset
/// says) into the shared section the camera's media source reads: a header of width, height and
/// frame number, then top-down BGRA.
/// </summary>
public sealed class VirtualCameraPublisher : IDisposable
{
    public const string SectionName = "Local\\RALVALIA.VirtualCamera";
    public const int Width = 1280, Height = 720, FramesPerSecond = 30;
    private const int HeaderBytes = 16, FrameBytes = Width * Height * 4;

    private readonly IVirtualCameraInset _inset;
    private readonly RecordVideoCompositor _compositor = new();
    private readonly byte[] _frame = new byte[FrameBytes];
    private readonly MemoryMappedFile _section = MemoryMappedFile.CreateOrOpen(SectionName, HeaderBytes + FrameBytes);
    private readonly MemoryMappedViewAccessor _view;
    private readonly Thread _thread;
    private IRecordFrameSource? _frames;
    private long _published, _skipped;
    private volatile bool _disposed;

    public VirtualCameraPublisher(IVirtualCameraInset inset)
    {
        _inset = inset;
        _view = _section.CreateViewAccessor();
        _thread = new Thread(Run) { Name = "RALVALIA virtual camera", IsBackground = true };
        _thread.Start();
    }

    public VirtualCameraStats Stats => new(Interlocked.Read(ref _published), Interlocked.Read(ref _skipped));

    /// <summary>The slides to show; null stops drawing until frames are set again.</summary>
    public void SetFrames(IRecordFrameSource? frames) => Volatile.Write(ref _frames, frames);

    public void Dispose()
    {
        _disposed = true;
        _thread.Join();
        _view.Dispose();
        _section.Dispose();
    }

    private void Run()
    {
        using var pacer = new FramePacer();
        long period = Stopwatch.Frequency / FramesPerSecond, due = Stopwatch.GetTimestamp();
        while (!_disposed)
        {
            pacer.WaitUntil(due += period);
            if (Volatile.Read(ref _frames) is not { } frames) continue;
            try
            {
                frames.DrawFrame(_frame, Width, Height);
                if (_inset.PresenterLive)
                    _compositor.Compose(_frame, Width, Height, _inset.LatestCamera, _inset.Bubble, _inset.Layout);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Interlocked.Increment(ref _skipped);
                continue;
            }
            long number = Interlocked.Increment(ref _published);
            _view.Write(0, Width);
            _view.Write(4, Height);
            _view.WriteArray(HeaderBytes, _frame, 0, FrameBytes);
            // The frame number goes last, so a reader that sees it sees the whole frame.
            _view.Write(8, number);
        }
    }
}
