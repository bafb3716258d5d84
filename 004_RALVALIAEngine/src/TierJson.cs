using System.Text.Json.Nodes;
using static RALVALIA.Engine.EngineJson;

namespace RALVALIA.Engine;

/// <summary>A model-tier row (JSON notice, <c>"t":"tier"</c>): prepared, switched or failed.</summary>
public sealed record EngineTierRow(string State, string? Reason);

/// <summary>A bench row (JSON notice, <c>"t":"bench"</c>): how fast the loaded model ran a clip.</summary>
public sealed record EngineBenchRow(bool Ok, string? Reason, string? Model, double Speed, int Threads, double? CpuSeconds);

/// <summary>The model-tier commands and the rows the engine answers them with.</summary>
public static class TierJson
{
    public static string BenchCommand(string clip, double speed) =>
        new JsonObject { ["cmd"] = "tier_bench", ["clip"] = clip, ["speed"] = speed }.ToJsonString();

    public static string PrepareCommand(string directory) =>
        new JsonObject { ["cmd"] = "tier_prepare", ["dir"] = directory }.ToJsonString();

    public static string SwitchCommand(bool immediate) =>
        new JsonObject { ["cmd"] = "tier_switch", ["immediate"] = immediate }.ToJsonString();

    /// <summary>A tier row; false for any other notice or one without a state.</summary>
    public static bool TryParseTier(string json, out EngineTierRow row)
    {
        var parsed = Read(json, root => Text(root, "t") == "tier" && Text(root, "state") is { } state
            ? new EngineTierRow(state, Text(root, "reason")) : null);
        row = parsed ?? new EngineTierRow("", null);
        return parsed is not null;
    }

    /// <summary>A bench row; false for any other notice.</summary>
    public static bool TryParseBench(string json, out EngineBenchRow row)
    {
        var parsed = Read(json, root => Text(root, "t") == "bench"
            ? new EngineBenchRow(Flag(root, "ok"), Text(root, "reason"), Text(root, "model"),
                Double(root, "speed") ?? 0, Int(root, "threads", 0), Double(root, "cpuSeconds"))
            : null);
        row = parsed ?? new EngineBenchRow(false, null, null, 0, 0, null);
        return parsed is not null;
    }
}
