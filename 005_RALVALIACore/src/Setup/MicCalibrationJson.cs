using System.Text.Json.Serialization;

namespace RALVALIA.Core.Setup;

/// <summary>mic-calibration.json: every device's remembered profile, keyed by device id.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, MicCalibrationProfile>))]
internal sealed partial class MicCalibrationJson : JsonSerializerContext;
