using System.Text.Json;
using System.Text.Json.Nodes;

namespace RALVALIA.Engine;

/// <summary>
/// The script-learning record sent to the core: the reader's aliases plus
/// optional learned forms (both already-serialized JSON strings).
/// </summary>
public sealed record ScriptLearningPayload(string AliasesJson, string? LearnedFormsJson);

/// <summary>Read-side projection of the token record: the envelope the app
/// reported, without interpreting the override payload.</summary>
public sealed record ScriptLearningInfo(string TokensSha, string ModelPin, string AliasesStatus);

/// <summary>
/// Request build/parse for the two script-learning native calls. Pure (no
/// interop) so tests pin the request shape without loading the library.
/// </summary>
public static class ScriptLearning
{
    /// <summary>Build the opaque request for <c>ralvalia_script_learning_store</c>:
    /// the reader's aliases (+ optional learned_forms) wrapped with the open
    /// save's title.</summary>
    public static string Request(string savedTitle, ScriptLearningPayload payload)
    {
        // A null payload still writes an "aliases" key, as JSON null; AliasesJson goes in as a
        // string value, not parsed.
        var node = new JsonObject
        {
            ["saved_title"] = savedTitle,
            ["aliases"] = payload?.AliasesJson,
        };
        // Learned forms are parsed so they nest as an object; any other JSON top level, such as an
        // array or a number, throws.
        if (payload?.LearnedFormsJson is { } learned)
            node["learned_forms"] = JsonNode.Parse(learned) as JsonObject
                ?? throw new JsonException("Learned forms must be an object.");
        // Null learned forms leave the key absent rather than writing null.
        return node.ToJsonString();
    }

    /// <summary>Parse a token_json blob's record fields; null on any document
    /// lacking the envelope (old saves: Core returns a bare array — "script
    /// has never been learned").</summary>
    public static ScriptLearningInfo? ParseInfo(string tokenJson)
    {
        // Malformed JSON throws here; only well-formed documents without the envelope yield null.
        using var doc = JsonDocument.Parse(tokenJson);
        var root = doc.RootElement;
        // The hash must be exactly 64 hex characters; any other length, type or character counts
        // as no record.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("tokens_sha", out var sha)
            || sha.ValueKind != JsonValueKind.String
            || sha.GetString() is not { Length: 64 } hex
            || !hex.All(Uri.IsHexDigit))
            return null;
        // Missing or non-string fields fall back to "unknown" and "unchanged" instead of failing
        // the parse.
        return new ScriptLearningInfo(
            hex,
            Text(root, "model_pin") ?? "unknown",
            Text(root, "aliases_status") ?? "unchanged");
    }

    /// <summary>
    /// Returns null for an absent key or a non-string value, so callers can apply a default.
    /// </summary>
    private static string? Text(JsonElement root, string key) =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
