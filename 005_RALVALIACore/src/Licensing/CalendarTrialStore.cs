using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// The Calendar trial's state: when it began, when it was last seen, which boot produced
/// those stamps, and whether the server has heard of it yet. A plain DTO, serialized as a
/// small JSON object and read back on the next launch.
/// </summary>
/// <param name="Started">When the trial began, per this clock.</param>
/// <param name="Seen">The most recent moment the app knew about the trial, per this clock.</param>
/// <param name="Boot">The boot the last <paramref name="Seen"/> stamp came from.</param>
/// <param name="Tick">That boot's tick counter at the last <paramref name="Seen"/> stamp.</param>
/// <param name="Confirmed">Whether the server accepted this trial and said it was active.</param>
/// <param name="NeedsOnline">Whether the trial still has to be confirmed online.</param>
/// <param name="Damaged">Whether the stored stamps are only lower bounds on the trial's use.</param>
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
    Justification = "Must stay public: a well-known file path that must never change once shipped.")]
public sealed record CalendarTrialRecord(
    DateTimeOffset Started, DateTimeOffset Seen, string Boot, long Tick,
    bool Confirmed = false, bool NeedsOnline = false, bool Damaged = false);

/// <summary>
/// Serializes <see cref="CalendarTrialRecord"/> with compiled, source-generated metadata,
/// so <see cref="JsonSerializer"/> needs no reflection for it.
/// </summary>
[JsonSourceGenerationOptions]
[JsonSerializable(typeof(CalendarTrialRecord))]
internal sealed partial class CalendarTrialJson : JsonSerializerContext;

/// <summary>
/// The device identity the server's new-trial limit counts. Both values are one-way
/// SHA-256 encodings, lowercase hex.
/// </summary>
public static class DeviceIdentity
{
    // Cleaned names are modest labels for the account page, not free-form content.
    private const int MaxNameLength = 120;

    /// <summary>
    /// The Calendar trial's device id, derived from the given device id.
    /// </summary>
    public static string TrialFromDeviceId(string deviceId) =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes("RALVALIA-calendar-trial-v1|" + deviceId)));

    /// <summary>
    /// Device id from the installer's machine id: trimmed, lowercased, then SHA-256 hex.
    /// </summary>
    public static string FromMachineId(string machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(machineId.Trim().ToLowerInvariant())));

    /// <summary>
    /// The device label shown on the website: control characters removed, trimmed,
    /// "PC" when nothing is left, at most 120 characters.
    /// </summary>
    public static string CleanName(string name)
    {
        // Strips control characters anywhere in the name, tabs and newlines included, before
        // trimming, so a name made only of spaces and controls cleans to empty and falls back to
        // the default label.
        string cleaned = new string([.. name.Where(c => !char.IsControl(c))]).Trim();
        // Empty covers both an empty input and one with nothing printable left, so the website
        // never shows a blank device label.
        if (cleaned.Length == 0)
        {
            return "PC";
        }

        // Truncation counts UTF-16 code units, so a name of 121 characters keeps its first 120. A
        // surrogate pair straddling the limit is split.
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength];
    }
}
