using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>Asks the core to write the whole current deck document to Path.</summary>
public sealed record CheckpointRequest
{
    public string Path { get; set; } = "";
}

/// <summary>The answer to deck.checkpoint; success is that it came back.</summary>
public sealed record CheckpointResult;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(CheckpointRequest))]
[JsonSerializable(typeof(CheckpointResult))]
public sealed partial class CheckpointJsonContext : JsonSerializerContext;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SlideFramesRequest))]
[JsonSerializable(typeof(SlideFrames))]
public sealed partial class SlideFramesJsonContext : JsonSerializerContext;
