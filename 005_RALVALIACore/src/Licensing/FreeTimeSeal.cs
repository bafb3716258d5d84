using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Core.Licensing;

/// <summary>The free-time record: how much time was used, and whether a copy was found tampered with.</summary>
public readonly record struct FreeTimeRecord(long UsedMilliseconds, bool Tampered);

/// <summary>
/// A place that keeps the free-time record between runs.
/// </summary>
public interface IFreeTimeStore
{
    /// <summary>What is recorded. <see cref="FreeTimeRecord.Tampered"/> set when a copy's authentication failed.</summary>
    FreeTimeRecord Load();

    /// <summary>
    /// Saves only the used time; any sequence numbering stays inside the store.
    /// </summary>
    void Save(long usedMilliseconds);

    /// <summary>The calendar trial's record (<see cref="CalendarTrialRecord"/>). <c>null</c> by default,
    /// for any store that does not keep it.</summary>
    CalendarTrialRecord? LoadCalendar() => null;

    /// <summary>
    /// A no-op by default, matching LoadCalendar returning null for stores that do not keep the
    /// calendar record.
    /// </summary>
    void SaveCalendar(CalendarTrialRecord record)
    {
    }
}

/// <summary>One copy's read, before the two are reconciled.</summary>
/// <param name="Seq">Its <c>updated_sequence</c>. 0 when there is no copy.</param>
/// <param name="State">Whether the copy is intact, absent or damaged.</param>
public readonly record struct FreeTimeCopyRead(FreeTimeCopyState State,
    long UsedMilliseconds,
    long Seq)
{
    /// <summary>
    /// Absent and damaged copies carry no usage and sequence 0, so Math.Max over sequences takes
    /// the other copy's.
    /// </summary>
    public static readonly FreeTimeCopyRead Absent = new(FreeTimeCopyState.Absent, 0, 0);
    public static readonly FreeTimeCopyRead Damaged = new(FreeTimeCopyState.Damaged, 0, 0);

    /// <summary>An intact copy at <paramref name="seq"/>.</summary>
    public static FreeTimeCopyRead Intact(long usedMilliseconds, long seq) =>
        new(FreeTimeCopyState.Intact, usedMilliseconds, seq);
}

public enum FreeTimeCopyState { Absent, Intact, Damaged }

/// <summary>Tags a free-time record so one that has been rewritten is recognised instead of granting a fresh run.</summary>
/// <remarks>HMAC-SHA256 over the record's JSON, under a key derived from the machine id.</remarks>
public static class FreeTimeSeal
{
    /// <summary>
    /// The HMAC-SHA256 tag length in bytes; a sealed record is the JSON body followed by this tag.
    /// </summary>
    private const int TagLength = 32;
    /// <summary>
    /// Part of the key and checked in the body, so a record from another format version fails to
    /// open.
    /// </summary>
    private const int Version = 1;

    /// <summary>The key under which <see cref="Seal"/> authenticates a record. It carries the format's
    /// version: the day this format changes, so must the key.</summary>
    public static byte[] KeyFor(string machineId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("RALVALIA-free-time-v" + Version + "|" + machineId));

    public static byte[] Seal(long usedMilliseconds, long seq, byte[] key)
    {
        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteNumber("used_ms", usedMilliseconds);
            writer.WriteNumber("seq", seq);
            writer.WriteEndObject();
        }

        // What the tag covers.
        var content = body.WrittenSpan;
        // Layout: JSON body, then the tag over exactly those body bytes.
        var sealed_ = new byte[content.Length + TagLength];
        content.CopyTo(sealed_);
        HMACSHA256.HashData(key, content, sealed_.AsSpan(content.Length));
        return sealed_;
    }

    /// <summary>False means the record was changed — or is not one at all, which is the same
    /// answer where it matters: it grants nothing.</summary>
    public static bool TryOpen(byte[] sealedBytes, byte[] key, out long usedMilliseconds, out long seq)
    {
        usedMilliseconds = 0;
        seq = 0;
        // A record with no body beyond the tag cannot be valid.
        if (sealedBytes.Length <= TagLength)
        {
            return false;
        }

        var bodyLength = sealedBytes.Length - TagLength;
        Span<byte> tag = stackalloc byte[TagLength];
        // The tag is checked before the JSON is parsed, so content that fails authentication is
        // never parsed.
        HMACSHA256.HashData(key, sealedBytes.AsSpan(0, bodyLength), tag);
        // Comparison time does not depend on how many tag bytes match.
        if (!CryptographicOperations.FixedTimeEquals(tag, sealedBytes.AsSpan(bodyLength)))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(sealedBytes.AsMemory(0, bodyLength));
            var root = document.RootElement;
            // Even an authenticated body needs the expected version, a non-negative usage and a
            // non-negative sequence.
            if (root.ValueKind != JsonValueKind.Object ||
                !ReadNumber(root, "v", out var version) || version != Version ||
                !ReadNumber(root, "used_ms", out var used) || used < 0 ||
                !ReadNumber(root, "seq", out var sequence) || sequence < 0)
            {
                return false;
            }

            usedMilliseconds = used;
            seq = sequence;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The record to believe, and the sequence the next write continues from.</summary>
    /// <remarks>A damaged copy ends the trial: the full allowance is reported as used. Otherwise the
    /// larger usage wins, and a copy that is absent or behind is reported as altered so that the
    /// next write repairs it.</remarks>
    public static (FreeTimeRecord Record, long Seq, bool FileAltered, bool RegistryAltered)
        Reconcile(FreeTimeCopyRead file, FreeTimeCopyRead registry)
    {
        // Damage on either side outweighs any intact copy. Neither copy is marked for rewriting,
        // but the sequence is still carried forward.
        if (file.State == FreeTimeCopyState.Damaged || registry.State == FreeTimeCopyState.Damaged)
        {
            // One side says it has been altered. The other is not reliable testimony about the
            // count either. The full allowance gives nothing away.
            return (new((long)FreeTimeLedger.Allowance.TotalMilliseconds, true),
                Math.Max(file.Seq, registry.Seq), false, false);
        }

        // No copy at all means a fresh start at zero used.
        if (file.State == FreeTimeCopyState.Absent && registry.State == FreeTimeCopyState.Absent)
        {
            return (new(0, false), 0, false, false);
        }

        // Larger usage wins. Example: file 60 000 ms, registry 30 000 ms gives 60 000 ms, and only
        // the registry is marked for rewrite.
        var used = Math.Max(file.UsedMilliseconds, registry.UsedMilliseconds);
        var fileAltered = file.State == FreeTimeCopyState.Absent || file.UsedMilliseconds < used;
        var registryAltered = registry.State == FreeTimeCopyState.Absent || registry.UsedMilliseconds < used;

        return (new FreeTimeRecord(used, false), Math.Max(file.Seq, registry.Seq),
            fileAltered, registryAltered);
    }

    // TryGetInt64 refuses fractions and values outside the int64 range instead of throwing.
    private static bool ReadNumber(JsonElement root, string name, out long value)
    {
        value = 0;
        return root.TryGetProperty(name, out var element) &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt64(out value);
    }
}
