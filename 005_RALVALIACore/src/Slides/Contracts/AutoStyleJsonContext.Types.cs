using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(AutoStyleRequest))]
    [JsonSerializable(typeof(AutoStyleResult))]
    [JsonSerializable(typeof(AutoStyleAlternative))]
    [JsonSerializable(typeof(AutoStyleRecommendation))]
    [JsonSerializable(typeof(AutoStyleColor))]
    [JsonSerializable(typeof(AutoStyleColor[]))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(string))]
    public sealed partial class AutoStyleJsonContext : JsonSerializerContext
    {
    }
}
