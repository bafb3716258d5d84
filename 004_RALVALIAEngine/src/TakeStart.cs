using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

/// <summary>
/// What begins a take: spontaneous dictation or the coach dictating a whole sentence. The
/// kind and learning flag are meaning the server acts on, so they travel in the open — an
/// unexplained practice take is an accuracy score the person never asked for.
/// </summary>
/// <param name="InputDevice">
/// Only when explicitly chosen. Null lets the server fall back to the
/// persisted pin and then the system default.
/// </param>
/// <remarks>
/// Carries only what starting a take needs. The device pickers live beside it on the
/// port, not here: listing a device is not starting a take, and neither is wiring
/// microphone permission —
/// answering one on this record would grant something the caller never asked for.
/// </remarks>
public sealed record TakeStart(
    TakeKind Kind,
    bool? LearnsFromPractice = null,
    string? InputDevice = null,
    SetupGainProfile? SetupProfile = null)
{
    /// <summary>
    /// Builds the take-start message; optional fields are left off entirely when unset rather than
    /// sent as null, so an older speech server sees only the keys it knows.
    /// </summary>
    public JsonObject ToJson()
    {
        // Any kind other than Practice goes out as "talk", so a new TakeKind value would silently
        // start a dictation take.
        var json = new JsonObject { ["kind"] = Kind == TakeKind.Practice ? "practice" : "talk" };
        // A null flag omits the key, leaving the server's own default in force; an explicit false
        // is still sent.
        if (LearnsFromPractice is { } learns)
        {
            json["learns_from_practice"] = learns;
        }
        if (InputDevice is not null)
        {
            json["input_device"] = InputDevice;
        }
        // Dropping the profile is the compatibility path for a server that predates it, so it is
        // attached only when measured.
        if (SetupProfile is not null)
        {
            json["setup_profile"] = SetupProfile.ToJson();
        }
        return json;
    }
}

/// <summary>
/// The wholesale bulk calibration window. It needs only the
/// calibration capability alongside its leisure gate; it is not a take.
/// </summary>
public interface ICalibrationEngine
{
    /// <summary>
    /// Sends the calibration action. The <c>action</c>-only call keeps the
    /// calibration-as-notice contract (<see cref="CalibrationResult"/>): the device fields
    /// stay absent on the wire for a speech server that predates them.
    /// </summary>
    void Calibration(string action);

    /// <summary>
    /// Sends the calibration action naming the device it measured; an empty
    /// <paramref name="device"/> means the system default. By default the device and name
    /// are not sent and only the action goes out.
    /// </summary>
    public void Calibration(string action, string device, string name)
    {
        // The default forwards only the action, so the device and name are discarded unless an
        // implementation overrides this overload.
        Calibration(action);
    }
}
