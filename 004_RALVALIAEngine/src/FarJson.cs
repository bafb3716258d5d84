using System.Text.Json;
using static RALVALIA.Engine.EngineJson;

namespace RALVALIA.Engine;

/// <summary>
/// Reads a far event (ABI kind 6): a far band, or the engine's main skip. Runs on the native
/// callback thread, so it never throws; a document that is neither gives null.
/// </summary>
public static class FarJson
{
    /// <summary>
    /// <paramref name="word"/> is the band's target when the JSON names none; the band's
    /// offset is the ABI's.
    /// </summary>
    public static EngineEvent? Parse(int word, int wordEnd, float value, double offset, string json) =>
        Read(json, root =>
        {
            if (Child(root, "mainSkip") is { } skip)
                return new FarMainSkipChanged(IntOrNull(skip, "from"), IntOrNull(skip, "to"));
            FarAction? action = Text(root, "action") switch
            {
                "idle" => FarAction.Idle,
                "search" => FarAction.Search,
                "hold" => FarAction.Hold,
                "hide" => FarAction.Hide,
                _ => null,
            };
            if (action is null) return (EngineEvent?)null;
            return new FarBandChanged(new FarBand(
                action.Value,
                IntOrNull(root, "target") ?? (word >= 0 ? word : null),
                Text(root, "direction") == "backward" ? FarDirection.Backward : FarDirection.Forward,
                IntOrNull(root, "chainStart"),
                IntOrNull(root, "startWord"),
                Int(root, "takeStart", 0),
                Text(root, "level") switch { "marked" => FarLevel.Marked, "faint" => FarLevel.Faint, _ => null },
                Flag(root, "lingering"),
                Text(root, "hideReason") switch
                {
                    "landed" => FarHideReason.Landed,
                    "finished" => FarHideReason.Finished,
                    "continuationLanded" => FarHideReason.ContinuationLanded,
                    "lingeredOut" => FarHideReason.LingeredOut,
                    _ => null,
                },
                Double(root, "fadeSeconds"),
                Flag(root, "landing"),
                offset));
        });
}
