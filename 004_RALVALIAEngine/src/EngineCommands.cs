/*
 * Builds the single-line JSON command strings the engine sends to the UI. Each result is one JSON
 * object whose "cmd" key names the command. Pause and resume messages are fixed literals. Variable
 * fields pass through Quote for strings and Number for doubles. Any enum value outside the listed
 * cases throws ArgumentOutOfRangeException.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using System.Text.Json.Serialization;
namespace RALVALIA.Engine;

/// <summary>Engine-to-UI commands.</summary>
public static class EngineCommands
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters readable in quoted strings, while quotes and
    /// backslashes are still escaped.
    /// </summary>
    private static readonly JsonSerializerOptions Text = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Maps a stop cause to the camelCase name that CaptureStopped embeds, and throws on any value
    /// other than the four listed.
    /// </summary>
    public static string CauseName(CaptureStopCause cause) => cause switch
    {
        CaptureStopCause.EngineStopped => "engineStopped",
        CaptureStopCause.AudioInputSilent => "audioInputSilent",
        CaptureStopCause.FormatChanged => "formatChanged",
        CaptureStopCause.SystemWake => "systemWake",
        _ => throw new ArgumentOutOfRangeException(nameof(cause)),
    };

    public static string Pause(PauseCause cause) => cause switch
    {
        PauseCause.User => "{\"cmd\":\"pause\",\"cause\":\"user\"}",
        PauseCause.Sleep => "{\"cmd\":\"pause\",\"cause\":\"sleep\"}",
        PauseCause.Session => "{\"cmd\":\"pause\",\"cause\":\"session\"}",
        PauseCause.KeepTalk => "{\"cmd\":\"pause\",\"cause\":\"keeptalk\"}",
        _ => throw new ArgumentOutOfRangeException(nameof(cause)),
    };

    public static string Resume(ResumeCause cause) => cause switch
    {
        ResumeCause.User => "{\"cmd\":\"resume\",\"cause\":\"user\"}",
        ResumeCause.Wake => "{\"cmd\":\"resume\",\"cause\":\"wake\"}",
        ResumeCause.KeepTalk => "{\"cmd\":\"resume\",\"cause\":\"keeptalk\"}",
        _ => throw new ArgumentOutOfRangeException(nameof(cause)),
    };

    /// <summary>
    /// Doubled braces in the interpolated string produce literal JSON braces. A null Signal is
    /// written as JSON null.
    /// </summary>
    public static string CaptureStopped(CaptureStop stop) =>
        $"{{\"cmd\":\"capture_stopped\",\"cause\":\"{CauseName(stop.Cause)}\",\"signal\":{Quote(stop.Signal)},\"device_present\":{(stop.DevicePresent ? "true" : "false")}}}";

    /// <summary>
    /// Only TalkStart and CaptureStart include a uid, OwnWriteBegin includes no db, and only
    /// OwnWriteEnd includes wrote.
    /// </summary>
    public static string InputVolume(InputVolumeEvent e) => e.Kind switch
    {
        InputVolumeEventKind.TalkStart => $"{{\"cmd\":\"input_volume\",\"event\":\"talk_start\",\"uid\":{Quote(e.Uid)},\"db\":{Number(e.Db)}}}",
        InputVolumeEventKind.CaptureStart => $"{{\"cmd\":\"input_volume\",\"event\":\"capture_start\",\"uid\":{Quote(e.Uid)},\"db\":{Number(e.Db)}}}",
        InputVolumeEventKind.Level => $"{{\"cmd\":\"input_volume\",\"event\":\"level\",\"db\":{Number(e.Db)}}}",
        InputVolumeEventKind.OwnWriteBegin => "{\"cmd\":\"input_volume\",\"event\":\"own_write_begin\"}",
        InputVolumeEventKind.OwnWriteEnd => $"{{\"cmd\":\"input_volume\",\"event\":\"own_write_end\",\"db\":{Number(e.Db)},\"wrote\":{(e.Wrote ? "true" : "false")}}}",
        _ => throw new ArgumentOutOfRangeException(nameof(e)),
    };

    public static string License(string token) =>
        $"{{\"cmd\":\"license\",\"token\":{Quote(token)}}}";

    /// <summary>
    /// Serializing the string returns it wrapped in quotes with its special characters escaped.
    /// </summary>
    private static string Quote(string? value) =>
        value is null ? "null" : JsonSerializer.Serialize(value, Text);

    /// <summary>
    /// Null, NaN and infinities become null, because JSON has no literal for the last two. "R" with
    /// the invariant culture keeps the value round-trippable with a dot separator, so -42.5 becomes
    /// "-42.5".
    /// </summary>
    private static string Number(double? value) => value is { } finite && double.IsFinite(finite)
        ? finite.ToString("R", CultureInfo.InvariantCulture)
        : "null";
}
