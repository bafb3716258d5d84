using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

/// <summary>
/// The take-start setup gain briefing: the measured block percentile ladder of the input
/// the take is about to use (pinned device or default), so the server can size its
/// VAD/ASR onset gain before what took three seconds to measure is spent staring at a
/// level meter. The client hears the same device at the
/// same gain, so the values are directly comparable. Dropping the field is the
/// compatibility move for a server that predates it.
/// </summary>
public sealed record SetupGainProfile(double P90DB, double? SpeechMedianDB, double P10DB)
{
    /// <summary>
    /// A null speech median is written as a JSON null rather than omitted, so the key is always
    /// present on the wire.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["p90DB"] = P90DB,
        ["speechMedianDB"] = SpeechMedianDB,
        ["p10DB"] = P10DB,
    };
}
