using System.Text.Json;
using System.Text.Json.Serialization;
using RALVALIA.Core.Setup;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// model-tier.json: the device tier record, read once at start and replaced in full on every
/// change. A missing or damaged file reads as no record.
/// </summary>
public sealed class ModelTierRecordFile(string path)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public ModelTierRecord? Read()
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<ModelTierRecord>(stream, Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Written beside the file and moved over it; false when the write failed.</summary>
    public bool Write(ModelTierRecord record)
    {
        var temporary = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(record, Options));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
