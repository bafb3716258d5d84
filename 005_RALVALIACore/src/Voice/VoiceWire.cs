using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>The voice commands sent to the engine and the voice state it reports back.</summary>
public static class VoiceWire
{
    /// <summary>Routes input to the given endpoint.</summary>
    public static string InputRoute(string endpointId) =>
        new JsonObject { ["cmd"] = "input_route", ["uid"] = endpointId }.ToJsonString();

    /// <summary>Sets voice recognition.</summary>
    public static string Recognition(VoiceRecognitionSetting setting) =>
        new JsonObject { ["cmd"] = "voice_recognition", ["setting"] = WireName(setting) }.ToJsonString();

    /// <summary>Asks the engine to forget the enrolled voice.</summary>
    public static string ForgetVoice() =>
        new JsonObject { ["cmd"] = "forget_voice" }.ToJsonString();

    /// <summary>A lap of the guided-read mode: begin, finish with its verdict, or cancel.</summary>
    public static string GuidedRead(GuidedReadAction action, bool accept = false)
    {
        // The command name is fixed first so it leads the serialized object, ahead of action and
        // accept.
        var request = new JsonObject { ["cmd"] = "guided_read" };
        request["action"] = action switch
        {
            GuidedReadAction.Begin => "begin",
            GuidedReadAction.Finish => "finish",
            _ => "cancel",
        };
        // Only a finish carries a verdict; begin and cancel never send an accept field, whatever
        // accept was passed.
        if (action == GuidedReadAction.Finish) request["accept"] = accept;
        return request.ToJsonString();
    }

    /// <summary>A step of the correction mode: begin, arm the next reading, take it back, or end.</summary>
    public static string Replacement(VoiceReplacementStep step) =>
        new JsonObject
        {
            ["cmd"] = "voice_replace",
            ["step"] = step switch
            {
                VoiceReplacementStep.Begin => "begin",
                VoiceReplacementStep.End => "end",
                VoiceReplacementStep.ArmReading => "arm",
                _ => "disarm",
            },
        }.ToJsonString();

    /// <summary>The wire form of a setting.</summary>
    public static string WireName(VoiceRecognitionSetting setting) => setting switch
    {
        VoiceRecognitionSetting.Automatic => "automatic",
        VoiceRecognitionSetting.On => "on",
        _ => "off",
    };

    /// <summary>Maps an engine status code to a command status; any code other than 0, -2 and -1 is a failure.</summary>
    public static VoiceCommandStatus StatusOf(int ralvaliaStatus) => ralvaliaStatus switch
    {
        0 => VoiceCommandStatus.Ok,
        -2 => VoiceCommandStatus.Refused,
        -1 => VoiceCommandStatus.Rejected,
        _ => VoiceCommandStatus.Failed,
    };

    /// <summary>The voice state of a snapshot; JSON without a valid voice block answers false.</summary>
    public static bool TryParseSnapshot(string snapshotJson, [NotNullWhen(true)] out VoiceSnapshot? snapshot) =>
        TryParseBlock(snapshotJson, out snapshot);

    /// <summary>The voice state of a status record; JSON without a valid voice block answers false.</summary>
    public static bool TryParseStatus(string statusJson, [NotNullWhen(true)] out VoiceSnapshot? snapshot) =>
        TryParseBlock(statusJson, out snapshot);

    /// <summary>The state carried by an inbound status notice; any other kind, or not one that said it, answers false.</summary>
    public static bool TryParseStatus(EngineNotice notice, [NotNullWhen(true)] out VoiceSnapshot? snapshot)
    {
        // A null notice throws rather than answering false, unlike null or blank JSON, which
        // answers false.
        ArgumentNullException.ThrowIfNull(notice);
        snapshot = null;
        // Kind is compared as text; only the exact string "10" is a status notice.
        return notice.Kind == "10" && TryParseBlock(notice.Json, out snapshot);
    }

