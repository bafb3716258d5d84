using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

/// <summary>
/// The server's verdict on a calibration window (handshake-protocol-v1.md). It arrives as
/// the generic <c>calibration</c> notice, so it is bound here rather than parsed twice.
/// <see cref="SpeechMedianDBFS"/> is null on the wire error path (the device could not be
/// measured), which is not the same as a measured quiet room.
/// </summary>
public sealed record CalibrationResult(
    bool Stored,
    int Windows,
    double? SpeechDBFS,
    double? NoiseDBFS,
    double? SpeechMedianDBFS,
    string? Device) : EngineEvent
{
    /// <remarks>
    /// The kind the verdict travels under.
    /// </remarks>
    public const string NoticeKind = "12";

    public static bool TryParse(string json, out CalibrationResult result)
    {
        // The empty verdict is assigned first so every false return hands back Stored false and
        // zero windows, never a partial parse.
        result = new CalibrationResult(false, 0, null, null, null, null);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }
        try
        {
            // Valid JSON that is an array, a scalar or another notice type is rejected rather than
            // read as an empty verdict.
            if (JsonNode.Parse(json) is not JsonObject node
                || node["t"]?.GetValue<string>() != "calibration")
            {
                return false;
            }
            // Missing stored or windows fields read as false and 0; missing dBFS fields or device
            // stay null, keeping an unmeasured device distinct from a quiet reading.
            result = new CalibrationResult(
                node["stored"]?.GetValue<bool>() ?? false,
                node["windows"]?.GetValue<int>() ?? 0,
                Number(node["speechDBFS"]),
                Number(node["noiseDBFS"]),
                Number(node["speechMedianDBFS"]),
                node["device"]?.GetValue<string>());
            return true;
        }
        // GetValue throws FormatException (not JsonException) for a present field of the
        // wrong kind (e.g. "device": 7), so it is caught here as well.
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses an engine notice known to be the calibration verdict (the provider's single
    /// seam already matches <see cref="NoticeKind"/> before delivery). A mismatching kind
    /// yields <c>false</c> like every other parser here, so a caller that drops the guard
    /// cannot silently succeed on a null-JSON notice.
    /// </summary>
    public static bool TryParse(EngineNotice notice, out CalibrationResult result)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Only the calibration kind reaches the JSON parser; any other kind fails here without
        // looking at its body.
        if (notice.Kind == NoticeKind)
        {
            return TryParse(notice.Json, out result);
        }
        result = new CalibrationResult(false, 0, null, null, null, null);
        return false;
    }

    // Numbers cross the relay as doubles (dBFS scales); a value that arrives as an integral
    // literal ("-42") still parses to its double form.
    private static double? Number(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<double>(out var d) ? d : null;
}
