using System.Globalization;
using System.Text;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// The stand-in far-click fixture: forwards everything to the engine it wraps, and answers each
/// far click with the next scripted engine event (one event JSON per line of the script), noting
/// every click in the optional log.
/// </summary>
public sealed class FarScriptEngine(IEngine backing, IReadOnlyList<EngineEvent> script, TextWriter? log) : IEngine
{
    private int _next;

    public static IReadOnlyList<EngineEvent> ParseScript(string text) =>
        [.. text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => EngineJson.ParseEvent(Encoding.UTF8.GetBytes(line)))
            .OfType<EngineEvent>()];

    public event Action<EngineEvent>? EventRaised
    {
        add => backing.EventRaised += value;
        remove => backing.EventRaised -= value;
    }

    public void FarClick(FarClickOrigin origin)
    {
        int index = Interlocked.Increment(ref _next) - 1;
        log?.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{System.Diagnostics.Stopwatch.GetTimestamp()} far_click origin={origin.Wire()} step={index}"));
        if (index < script.Count && backing is MockEngine mock)
            mock.Emit(script[index]);
    }

    public IReadOnlyList<ScriptToken> LoadScript(string text) => backing.LoadScript(text);
    public IReadOnlyList<ScriptToken> LoadScript(string text, string? savedTitle) => backing.LoadScript(text, savedTitle);
    public StripGeometry? ConfigureStrip(StripConfiguration strip) => backing.ConfigureStrip(strip);
    public void SetWordGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch) => backing.SetWordGeometry(wordCenterY, layoutEpoch);
    public void ReportViewport(double displayOffset, double viewportHeight, ulong layoutEpoch, long qpc) => backing.ReportViewport(displayOffset, viewportHeight, layoutEpoch, qpc);
    public void ReportContentHeight(double height) => backing.ReportContentHeight(height);
    public void Start() => backing.Start();
    public void PushAudio(ReadOnlySpan<float> interleaved, AudioFormat format, long qpcFirstFrame) => backing.PushAudio(interleaved, format, qpcFirstFrame);
    public void Pause() => backing.Pause();
    public void Resume() => backing.Resume();
    public void Pause(PauseCause cause) => backing.Pause(cause);
    public void Resume(ResumeCause cause) => backing.Resume(cause);
    public bool CaptureStopped(CaptureStop stop) => backing.CaptureStopped(stop);
    public void InputVolume(InputVolumeEvent e) => backing.InputVolume(e);
    public void Stop() => backing.Stop();
    public bool TryCommand(string json) => backing.TryCommand(json);
    public string? SnapshotJson() => backing.SnapshotJson();

    public void Dispose()
    {
        backing.Dispose();
        log?.Dispose();
    }
}
