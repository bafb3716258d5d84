using System.Text.Json.Serialization;

namespace RALVALIA.Core.Diagnostics;

/// <summary>Source-generated metadata for the crash-report delivery state (state-v1.json).</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CrashReportState))]
internal sealed partial class CrashReportsJson : JsonSerializerContext;
