/*
 * Wraps an ISlideSyncHost so the presenter can attach a plan and drive it with JSON command
 * strings, and passes the host's events on. Every command goes through Send, which reaches the
 * host only while the client is attached and not disposed. AttachAsync must therefore succeed
 * before any navigation, voice or live command does anything. Incoming JSON is sorted into a live
 * snapshot, a live event or a slide event, and the hearing and resume-refused signals are relayed
 * unchanged. Dispose unsubscribes from the host and detaches if still attached.
 */
using System.Globalization;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The presenter's side of <see cref="ISlideSyncHost"/>: it attaches the plan, sends slide,
/// voice and live commands as JSON, and turns the host's JSON events back into slide and live
/// events.
/// </summary>
public sealed class SlideSyncClient : IDisposable
{
    private readonly ISlideSyncHost _host;
    private bool _attached;
    private bool _disposed;

    /// <summary>
    /// The three handlers subscribed here are the ones Dispose removes.
    /// </summary>
    public SlideSyncClient(ISlideSyncHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _host.JsonEvent += OnJson;
        _host.HearingChanged += OnHearingChanged;
        _host.ResumeRefused += OnResumeRefused;
    }

    public event Action<SlideEvent>? SlideReceived;
    public event Action<LiveEngineEvent>? LiveReceived;
    public event Action<LiveEngineSnapshot>? LiveSnapshotReceived;
    public event Action? HearingChanged;
    public event Action? ResumeRefused;

    public bool IsAttached => _attached;
    public bool CanShowPrompter => _host.CanShowPrompter;
    public SlideHearing Hearing => _host.Hearing;
    public SlideVoiceRefusal? Refusal => _host.Refusal;

    public Task<SlideVoiceRefusal?> CheckVoiceAccessAsync(CancellationToken cancellationToken = default)
        => _host.CheckVoiceAccessAsync(cancellationToken);

    /// <summary>Attaches the plan, then moves the engine to the slide shown and sets voice.</summary>
    public async Task<bool> AttachAsync(PresentPlan plan, string? planJson, int index, bool voice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (_disposed) return false;
        // Plan JSON supplied by the caller is sent as given. The plan is serialized with the
        // source-generated context only when that JSON is null.
        var json = planJson ?? JsonSerializer.Serialize(plan, SlidesJsonContext.Default.PresentPlan);
        _attached = await _host.AttachAsync(plan.Talk, json, cancellationToken).ConfigureAwait(true);
        // GoTo and Voice run after _attached is set because Send drops them while it is false.
        // Their own results are not checked, so attaching still reports true.
        if (!_attached) return false;
        GoTo(index);
        Voice(voice);
        return true;
    }

    /// <summary>
    /// Clearing the flag first makes later commands return false without reaching the host.
    /// </summary>
    public void Detach()
    {
        _attached = false;
        _host.Detach();
    }

    public bool ShowPrompter(Action closed) => _host.ShowPrompter(closed);
    public bool ReleaseTake() => _host.ReleaseTake();

    /// <summary>
    /// The $$ raw string keeps single braces literal. The invariant culture keeps the number's
    /// digits free of culture formatting.
    /// </summary>
    public bool GoTo(int index) => Send(string.Create(CultureInfo.InvariantCulture, $$"""{"op":"goto","index":{{index}}}"""));
    public bool Next() => Send("""{"op":"next_slide"}""");
    public bool Previous() => Send("""{"op":"previous_slide"}""");
    public bool First() => Send("""{"op":"first_slide"}""");
    public bool Last() => Send("""{"op":"last_slide"}""");
    public bool Voice(bool on) => Send($$"""{"op":"voice","on":{{Bool(on)}}}""");
    /// <summary>
    /// why is escaped for JSON, and null is sent as an empty string. itemId in LiveComplete is
    /// handled the same way.
    /// </summary>
    public bool Suspend(bool on, string why) => Send($$"""{"op":"suspend","on":{{Bool(on)}},"why":"{{JsonEncodedText.Encode(why ?? "")}}"}""");
    public bool AutoNext() => Send("""{"op":"auto_next"}""");
    public bool LiveNext() => Send("""{"op":"next"}""");
    public bool LiveResume() => Send("""{"op":"resume"}""");
    public bool LiveReduceMotion(bool on) => Send($$"""{"op":"reduce_motion","on":{{Bool(on)}}}""");
    public bool LiveComplete(string itemId, ulong manualEpoch)
        => Send(string.Create(CultureInfo.InvariantCulture, $$"""{"op":"complete","itemId":"{{JsonEncodedText.Encode(itemId ?? "")}}","manualEpoch":{{manualEpoch}}}"""));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _host.JsonEvent -= OnJson;
        _host.HearingChanged -= OnHearingChanged;
        _host.ResumeRefused -= OnResumeRefused;
        if (_attached) Detach();
    }

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Reports false without calling the host when the client is not attached or is disposed;
    /// otherwise it returns the host's own answer.
    /// </summary>
    private bool Send(string json) => _attached && !_disposed && _host.Command(json);

    private void OnHearingChanged() => HearingChanged?.Invoke();

    private void OnResumeRefused() => ResumeRefused?.Invoke();

    private void OnJson(string json)
    {
        if (_disposed) return;
        // The parsers are tried in order: snapshot, then event, then slide. The first parser that
        // accepts the JSON wins, and JSON that none accepts is dropped silently.
        if (SlideLiveProtocol.TryParseSnapshot(json, out var snapshot))
            LiveSnapshotReceived?.Invoke(snapshot);
        else if (SlideLiveProtocol.TryParseEvent(json, out var item))
            LiveReceived?.Invoke(item);
        else if (SlideLiveProtocol.TryParseSlide(json, out var slide))
            SlideReceived?.Invoke(slide);
    }
}
