/*
 * Implements IRecorder on Windows. Access checks read the privacy switches from the registry, the
 * camera source hands its newest frame to a field and an event, and each take gets its own folder
 * under Videos. StartRecording creates one RecordingTake under a lock, with callbacks that read
 * the latest frame, bubble and visibility whenever called, then starts it outside the lock.
 * StopRecording asks the take to stop and finishes it on the thread pool. The take's finished or
 * finish-failed event clears the slot for the next take.
 */
using System.Diagnostics;
using Microsoft.Win32;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>
/// Recording on Windows: the privacy switches, the camera through Media Foundation, the
/// microphone through WASAPI, and each take in its own folder under Videos, written by a
/// <see cref="RecordingTake"/>.
/// </summary>
public sealed class WindowsRecorder : IRecorder
{
    /// <summary>
    /// Each capability's switch lives under this key plus its name, in both the user and the
    /// machine hive.
    /// </summary>
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    /// <summary>
    /// Buffers in each take's pool; at 1920x1080 each is 8,294,400 bytes, so eight take about 66
    /// MB.
    /// </summary>
    private const int PooledFrames = 8;

    private readonly ICameraSource _camera;
    private readonly RecordVideoCompositor _compositor = new();
    /// <summary>
    /// Guards _take only; the camera fields use Volatile reads and writes, since camera callbacks
    /// and the take's threads touch them.
    /// </summary>
    private readonly Lock _gate = new();
    private RecordingTake? _take;
    /// <summary>
    /// Newest camera frame, written on the camera callback and read by the take for each frame;
    /// null while the camera is stopped.
    /// </summary>
    private CameraFrame? _latest;
    private bool _cameraLive;

    public WindowsRecorder() : this(new MediaFoundationCameraSource()) { }

    internal WindowsRecorder(ICameraSource camera)
    {
        _camera = camera;
        _camera.FrameArrived += OnCamera;
        // A stop reported by the source clears the live flag and the frame just as StopCamera
        // does.
        if (_camera is ICameraFailureSource failing) failing.CameraStopped += OnCameraStopped;
    }

    public event Action<CameraFrame>? CameraFrameArrived;
    public event Action<RecordEngineEvent>? EventRaised;

    public static string TakesFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    public bool IsOutputBusy { get { using (_gate.EnterScope()) return _take is not null; } }

    public bool CameraIsLive => Volatile.Read(ref _cameraLive);

    public CameraBubbleValue Bubble { get; set; } = CameraBubbleGeometry.Standard();

    public bool BubbleVisible { get; set; } = true;

    /// <summary>
    /// With no microphone at all, the privacy switch is not consulted.
    /// </summary>
    public RecordAccess MicrophoneAccess() =>
        !new Microphones().List().Any() ? RecordAccess.Unavailable : Consent("microphone");

    public RecordAccess CameraAccess() => !_camera.HasCamera() ? RecordAccess.Unavailable : Consent("webcam");

    /// <summary>A desktop app cannot prompt: the answer is what the privacy switch says now.</summary>
    public Task<bool> RequestMicrophoneAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(MicrophoneAccess() == RecordAccess.Granted);

    public Task<bool> RequestCameraAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(CameraAccess() == RecordAccess.Granted);

    public void OpenSettings(RecordSettingsPane pane) => Shell(pane == RecordSettingsPane.Camera
        ? "ms-settings:privacy-webcam" : "ms-settings:privacy-microphone");

    public async Task<RecordCameraOutcome> StartCameraAsync(CancellationToken cancellationToken = default)
    {
        var outcome = await _camera.StartAsync(cancellationToken).ConfigureAwait(false);
        // Any outcome other than Ready leaves the camera marked not live, so no bubble is drawn.
        Volatile.Write(ref _cameraLive, outcome == RecordCameraOutcome.Ready);
        return outcome;
    }

    public void StopCamera()
    {
        // The live flag drops before the source stops, so the take's visibility callback turns
        // false first; the stale frame is then cleared.
        Volatile.Write(ref _cameraLive, false);
        _camera.Stop();
        Volatile.Write(ref _latest, null);
    }

    public long? FreeBytesForNewTake() => FreeBytes(Path.Combine(TakesFolder, "take.mp4"));