    /// <summary>The guided-read outcome carried by a `10` status notice; any other kind answers false.</summary>
    public static bool TryParseGuided(EngineNotice notice, [NotNullWhen(true)] out GuidedOutcome? outcome)
    {
        ArgumentNullException.ThrowIfNull(notice);
        outcome = null;
        // Blank JSON is rejected before parsing, since JsonDocument.Parse would throw on it.
        if (notice.Kind != "10" || string.IsNullOrWhiteSpace(notice.Json)) return false;
        try
        {
            using var document = JsonDocument.Parse(notice.Json);
            // A guided block needs a non-empty string state; a missing or non-string reason still
            // yields an outcome, with a null reason.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("guided", out var guided) || guided.ValueKind != JsonValueKind.Object ||
                !TryWord(guided, "state", out var state) || state.Length == 0) return false;
            outcome = new GuidedOutcome(state, TryWord(guided, "reason", out var reason) ? reason : null);
            return true;
        }
        catch (JsonException)
        {
            return false; // Malformed JSON is never part of this contract.
        }
    }

    /// <summary>The `otherVoice` fact of a result's facts object or of the record itself; malformed JSON answers false.</summary>
    public static bool TryParseOtherVoice(string phaseJson, out bool otherVoice)
    {
        otherVoice = false;
        if (string.IsNullOrWhiteSpace(phaseJson)) return false;
        try
        {
            // The document is disposed on return, so every value read from it is copied out as a
            // string or bool first.
            using var document = JsonDocument.Parse(phaseJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // A valid flag under facts wins; a facts object without one, or with a non-boolean
            // one, falls back to the record itself.
            if (root.TryGetProperty ("facts", out var factsChild) && factsChild.ValueKind == JsonValueKind.Object &&
                TryFlag(factsChild, out otherVoice)) return true;
            return TryFlag(root, out otherVoice);
        }
        catch (JsonException)
        {
            return false; // Malformed JSON is never part of this contract.
        }
    }

    /// <summary>The `otherVoice` fact of a `7` or `10` engine notice; non-7/10 kinds and malformed JSON answer false.</summary>
    public static bool TryParseOtherVoice(EngineNotice notice, out bool otherVoice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        otherVoice = false;
        // Only kinds "7" and "10" are read; for any other kind the JSON is never parsed.
        return (notice.Kind == "7" || notice.Kind == "10") &&
            TryParseOtherVoice(notice.Json, out otherVoice);
    }

    /// <summary>Reads the voice block of a JSON object.</summary>
    private static bool TryParseBlock(string json, [NotNullWhen(true)] out VoiceSnapshot? snapshot)
    {
        snapshot = null;
        // Null, empty and white-space input answer false without reaching the parser.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("voice", out var voice) || voice.ValueKind != JsonValueKind.Object)
                return false;
            return TryReadVoice(voice, out snapshot);
        }
        catch (JsonException)
        {
            return false; // Malformed JSON is never part of this contract.
        }
    }

    /// <summary>
    /// Every field except hasVoice is required; one missing, mistyped or unknown value makes the
    /// whole block answer false, and snapshot stays null.
    /// </summary>
    private static bool TryReadVoice(JsonElement voice, [NotNullWhen(true)] out VoiceSnapshot? snapshot)
    {
        snapshot = null;
        if (!TryWord(voice, "setting", out var settingName) || !TryWord(voice, "mode", out var modeName) ||
            !TryWord(voice, "source", out var sourceName)) return false;
        // Names are matched case-sensitively, so "On" or "AUTOMATIC" are unknown and reject the
        // block.
        var setting = settingName switch { "automatic" => VoiceRecognitionSetting.Automatic, "on" => VoiceRecognitionSetting.On,
            "off" => VoiceRecognitionSetting.Off, _ => (VoiceRecognitionSetting?)null };
        var mode = modeName switch { "off" => VoiceGateMode.Off, "shadow" => VoiceGateMode.Shadow, "on" => VoiceGateMode.On,
            _ => (VoiceGateMode?)null };
        var source = sourceName switch { "launchArgument" => VoiceModeSource.LaunchArgument, "setting" => VoiceModeSource.Setting,
            "rule" => VoiceModeSource.Rule, _ => (VoiceModeSource?)null };
        if (setting is null || mode is null || source is null) return false;
        if (!TryCount(voice, "countedTalks", out var countedTalks) || !TryCount(voice, "distinctDays", out var distinctDays) ||
            !TryCount(voice, "minTalks", out var minTalks) || !TryCount(voice, "minDays", out var minDays))
            return false;
        if (!TryFlag(voice, "isReady", out var isReady) || !TryFlag(voice, "isLocked", out var isLocked)) return false;
        // hasVoice is optional: missing or non-boolean reads as false rather than failing the
        // block.
        var hasVoice = TryFlag(voice, "hasVoice", out var flagged) && flagged;
        snapshot = new VoiceSnapshot(setting.Value, mode.Value, source.Value, countedTalks, distinctDays, minTalks, minDays,
            isReady, isLocked, hasVoice);
        return true;
    }

    private static bool TryWord(JsonElement element, string name, out string value)
    {
        // The out value is empty on failure so callers never see null, though an empty string is
        // also a valid present value.
        value = "";
        if (!element.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String) return false;
        value = child.GetString()!;
        return true;
    }

    /// <summary>A whole, non-negative count that fits in an int.</summary>
    private static bool TryCount(JsonElement element, string name, out int value)
    {
        value = 0;
        // A fractional number, a value beyond int range, or a negative one all fail; for example
        // 3.0 fails TryGetInt32, and -1 fails the range check.
        return element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out value) && value >= 0;
    }

    /// <summary>A boolean is exactly a Boolean token; 0/1 and "true" are not booleans.</summary>
    private static bool TryFlag(JsonElement element, string name, out bool value)
    {
        value = false;
        if (!element.TryGetProperty(name, out var child) ||
            child.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = child.GetBoolean();
        return true;
    }

    /// <summary>otherVoice or other_voice, whichever comes first; a present but non-boolean value answers false.</summary>
    private static bool TryFlag(JsonElement element, out bool value)
    {
        value = false;
        // The camel-case name is checked first; if it is present, other_voice is never consulted,
        // even when otherVoice is not a boolean.
        foreach (var name in (ReadOnlySpan<string>)["otherVoice", "other_voice"])
        {
            if (element.TryGetProperty(name, out var child))
            {
                if (child.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
                value = child.GetBoolean();
                return true;
            }
        }
        return false;
    }
}
