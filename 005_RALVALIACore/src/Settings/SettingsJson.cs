using System.Text.Json.Serialization;

namespace RALVALIA.Core.Settings
{
    [JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(AppSettings))]
    internal sealed partial class SettingsJson : JsonSerializerContext
    {
    }
}