    public bool TryMakeTake(string name, out string moviePath)
    {
        moviePath = "";
        try
        {
            var folder = Path.Combine(TakesFolder, name);
            // A name already taken gets a number, so an earlier take is never reused.
            for (int copy = 2; Directory.Exists(folder); copy++)
                folder = Path.Combine(TakesFolder, $"{name} ({copy})");
            // Example: with "Lecture" taken, the folder becomes "Lecture (2)" and the movie
            // "Lecture (2).mp4" inside it; only the folder is created here.
            Directory.CreateDirectory(folder);
            moviePath = Path.Combine(folder, Path.GetFileName(folder) + ".mp4");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public long? FreeBytes(string moviePath)
    {
        try
        {
            // Null when the path is malformed or the drive cannot be read.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(moviePath))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public long RecordedBytes(string moviePath)
    {
        var file = new FileInfo(moviePath);
        return file.Exists ? file.Length : 0;
    }

    public void DiscardEmptyTake(string moviePath)
    {
        try
        {
            // Only a zero-length movie is deleted, then the folder only if nothing is left in it;
            // an IO or access error leaves both as they are.
            if (RecordedBytes(moviePath) == 0 && File.Exists(moviePath)) File.Delete(moviePath);
            var folder = Path.GetDirectoryName(moviePath);
            if (folder is not null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public void StartRecording(RecordStart start)
    {
        RecordingTake take;
        using (_gate.EnterScope())
        {
            // Checking and storing under one lock lets only one of two concurrent calls create a
            // take.
            if (_take is not null) throw new InvalidOperationException("A take is already being recorded.");
            // The callbacks are read on each call, so moving or hiding the bubble, or the camera
            // dropping, applies during the take.
            take = new RecordingTake(start, new FramePool(start.Width * start.Height * 4, PooledFrames), _compositor,
                id => new WasapiRawCapture(id), () => Volatile.Read(ref _latest), () => Bubble,
                () => BubbleVisible && CameraIsLive, OnTakeEvent, message => Trace.WriteLine("RALVALIA record: " + message));
            _take = take;
        }
        try
        {
            // Begin runs outside the lock, so a slow start does not hold up IsOutputBusy or
            // StopRecording.
            take.Begin();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The slot is cleared and the partial movie deleted before the failure is raised, so a
            // listener can start again at once.
            using (_gate.EnterScope()) _take = null;
            take.DeleteMovie();
            // A denied microphone is matched before the general microphone case, then a full disk;
            // anything else is StartFailed.
            EventRaised?.Invoke(new RecordStartFailed(exception switch
            {
                RecordingTake.MicrophoneStartException { Denied: true } => RecordProblem.MicrophoneDenied,
                RecordingTake.MicrophoneStartException => RecordProblem.MicrophoneUnavailable,
                _ when RecordDisk.IsOutOfSpace(exception) => RecordProblem.NotEnoughSpace,
                _ => RecordProblem.StartFailed,
            }));
        }
    }

    public void StopRecording()
    {
        RecordingTake? take;
        using (_gate.EnterScope()) take = _take;
        // With no take, or when RequestStop returns false, no RecordStopping is raised and nothing
        // is finished.
        if (take is null || !take.RequestStop()) return;
        EventRaised?.Invoke(new RecordStopping());
        // Finishing joins the take's threads and closes the movie, so it runs off the caller.
        _ = Task.Run(take.Finish);
    }

    public void Reveal(string path) => new ResultFileLauncher().Reveal(path);

    public void Watch(string path) => Shell(path);

    public void Dispose()
    {
        RecordingTake? take;
        // The slot is emptied under the lock, but the take is disposed outside it.
        using (_gate.EnterScope()) { take = _take; _take = null; }
        take?.Dispose();
        _camera.FrameArrived -= OnCamera;
        _camera.Dispose();
    }

    /// <summary>
    /// Clearing before raising the event lets a handler start the next take straight away.
    /// </summary>
    private void OnTakeEvent(RecordEngineEvent recordEvent)
    {
        // A take that ended, however it ended, frees the recorder for the next one.
        if (recordEvent is RecordFinished or RecordFinishFailed)
            using (_gate.EnterScope()) _take = null;
        EventRaised?.Invoke(recordEvent);
    }

    private void OnCamera(CameraFrame frame)
    {
        Volatile.Write(ref _latest, frame);
        CameraFrameArrived?.Invoke(frame);
    }

    private void OnCameraStopped()
    {
        Volatile.Write(ref _cameraLive, false);
        Volatile.Write(ref _latest, null);
        EventRaised?.Invoke(new RecordCameraStopped());
    }

    /// <summary>The Windows privacy switch for a capability: denied when the user or the system turned it off.</summary>
    private static RecordAccess Consent(string capability)
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = root.OpenSubKey(ConsentStore + capability);
            // The user hive is read first; only a "Deny" string in either hive denies, and a
            // missing key or any other value yields Granted.
            if (key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase))
                return RecordAccess.Denied;
        }
        return RecordAccess.Granted;
    }

    private static void Shell(string target)
    {
        // A Win32Exception, such as no handler for the target, is swallowed and nothing opens.
        try { using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
