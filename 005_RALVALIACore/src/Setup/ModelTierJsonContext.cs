using System.Text.Json.Serialization;
namespace RALVALIA.Core.Setup
{
    [JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase )]
    [JsonSerializable(typeof(ModelTierRecord))]
    internal sealed partial class ModelTierJsonContext : JsonSerializerContext
    {
    }
}
