/*
 * Prepares engine configuration JSON. ResolveModelPaths rewrites relative model directories
 * against the configuration's own folder. TakeLightModelSource strips the tiers section and turns
 * its int8 entry into a LightModelSource. ModelJson serialises a model object with an optional dir
 * override. The methods share no state and only read or change the nodes passed to them.
 */
using System.IO;
using System.Text.Json.Nodes;
using RALVALIA.Core.Setup;

namespace RALVALIA.Infrastructure.Engine;

static class EngineConfiguration
{
    internal static void ResolveModelPaths(JsonObject configuration, string configurationDirectory)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationDirectory);

        // Only an object-valued model has its dir resolved. The top-level model_dir is resolved on
        // its own, so one call may rewrite both.
        if (configuration["model"] is JsonObject model)
            Resolve(model, "dir", configurationDirectory);

        Resolve(configuration, "model_dir", configurationDirectory);
    }

    /// <summary>
    /// 設定から <c>tiers</c> を取り除き、その <c>int8</c> の URL とダイジェストから
    /// 軽量モデルの取得元を作る。欠けている・不正なときは null。
    /// </summary>
    internal static LightModelSource TakeLightModelSource(JsonObject configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Remove runs before any check, so tiers is gone from the configuration even when the
        // result is null.
        if (!configuration.Remove("tiers", out var node)
            || node is not JsonObject tiers
            || tiers["int8"] is not JsonObject int8)
            return null;
        if (int8["url"] is not JsonValue urlValue
            || !urlValue.TryGetValue<string>(out var url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        if (int8["sha256"] is not JsonValue digestValue
            || !digestValue.TryGetValue<string>(out var digest))
            return null;
        // The digest is lower-cased before validation, so the returned source always carries a
        // lower-case digest.
        var source = new LightModelSource(uri, digest.ToLowerInvariant());
        return source.IsValid ? source : null;
    }

    internal static string ModelJson(JsonNode model, string directory)
    {
        if (directory is null)
            return model?.ToJsonString() ?? "{}";
        // Cloning leaves the caller's node untouched. A non-object or null model starts from an
        // empty object, so model null with directory C:\m yields {"dir":"C:\\m"}.
        var resolved = model is JsonObject values ? (JsonObject)values.DeepClone() : [];
        resolved["dir"] = directory;
        return resolved.ToJsonString();
    }

    static void Resolve(JsonObject values, string key, string configurationDirectory)
    {
        // Non-string, blank or already fully qualified values are left unchanged.
        if (values[key] is not JsonValue value || !value.TryGetValue<string>(out var path)
            || string.IsNullOrWhiteSpace(path) || Path.IsPathFullyQualified(path))
            return;
        // With base C:\cfg, models\..\llm becomes C:\cfg\llm, while a rooted \llm takes the base's
        // drive and becomes C:\llm.
        values[key] = Path.GetFullPath(path, configurationDirectory);
    }

}
