/*
 * Simulates an engine by turning audio duration into word progress. LoadScript splits the script
 * on whitespace, hashes the words and resets progress, and each PushAudio adds the seconds heard
 * and lights the next token once enough time has passed and the word counts as drawn. The geometry
 * and viewport calls limit which words count as drawn. Start and Stop bracket a take, and a
 * practice take also gets a sentence-bounded span end and a summary on Stop. The state shared
 * between these calls sits under one lock, events are raised after the lock is released, and
 * pause, resume, capture-stop and volume reports are recorded for inspection.
 */
using RALVALIA.Contracts;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Engine;

/// <summary>
/// Deterministic backend for UI contract tests. It lights one token per
/// configured interval of audio heard.
/// </summary>
public sealed class MockEngine : IEngine, ITakeStartEngine, IScriptLearningEngine
{
    /// <summary>
    /// Guards every mutable field; Raise runs outside it, so handlers may call back into the
    /// engine.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Read and cleared by the next Start, so it applies to one take only.
    /// </summary>
    private TakeStart? _nextStart;
    private bool _practice;
    private bool _practiceSummaryPending;
    /// <summary>
    /// Token index where a practice span stops; Start sets it and SnapshotJson reports it.
    /// </summary>
    private int _practiceSpanEnd;
    private string _script = "";
    private ScriptToken[] _tokens = [];
    /// <summary>
    /// Null means no geometry was given and every word counts as drawn; an empty array comes from
    /// rejected geometry and draws none.
    /// </summary>
    private float[]? _geometry;
    private ulong _epoch;
    /// <summary>
    /// Positive infinity after a load, so nothing is hidden; negative infinity after new geometry
    /// until a viewport for that epoch arrives.
    /// </summary>
    private double _viewportBottom = double.PositiveInfinity;
    private double _secondsHeard;
    /// <summary>
    /// Index of the next token to light, which is also the cursor position.
    /// </summary>
    private int _next;
    private bool _running, _paused;
    public MockEngine(double secondsPerWord = 0.4) => SecondsPerWord = secondsPerWord;
    public ScriptLearningInfo ScriptLearningInfo { get; private set; }
    public Func<string, ScriptLearningPayload?>? LearningPayloadProvider { get; set; }
    public void InvalidateScriptLearning() { }
    public void ConfigureNextStart(TakeStart start) { lock (_gate) _nextStart = start; }
    public string SnapshotJson() { lock (_gate) return _practice ? JsonSerializer.Serialize(new { practice = new { kind = "practice", spanEnd = _practiceSpanEnd }, eta = (object?)null }) : """{"practice":null,"eta":null}"""; }
    public double SecondsPerWord { get; }

    private readonly List<PauseCause> _pauseCauses = [];
    private readonly List<ResumeCause> _resumeCauses = [];
    private readonly List<CaptureStop> _captureStops = [];
    private readonly List<InputVolumeEvent> _inputVolume = [];
    /// <summary>
    /// Every pause cause an adapter reported, in order. The stand-in
    /// records them so the wiring that carries them is testable.
    /// </summary>
    public IReadOnlyList<PauseCause> PauseCauses { get { lock (_gate) return [.. _pauseCauses]; } }
    /// <inheritdoc cref="PauseCauses" />
    public IReadOnlyList<ResumeCause> ResumeCauses { get { lock (_gate) return [.. _resumeCauses]; } }
    /// <inheritdoc cref="PauseCauses" />
    public IReadOnlyList<CaptureStop> CaptureStops { get { lock (_gate) return [.. _captureStops]; } }
    /// <inheritdoc cref="PauseCauses" />
    public IReadOnlyList<InputVolumeEvent> InputVolumeEvents { get { lock (_gate) return [.. _inputVolume]; } }
    /// <summary>What the stand-in answers when a capture stop is reported.</summary>
    public bool AcceptsCaptureStops { get; set; }
    public void Emit(EngineEvent e) => EventRaised?.Invoke(e);
    public event Action<EngineEvent>? EventRaised;

    public IReadOnlyList<ScriptToken> LoadScript(string script)
    {
        lock (_gate)
        {
            _script = script;
            // Tokenize returns positions only, so Text is filled here from the script slice.
            _tokens = Tokenize(script).Select(t => t with { Text = script.Substring(t.Start, t.Length) }).ToArray();
            var words = _tokens.Select(t => script.Substring(t.Start, t.Length));
            // Lowercase hex SHA-256 of the words joined by newlines, so "a  b" and "a\tb" hash
            // alike.
            var wordHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", words)))).ToLowerInvariant();
            var learning = LearningPayloadProvider?.Invoke(wordHash);
            // Learning status is "applied" only when the provider returns a payload with non-null
            // AliasesJson.
            ScriptLearningInfo = new(wordHash, "stand-in", learning?.AliasesJson is null ? "none" : "applied");
            // A new script drops geometry and progress, so the next Start begins at token 0.
            _geometry = null; _viewportBottom = double.PositiveInfinity;
            _secondsHeard = 0; _next = 0; _running = false; _paused = false;
            return _tokens;
        }
    }

    /// <summary>
    /// Splits on char.IsWhiteSpace into (index, start, length); "hi  there" gives (0,0,2) and
    /// (1,4,5), and empty or all-whitespace input gives no tokens.
    /// </summary>
    public static IReadOnlyList<ScriptToken> Tokenize(string script)
    {
        var tokens = new List<ScriptToken>();
        for (var i = 0; i < script.Length;)
        {
            while (i < script.Length && char.IsWhiteSpace(script[i])) i++;
            var start = i;
            while (i < script.Length && !char.IsWhiteSpace(script[i])) i++;
            if (i > start) tokens.Add(new(tokens.Count, start, i - start));
        }
        return tokens;
    }

