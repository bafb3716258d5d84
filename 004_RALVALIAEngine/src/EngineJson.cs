using System.Text.Json;

namespace RALVALIA.Engine;

/// <summary>
/// Reads the engine's JSON: v0 events, token documents, snapshots and the notices the host
/// decodes. Parsers used on the native callback thread never throw; a document that does not
/// fit gives null or false.
/// </summary>
public static class EngineJson
{
    /// <summary>
    /// One v0 event, named by its <c>type</c>. An unknown type stays a notice of that type;
    /// malformed JSON throws, and the v0 callback turns that into an <see cref="EngineError"/>.
    /// </summary>
    public static EngineEvent? ParseEvent(ReadOnlySpan<byte> json)
    {
        using var document = JsonDocument.Parse(json.ToArray());
        var root = document.RootElement;
        var type = Text(root, "type") ?? throw new FormatException("An engine event carries no type.");
        return type switch
        {
            "state" => new StateChanged((EngineState)Int(root, "state", 0), Text(root, "cause")),
            "words_lit" => new WordsLit(Int(root, "first", 0), Int(root, "end", 0), Double(root, "seconds") ?? 0),
            "cursor" => new CursorMoved(Int(root, "word", 0)),
            "heard" => new WordsHeard(Int(root, "first", 0), Int(root, "end", 0)),
            "scroll" => new ScrollTarget(Double(root, "offset") ?? 0, Int(root, "word", -1), Text(root, "reason") ?? ""),
            "error" => new EngineError(Int(root, "code", -1), Text(root, "message") ?? ""),
            _ => new EngineNotice(type, root.GetRawText()),
        };
    }

    /// <summary>The tokens document: <c>{"words":[{"i","start","len","text"}]}</c>.</summary>
    public static IReadOnlyList<ScriptToken> ParseTokens(ReadOnlySpan<byte> json)
    {
        using var document = JsonDocument.Parse(json.ToArray());
        var tokens = new List<ScriptToken>();
        foreach (var word in document.RootElement.GetProperty("words").EnumerateArray())
            tokens.Add(new ScriptToken(
                word.GetProperty("i").GetInt32(), word.GetProperty("start").GetInt32(),
                word.GetProperty("len").GetInt32(), Text(word, "text")));
        return tokens;
    }

    /// <summary>
    /// A state event's cause: the machine-checkable <c>cause</c> when there is one, the prose
    /// <c>diagnostic</c> otherwise; null for an empty or unreadable document.
    /// </summary>
    public static string? StateCause(string json) =>
        Read(json, root => Text(root, "cause") ?? Text(root, "diagnostic"));

    /// <summary>A scroll event: offset and word from the ABI, its reason from the JSON.</summary>
    public static EngineEvent ParseScroll(double offset, int word, string json) =>
        new ScrollTarget(offset, word, Read(json, root => Text(root, "reason")) ?? "");

    /// <summary>The strip geometry of a snapshot's <c>strip</c> object, or null without one.</summary>
    public static StripGeometry? ParseStrip(string snapshotJson) =>
        Read(snapshotJson, root => Child(root, "strip") is { } s
            ? new StripGeometry(Int(s, "lines", 0), Int(s, "slot", 0), Double(s, "pitch") ?? 0,
                Double(s, "lineHeight") ?? 0, Double(s, "viewportHeight") ?? 0, Int(s, "leadLines", 0),
                Double(s, "leadHeight") ?? 0, Int(s, "minimumLookahead", 0))
            : (StripGeometry?)null);

    /// <summary>A snapshot's <c>practice</c> object, or null when there is none or it is unreadable.</summary>
    public static PracticeSnapshot? ParsePractice(string? snapshotJson) =>
        Read(snapshotJson, root => Child(root, "practice") is { } p
            ? new PracticeSnapshot(Text(p, "kind") ?? "", Int(p, "spanEnd", 0))
            : null);

    /// <summary>
    /// A phase notice (kind 7): the facts under <c>facts</c>, or on the record itself. The
    /// phase word is required; every other fact falls back to <see cref="PhaseFacts.Initial"/>.
    /// </summary>
    public static bool TryParsePhase(string json, out PhaseFacts facts)
    {
        var parsed = Read(json, root =>
        {
            var f = Child(root, "facts") ?? root;
            var i = PhaseFacts.Initial;
            return (Text(f, "phase") ?? Text(root, "phase")) is not { } phase ? null : new PhaseFacts(
                phase, Int(f, "word", i.Word), LongOrNull(f, "sinceAudioNanoseconds"), Flag(f, "prestart"),
                Flag(f, "adLib"), LongOrNull(f, "adLibSinceAudioNanoseconds"), IntOrNull(f, "adLibCursor"),
                Flag(f, "silent"), LongOrNull(f, "silentSinceAudioNanoseconds"),
                Text(f, "health") switch
                {
                    "failing" => RecognitionHealth.Failing,
                    "lost" => RecognitionHealth.Lost,
                    _ => RecognitionHealth.Vocal,
                },
                Text(f, "laneTruth"), Double(f, "stretchSeconds"), Flag(f, "inputSilent"), Flag(f, "finishing"));
        });
        facts = parsed ?? PhaseFacts.Initial;
        return parsed is not null;
    }

