using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

/// <summary>
/// Whole-machine thread policy for speech work. The client decides from
/// facts it owns — hardware parallelism and command-line capability; the server receives
/// the outcome as a configuration constant. A leftover burst worker must leave a core for
/// the interactive paths on small machines and must not shrink healthy large hosts below
/// their previous per-take budget.
/// </summary>
public static class EngineThreadPolicy
{
    /// <summary>
    /// Injects the policy into a take's configuration text. An explicit value already in
    /// the configuration wins; the rest of the document passes through untouched
    /// (placement knobs, server-local paths — never client-set).
    /// </summary>
    /// <param name="create">The local configuration, or null.</param>
    /// <param name="effectiveProcessorCount">
    /// The machine's effective processor count — the count visible to this process.
    /// </param>
    public static string CreateConfiguration(JsonNode? create, int effectiveProcessorCount)
    {
        // A non-null node that is not an object, such as an array or string, is returned as
        // serialized text unchanged.
        if (create is not null and not JsonObject)
        {
            // Do not reinterpret an invalid non-null configuration as the defaults. The
            // caller emits its failure event, so thread injection must not mask that
            // decision with a plausible-looking fallback.
            return create.ToJsonString();
        }

        var configured = (JsonObject?)create;
        // An explicit ort_threads of any value, including null, wins and the configuration is
        // returned as is.
        if (configured?.ContainsKey("ort_threads") == true)
        {
            return configured.ToJsonString();
        }

        // Two ort threads per decode on larger hosts; one on 1–2-core machines, where a
        // second thread only competes with the client itself.
        var json = (configured?.DeepClone() as JsonObject) ?? [];
        // For example, 1 or 2 effective processors give 1 thread, and 4 or 64 give 2; zero or
        // negative counts also give 1.
        json["ort_threads"] = effectiveProcessorCount <= 2 ? 1 : 2;
        return json.ToJsonString();
    }
}

/// <summary>
/// The grammar token a far search HONORED — the kind the server put on its far band
/// (<c>handshake-protocol-v1.md</c>) — as a wire-stable lowercase word for the stats
/// summary: wire vocabulary, never a log string.
/// </summary>
public static class FarClickOriginWire
{
    /// <summary>
    /// The word for <see cref="FarClickOrigin"/>; any origin other than key or
    /// accessibility is reported as a pointer.
    /// </summary>
    public static string Wire(this FarClickOrigin origin) => origin switch
    {
        FarClickOrigin.Key => "key",
        FarClickOrigin.Accessibility => "accessibility",
        _ => "pointer",
    };
}

/// <summary>
/// One parsed far band: a localized highlight the server produced from the client's live
/// words. Far bands carry no line/col or PTS (<c>handshake-protocol-v1.md</c>); the
/// client's span of record resolves itself, and — only when the two narrators both
/// connected — <c>offset</c> learns its recovery coefficient from PTS.
/// <c>target</c> and <c>direction</c> accompany a search band.
/// </summary>
public sealed record FarBand(
    FarAction Action,
    int? Target,
    FarDirection Direction,
    int? ChainStart,
    int? StartWord,
    int TakeStart,
    FarLevel? Level,
    bool Lingering,
    FarHideReason? HideReason,
    double? FadeSeconds,
    bool Landing,
    double Offset);