    public void SetWordGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch)
    {
        // Geometry must be non-empty, finite and non-decreasing in Y.
        var valid = wordCenterY.Length > 0;
        for (var i = 0; valid && i < wordCenterY.Length; i++)
            valid = float.IsFinite(wordCenterY[i]) && (i == 0 || wordCenterY[i] >= wordCenterY[i - 1]);
        lock (_gate)
        {
            // A count that differs from the token count also rejects the geometry.
            valid &= wordCenterY.Length == _tokens.Length;
            _geometry = valid ? wordCenterY.ToArray() : [];
            _epoch = layoutEpoch;
            _viewportBottom = double.NegativeInfinity;
        }
    }

    public void ReportViewport(double displayOffset, double viewportHeight, ulong layoutEpoch, long qpc)
    {
        lock (_gate)
            if (layoutEpoch == _epoch && double.IsFinite(displayOffset) && viewportHeight > 0)
                _viewportBottom = displayOffset + viewportHeight;
    }

    public void Start()
    {
        int start;
        lock (_gate)
        {
            _practice = _nextStart?.Kind == TakeKind.Practice; _nextStart = null; _practiceSummaryPending = _practice; _practiceSpanEnd = _tokens.Length;
            // With 100 tokens where token 84 is "done.)", trimming gives "done." and the span ends
            // at 85; with no sentence end at or after token 79 it stays the token count.
            if (_practice && _tokens.Length > 80)
            {
                for (var i = 79; i < _tokens.Length; i++)
                {
                    var text = _script[_tokens[i].Start..(_tokens[i].Start + _tokens[i].Length)].TrimEnd('"', '\'', '”', '’', ')', ']', '}');
                    if (text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?')) { _practiceSpanEnd = i + 1; break; }
                }
            }
            // Continues from _next and only runs if tokens remain.
            _running = _next < _tokens.Length; start = _next;
        }
        Raise([new StateChanged(EngineState.Listening), new CursorMoved(start)]);
    }

    public void PushAudio(ReadOnlySpan<float> interleaved, AudioFormat format, long qpcFirstFrame)
    {
        List<EngineEvent>? events = null;
        lock (_gate)
        {
            if (!_running || _paused) return;
            // Duration is samples / channels / rate: 3200 interleaved samples at 2 channels and 16
            // kHz add 0.1 s.
            _secondsHeard += (double)interleaved.Length / format.Channels / format.SampleRate;
            // With 0.4 s per word, token 0 lights at 0.4 s and token 1 at 0.8 s, so one push can
            // light several words; an undrawn word stops the loop.
            while (_next < _tokens.Length
                   && _secondsHeard >= (_next + 1) * SecondsPerWord - 1e-9
                   && IsDrawn(_next))
            {
                (events ??= []).Add(new WordsLit(_next, _next + 1, _secondsHeard));
                _next++;
                // A normal take emits no cursor after its last word, while a practice take emits
                // one at the token count.
                if (_next < _tokens.Length || _practice) events.Add(new CursorMoved(_next));
            }

            // The terminal Ended is sent only by the push that lights the last token.
            if (events is not null && _next == _tokens.Length)
            {
                _running = false;
                events.Add(new StateChanged(EngineState.Ended, "terminal"));
            }
        }
        if (events is not null) Raise(events);
    }

    /// <summary>
    /// These overloads record no cause.
    /// </summary>
    public void Pause() => SetPaused(true);
    public void Resume() => SetPaused(false);
    public void Pause(PauseCause cause)
    {
        lock (_gate) _pauseCauses.Add(cause);
        SetPaused(true);
    }
    public void Resume(ResumeCause cause)
    {
        lock (_gate) _resumeCauses.Add(cause);
        SetPaused(false);
    }
    public bool CaptureStopped(CaptureStop stop)
    {
        lock (_gate) _captureStops.Add(stop);
        return AcceptsCaptureStops;
    }
    public void InputVolume(InputVolumeEvent e)
    {
        lock (_gate) _inputVolume.Add(e);
    }

    public void Stop()
    {
        var events = new List<EngineEvent>();
        lock (_gate)
        {
            // Ended is sent only for a running take, with reason "user" for practice.
            if (_running) events.Add(new StateChanged(EngineState.Ended, _practice ? "user" : null));
            _running = false;
            if (_practiceSummaryPending)
            {
                _practiceSummaryPending = false;
                // InvariantCulture keeps a dot decimal in duration; the triple-dollar raw string
                // leaves the JSON braces literal.
                events.Add(new EngineNotice("12", string.Create(CultureInfo.InvariantCulture, $$$"""{"t":"review","kind":"practice","status":"ready","metrics":{"duration":{{{_secondsHeard}}},"estimatedWords":{{{_next}}},"longPauses":0}}""")));
                // Passes _next - 1, which is -1 when nothing was lit, and _next > 0.
                events.Add(new PracticeSummaryEvent(_next - 1, [], _next > 0));
            }
            _practice = false;
        }
        Raise(events);
    }

    public void Dispose() => EventRaised = null;

    private bool IsDrawn(int word) => _geometry is null || (word < _geometry.Length && _geometry[word] <= _viewportBottom);

    private void SetPaused(bool paused)
    {
        lock (_gate)
        {
            // No event when the take is not running or the state is unchanged.
            if (!_running || _paused == paused) return;
            _paused = paused;
        }
        Raise([new StateChanged(paused ? EngineState.Paused : EngineState.Listening)]);
    }

    private void Raise(IEnumerable<EngineEvent> events)
    {
        // EventRaised is re-read for each event, so a Dispose mid-loop stops the rest.
        foreach (var e in events) EventRaised?.Invoke(e);
    }
}