    /// <summary>A status notice (kind 10) that is a heartbeat row: <c>{"heartbeat":{"count",...}}</c>.</summary>
    public static bool TryParseHeartbeatRow(string json, out EngineHeartbeat heartbeat)
    {
        var parsed = Read(json, root => Child(root, "heartbeat") is { } h && LongOrNull(h, "count") is { } count
            ? new EngineHeartbeat(count, Double(h, "lagSeconds"), Double(h, "droppedSeconds"))
            : null);
        heartbeat = parsed ?? new EngineHeartbeat(0);
        return parsed is not null;
    }

    /// <summary>
    /// A JSON notice (kind 12), named by its <c>t</c>. True with the event for the kinds the
    /// host acts on; false for any other or unreadable document.
    /// </summary>
    public static bool TryParseJsonEvent(string json, out EngineEvent? e)
    {
        e = Read(json, root => Text(root, "t") switch
        {
            "keep_talk_pause_resume" => new KeepTalkPauseResume(Text(root, "cause") ?? "", Int(root, "attempt", 0), Flag(root, "settle"), LongOrNull(root, "token") ?? 0),
            "keep_talk_hold" => new KeepTalkHold(Text(root, "cause") ?? "", Text(root, "reason") ?? ""),
            "keep_talk_progress" => new KeepTalkProgress(
                Text(root, "state") switch
                {
                    "recovering" => KeepTalkRecovery.Recovering,
                    "held" => KeepTalkRecovery.Held,
                    "degraded" => KeepTalkRecovery.Degraded,
                    _ => KeepTalkRecovery.Idle,
                },
                Text(root, "cause") ?? "", Int(root, "attempt", 0)),
            "first_audio" => new FirstAudio(Double(root, "consumedSeconds") ?? 0),
            "practice_summary" => new PracticeSummaryEvent(Int(root, "lastReachedWordIndex", -1), Spans(root), root.TryGetProperty("measured", out var m) ? m.ValueKind != JsonValueKind.False : true),
            _ => (EngineEvent?)null,
        });
        return e is not null;
    }

    /// <summary>Whether an engine error is the keep-talk detection report rather than a failure.</summary>
    public static bool IsKeepTalkDetection(string message) =>
        Read(message, root => Text(root, "t")) == "keep_talk_detection";

    /// <summary>A heard event's channel record: <c>{"channel","ranges":[[first,end],...],"strength"}</c>.</summary>
    public static HeardState? ParseHeard(string json) =>
        Read(json, root =>
        {
            HeardChannel? channel = Text(root, "channel") switch
            {
                "speech_realized" => HeardChannel.SpeechRealized,
                "voice" => HeardChannel.Voice,
                "typed" => HeardChannel.Typed,
                "unheard_caption" => HeardChannel.UnheardCaption,
                "hearing_cue" => HeardChannel.HearingCue,
                _ => null,
            };
            if (channel is null || Child(root, "ranges", JsonValueKind.Array) is not { } array) return null;
            var ranges = new List<(int First, int End)>();
            foreach (var range in array.EnumerateArray())
            {
                if (range.ValueKind != JsonValueKind.Array || range.GetArrayLength() != 2
                    || !range[0].TryGetInt32(out var first) || !range[1].TryGetInt32(out var end)) return null;
                ranges.Add((first, end));
            }
            return new HeardState(channel.Value, ranges, Double(root, "strength") ?? double.NaN);
        });

    private static List<PracticeSpan> Spans(JsonElement root)
    {
        var spans = new List<PracticeSpan>();
        if (Child(root, "spans", JsonValueKind.Array) is { } array)
            foreach (var s in array.EnumerateArray())
                if (s.ValueKind == JsonValueKind.Object)
                    spans.Add(new PracticeSpan(Int(s, "from", 0), Int(s, "to", 0), Text(s, "class") ?? ""));
        return spans;
    }

    /// <summary>Runs a reader over an object document; null for empty, malformed or non-object text.</summary>
    internal static T? Read<T>(string? json, Func<JsonElement, T?> read)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object ? read(document.RootElement) : default;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return default;
        }
    }

    internal static JsonElement? Child(JsonElement e, string key, JsonValueKind kind = JsonValueKind.Object) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == kind ? v : null;

    internal static string? Text(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static bool Flag(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    internal static int? IntOrNull(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    internal static int Int(JsonElement e, string key, int fallback) => IntOrNull(e, key) ?? fallback;

    internal static long? LongOrNull(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;

    internal static double? Double(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
