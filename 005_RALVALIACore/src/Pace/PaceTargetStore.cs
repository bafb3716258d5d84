using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Pace;

// A talk's target length, keyed by script id, stored as JSON.
public sealed class PaceTargetStore
{
    private readonly string? _path;
    private readonly Dictionary<Guid, double> _targets;
    private readonly Lock _gate = new();

    // Set after a write fails, so the sheet can say the target will not survive the app.
    public bool SaveFailing { get; private set; }

    // No path means memory only.
    public PaceTargetStore(string? path = null)
    {
        _path = path;
        _targets = path == null ? new() : Read(path);
    }

    // The target for a talk, nothing when it is unset or out of range.
    public double? Target(Guid scriptId)
    {
        lock (_gate)
        {
            // Values are checked again on read, so nothing out of range ever leaves the store even
            // if one got into the dictionary.
            return _targets.TryGetValue(scriptId, out var seconds) && PaceTargetText.IsInRange(seconds) ? seconds : null;
        }
    }

    // Sets or clears (null clears). Anything out of range is cleared, never stored and never shown.
    public void SetTarget(double? seconds, Guid scriptId)
    {
        lock (_gate)
        {
            if (seconds is { } value && PaceTargetText.IsInRange(value))
            {
                _targets[scriptId] = value;
            }
            else
            {
                _targets.Remove(scriptId);
            }

            // Save runs inside the lock so two writers never share the temporary file or write a
            // half-changed dictionary.
            Save();
        }
    }

    // Atomic, failures recorded and never thrown, so the store never disturbs a take.
    private void Save()
    {
        if (_path == null)
        {
            return;
        }

        try
        {
            // GetDirectoryName is assumed non-null, so the path must include a directory.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a side file and then moving it over the target means a failed write
            // leaves the last good file in place.
            var temporary = _path + ".tmp";
            var ordered = _targets.ToDictionary(pair => pair.Key.ToString("D", CultureInfo.InvariantCulture), pair => pair.Value);
            File.WriteAllText(temporary, JsonSerializer.Serialize(ordered, PaceTargetJson.Default.DictionaryStringDouble));
            File.Move(temporary, _path, overwrite: true);
            // Cleared by the next successful write, so the flag always reflects the latest
            // attempt.
            SaveFailing = false;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            SaveFailing = true;
        }
    }

    private static Dictionary<Guid, double> Read(string path)
    {
        var result = new Dictionary<Guid, double>();
        try
        {
            // A missing, unreadable or malformed file yields an empty store rather than an
            // exception.
            var stored = JsonSerializer.Deserialize(File.ReadAllText(path), PaceTargetJson.Default.DictionaryStringDouble);
            if (stored == null)
            {
                return result;
            }

            foreach (var (key, seconds) in stored)
            {
                // Entries with a bad key or an out-of-range value are dropped one by one, keeping
                // the rest.
                if (Guid.TryParse(key, out var scriptId) && PaceTargetText.IsInRange(seconds))
                {
                    result[scriptId] = seconds;
                }
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException)
        {
            // No target until a good save.
        }

        return result;
    }
}

// Source-generated serialization context.
[JsonSerializable(typeof(Dictionary<string, double>))]
internal sealed partial class PaceTargetJson : JsonSerializerContext;
