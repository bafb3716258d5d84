using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Session;

/// <summary>
/// The talk marker written while RALVALIA runs: the phase it was in, the script being read,
/// when it was written, and where the talk had reached (null before any position).
/// </summary>
public sealed record TalkMarkerRecord(
    TalkMarkerPhase Phase,
    Guid ScriptId,
    DateTimeOffset WrittenAt,
    TalkMarkerSnapshot? Marker);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[JsonSerializable(typeof(TalkMarkerRecord))]
internal sealed partial class TalkMarkerJsonContext : JsonSerializerContext;

/// <summary>The marker file's bytes, and the engine command that resumes from a marker.</summary>
public static class TalkMarkerJson
{
    public static byte[] Encode(TalkMarkerRecord record) =>
        JsonSerializer.SerializeToUtf8Bytes(record, TalkMarkerJsonContext.Default.TalkMarkerRecord);

    /// <summary>Null for bytes that are not a marker.</summary>
    public static TalkMarkerRecord? Decode(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize(bytes, TalkMarkerJsonContext.Default.TalkMarkerRecord);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The engine command that moves the next talk to the marker's committed word.</summary>
    public static string ResumeFromCommand(TalkMarkerRecord record)
    {
        var marker = record.Marker ?? new TalkMarkerSnapshot(0, "", "");
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("cmd", "resume_from");
            writer.WriteNumber("committed_word_index", marker.CommittedWordIndex);
            writer.WriteString("window_hash", marker.WindowHash);
            writer.WriteString("script_content_hash", marker.ScriptContentHash);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>What the previous run's marker file says at launch, and whether the file should go.</summary>
public readonly record struct TalkMarkerRead(TalkMarkerRecord? Record, bool DeleteFile);

/// <summary>The launch rule for the previous run's marker.</summary>
public static class TalkLiveMarker
{
    /// <summary>A talk interrupted longer ago than this is not offered again.</summary>
    public static readonly TimeSpan OfferFor = TimeSpan.FromHours(24);

    /// <summary>
    /// Only a marker left in the Talk phase with a position, written within <see cref="OfferFor"/>
    /// of <paramref name="now"/>, is an interrupted talk to offer; no file reads as no previous
    /// run, and any other file is deleted.
    /// </summary>
    public static TalkMarkerRead ReadPreviousRun(byte[]? bytes, DateTimeOffset now)
    {
        if (bytes is null)
            return new(null, false);
        var record = TalkMarkerJson.Decode(bytes);
        if (record is { Phase: TalkMarkerPhase.Talk, Marker: not null } && now - record.WrittenAt <= OfferFor)
            return new(record, false);
        return new(null, true);
    }
}
