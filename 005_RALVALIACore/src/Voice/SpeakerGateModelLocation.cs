using System;
using System.IO;

namespace RALVALIA.Core.Voice;

/// <summary>
/// Finds the speaker-gate pack among the resources the build copies into the application folder.
/// </summary>
public static class SpeakerGateModelLocation
{
    public static readonly string[] BundledParts = ["RALVALIA-SpeakerGate", "wespeaker-voxceleb-resnet34-LM-fp16"];
    public static readonly string[] RequiredEntries = ["SHA256SUMS", "calibration.json", "SpeakerEmbedder.mlmodelc"];

    /// <summary>
    /// Where the pack would be, given the folder the executable is running from — <i>without</i>
    /// checking it is there.
    /// </summary>
    public static string BundledDirectory(string appFolder)
    {
        ArgumentNullException.ThrowIfNull(appFolder);
        return Path.Combine([appFolder, .. BundledParts]);
    }

    /// <summary>
    /// The pack directory inside <paramref name="appFolder"/>, or null when the build did not
    /// copy one.
    /// </summary>
    public static string? Find(string appFolder)
    {
        var directory = BundledDirectory(appFolder);
        // Null unless the folder exists and every required entry is present as either a file or a
        // directory.
        if (!Directory.Exists(directory)) return null;

        foreach (var entry in RequiredEntries)
        {
            if (!File.Exists(Path.Combine(directory, entry)) &&
                !Directory.Exists(Path.Combine(directory, entry))) return null;
        }

        return directory;
    }

    /// <summary>
    /// Adds <c>speaker_gate_dir</c> to an engine model document, when the build copied a pack —
    /// and leaves the document exactly as it was when it did not, or when there is one already.
    /// </summary>
    public static string AddTo(string modelJson, string appFolder)
    {
        ArgumentNullException.ThrowIfNull(modelJson);

        var directory = Find(appFolder);
        if (directory is null) return modelJson;

        try
        {
            // Only a JSON object can take the new key; other documents, or one that already names
            // a gate directory, come back unchanged.
            if (System.Text.Json.Nodes.JsonNode.Parse(modelJson) is not System.Text.Json.Nodes.JsonObject node
                || node.ContainsKey("speaker_gate_dir"))
                return modelJson;

            node["speaker_gate_dir"] = directory;
            return node.ToJsonString();
        }
        catch (System.Text.Json.JsonException)
        {
            return modelJson;
        }
    }
}
