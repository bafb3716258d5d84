using System.Globalization;
using System.Text.Json;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// Where the licence token and its record are kept. Reads and writes throw IOException,
/// UnauthorizedAccessException or CryptographicException when the store cannot be used.
/// </summary>
public interface ILicenseStore
{
    /// <summary>Whether the record may carry notes bound to the stored token (high water, courtesy).</summary>
    bool BindsNotes { get; }

    StoredLicense Load();

    void Write(string token);

    void Clear();

    LicenseRecord ReadRecord();

    void WriteRecord(LicenseRecord record);
}

/// <summary>The grace window opened once for one expiry.</summary>
public sealed record CourtesyWindow(DateTimeOffset ForExpiry, DateTimeOffset OpenedAt);

/// <summary>A refusal the server gave for the held licence, and when it was first seen.</summary>
public sealed record HeldRefusal(string Code, DateTimeOffset Since);

/// <summary>A seat release the server has not confirmed yet.</summary>
public sealed record PendingSeatRelease(string LicenseKey, string Operation, DateTimeOffset Since);

/// <summary>
/// The licence record kept beside the token: the last refusal mark, a pending release, the
/// courtesy window, a held refusal, the withdrawn token's hash, and the token the notes are
/// bound to with its trusted-time high water.
/// </summary>
public sealed record LicenseRecord(
    LicenseMark Mark,
    PendingSeatRelease? Release,
    CourtesyWindow? Courtesy,
    HeldRefusal? Held,
    string? WithdrawnTokenHash,
    string? BoundTokenHash,
    DateTimeOffset? HighWater)
{
    public static readonly LicenseRecord Empty = new(LicenseMark.None, null, null, null, null, null, null);

    public string Serialize() => JsonSerializer.Serialize(
        new RecordFile(
            Mark.ToString(),
            Release is { } r ? new ReleaseFile(r.LicenseKey, r.Operation, Text(r.Since)) : null,
            Courtesy is { } c ? new CourtesyFile(Text(c.ForExpiry), Text(c.OpenedAt)) : null,
            Held is { } h ? new HeldFile(h.Code, Text(h.Since)) : null,
            WithdrawnTokenHash,
            BoundTokenHash,
            HighWater is { } w ? Text(w) : null),
        LicenseJson.Default.RecordFile);

    /// <summary>Reads a serialized record; text that is not one throws IOException, a store failure.</summary>
    public static LicenseRecord Parse(string text)
    {
        try
        {
            var file = JsonSerializer.Deserialize(text, LicenseJson.Default.RecordFile)
                ?? throw new IOException("Empty licence record.");
            return new LicenseRecord(
                Enum.Parse<LicenseMark>(file.Mark),
                file.Release is { } r ? new PendingSeatRelease(r.LicenseKey, r.Operation, Time(r.Since)) : null,
                file.Courtesy is { } c ? new CourtesyWindow(Time(c.ForExpiry), Time(c.OpenedAt)) : null,
                file.Held is { } h ? new HeldRefusal(h.Code, Time(h.Since)) : null,
                file.WithdrawnTokenHash,
                file.BoundTokenHash,
                file.HighWater is { } w ? Time(w) : null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            throw new IOException("Unreadable licence record.", ex);
        }
    }

    static string Text(DateTimeOffset time) => time.ToString("O", CultureInfo.InvariantCulture);

    static DateTimeOffset Time(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
