using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.QuickDeck;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(QuickDeckRequest))]
[JsonSerializable(typeof(QuickDeckPlan))]
[JsonSerializable(typeof(QuickDeckApplyRequest))]
[JsonSerializable(typeof(QuickDeckAcceptSuggestionRequest))]
[JsonSerializable(typeof(QuickDeckResult))]
[JsonSerializable(typeof(QuickDeckSourceInfo))]
internal sealed partial class QuickDeckJsonContext : JsonSerializerContext;
