/*
 * Builds the JSON command for a calibration step and rejects any action other than start, finish
 * or cancel.
 */
using System;
using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

public static class TakeCommands {
    /// <summary>Build the calibration JSON command.</summary>
    public static string Calibration(string action, string? device = null, string? name = null) {
        if (action is not ("start" or "finish" or "cancel")) throw new ArgumentException("Unknown calibration action.", nameof(action));
        var o = new JsonObject { ["cmd"] = "calibration", ["action"] = action };
        // Device and name are added only for finish, and only when non-null.
        if (action == "finish") { if (device != null) o["device"] = device; if (name != null) o["name"] = name; }
        return o.ToJsonString();
    }
}
