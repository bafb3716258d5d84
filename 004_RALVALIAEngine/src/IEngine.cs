namespace RALVALIA.Engine;

/// <summary>
/// LeadLines is optional; null leaves the lead choice to the engine.
/// </summary>
public readonly record struct StripConfiguration(
    int Lines, double Pitch, double LineHeight, double ViewportHeight, int? LeadLines = null);

public readonly record struct StripGeometry(
    int Lines, int Slot, double Pitch, double LineHeight,
    double ViewportHeight, int LeadLines, double LeadHeight,
    int MinimumLookahead);

public readonly record struct CaptureStop(
    CaptureStopCause Cause, string? Signal, bool DevicePresent);

/// <summary>Synchronous input-control event.</summary>
public readonly record struct InputVolumeEvent(
    InputVolumeEventKind Kind, string? Uid = null, double? Db = null, bool Wrote = false);

public interface IEngine : IDisposable
{
    /// <summary>
    /// Raised on a native thread owned by the engine. Consumers must marshal
    /// before touching UI state.
    /// </summary>
    event Action<EngineEvent>? EventRaised;

    IReadOnlyList<ScriptToken> LoadScript(string script);

    /// <summary>
    /// Default ignores the saved title and forwards to the single-argument overload, so
    /// implementations without title support still load the script.
    /// </summary>
    IReadOnlyList<ScriptToken> LoadScript(string script, string? savedTitle)
        => LoadScript(script);

    /// <summary>
    /// Layout-time alignment, configured before Start so the lookahead
    /// cushion is in place for the very first active line.
    /// </summary>
    StripGeometry? ConfigureStrip(StripConfiguration strip) => null;

    /// <summary>
    /// The layout epoch ties word positions to a layout, matching the epoch passed with viewport
    /// reports.
    /// </summary>
    void SetWordGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch);

    /// <summary>
    /// Called by the view at every scroll-offset change. Auto-scroll emits the
    /// request rather than setting scrollY; this is how the offset comes back.
    /// </summary>
    void ReportViewport(double displayOffset, double viewportHeight,
                        ulong layoutEpoch, long qpc);

    /// <summary>Measured document height, optional but recommended.</summary>
    void ReportContentHeight(double height) {}

    /// <summary>Far click: a manual seek.</summary>
    void FarClick(FarClickOrigin origin) {}

    /// <summary>
    /// Default of zero suits engines that never refuse audio blocks.
    /// </summary>
    long RefusedBlocks => 0;

    void Start();

    /// <summary>
    /// Timestamps are mandatory, not estimated: every block carries the
    /// timestamp of its first frame.
    /// </summary>
    void PushAudio(ReadOnlySpan<float> interleaved, AudioFormat format, long qpcFirstFrame);

    void Pause();
    void Resume();

    /// <summary>
    /// Cause-carrying overloads fall back to the plain transport calls, so the cause is dropped
    /// unless an implementation overrides them.
    /// </summary>
    void Pause(PauseCause cause) => Pause();

    void Resume(ResumeCause cause) => Resume();

    /// <summary>
    /// Default returns false, meaning the stop was not handled by the engine.
    /// </summary>
    bool CaptureStopped(CaptureStop stop) => false;

    void InputVolume(InputVolumeEvent e) {}

    void Stop();

    /// <summary>Complete raw protocol command JSON; callers pass command
    /// JSON, never a parsed verb.</summary>
    bool TryCommand(string json) => false;

    /// <summary>Render snapshot as protocol JSON.</summary>
    string? SnapshotJson() => null;
}
