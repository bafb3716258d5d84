using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALVALIA.Engine;

namespace RALVALIA.Core.Setup;

/// <summary>
/// What one microphone's calibration has taught, kept per device so the
/// measurement is <b>remembered rather than repeated</b>.
/// </summary>
/// <remarks>
/// A measurement is a reading taken through one device under one room-noise
/// condition: it travels with its <see cref="DeviceName"/> and its age,
/// because a profile for a different microphone is worse than no profile —
/// see <see cref="MicCalibrationStoreExtensions.SetupGainProfile"/>, which
/// only hands over the profile stored for the device it is asked about.
///
/// <para>
/// Speech and noise are stored as <b>dBFS</b>, the unit a reading arrives in,
/// so a remembered profile is applied with the exact arithmetic a fresh
/// measurement would be. <see cref="SpeechMedianDBFS"/> carries the gain
/// profile's speech median; <see cref="SpeechDBFS"/> is the speaking
/// window's mean.
/// </para>
/// </remarks>
/// <param name="SpeechDBFS">The speaking window's mean level.</param>
/// <param name="NoiseDBFS">The room's mean level with the user silent.</param>
/// <param name="Windows">How many 20 ms windows the figures rest on.</param>
/// <param name="MeasuredAt">When the measurement ran (room noise drifts).</param>
/// <param name="DeviceName">The measured device's name.</param>
/// <param name="SpeechMedianDBFS">
/// The gain profile's speech median, when the measurement computed one.
/// </param>
public sealed record MicCalibrationProfile(
    double SpeechDBFS,
    double NoiseDBFS,
    int Windows,
    DateTimeOffset MeasuredAt,
    string DeviceName,
    double? SpeechMedianDBFS);

/// <summary>
/// The pure decisions of the calibration path, kept apart from the audio and
/// the file so every one of them is testable as a number: which device a
/// measurement belongs to, how a remembered profile is built, and what tenth
/// of a dB it is stored as.
/// </summary>
public static class MicCalibration
{
    /// <summary>
    /// What a measurement has to have behind it before it is <b>remembered</b>:
    /// four hundred of the measurer's 20 ms windows is eight seconds of
    /// reading. A result below this was taken from nothing, or from an
    /// instant, and promoting one to a permanent profile would replace a good
    /// remembered measurement with a rushed reading of the same microphone.
    /// </summary>
    public const int MinimumWindows = 400;

    /// <summary>
    /// The device a measurement is filed under, read from the pass's one
    /// per-engine name. With no name read, the fallback — the device the
    /// measurement was asked for — is used; two or more names mean there is
    /// no single device to file the reading under, and nothing is returned.
    /// </summary>
    public static (string Id, string Name)? FileUnder(
        IReadOnlyDictionary<string, string> read, string fallbackId, string fallbackName)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Exactly one name read is the device; two or more fall through to null because the count
        // is not zero.
        if (read.Count == 1)
        {
            var pair = read.First();
            return (pair.Key, pair.Value);
        }
        // The fallback applies only when nothing was read; a missing fallback name is filed as
        // "?".
        return read.Count == 0 && fallbackId != null ? (fallbackId, fallbackName ?? "?") : null;
    }

    /// <summary>
    /// A reading in tenths of a dB, the precision the file speaks.
    /// </summary>
    public static double Tenth(double value) => Math.Round(value * 10, MidpointRounding.AwayFromZero) / 10;

    /// <summary>
    /// Builds the remembered profile a measurement has earned — or <see langword="null"/>
    /// when it has not: nothing stored, too few windows behind the figures to
    /// keep for good (<see cref="MinimumWindows"/>), no device to remember it
    /// against, or figures that did not compute. <paramref name="nameOf"/>
    /// resolves the device's name; the measurement is stamped with <paramref name="now"/>.
    /// </summary>
    public static (string Id, MicCalibrationProfile Profile)? ProfileOf(
        CalibrationResult result, string fallbackId, Func<string, string> nameOf, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(nameOf);
        // At 20 ms a window, the 400-window floor is eight seconds of reading; anything shorter is
        // never remembered.
        if (!result.Stored || result.Windows < MinimumWindows)
            return null;
        if (result.SpeechDBFS is not { } speech || result.NoiseDBFS is not { } noise)
            return null;
        // A median is optional, but one that is present must be finite, matching IsUsable so a
        // built profile is always storable.
        if (!double.IsFinite(speech) || !double.IsFinite(noise)
            || (result.SpeechMedianDBFS is { } median && !double.IsFinite(median)))
            return null;
        // The result's own device wins over the fallback; a blank id leaves nothing to file the
        // profile under.
        var device = result.Device ?? fallbackId;
        if (string.IsNullOrWhiteSpace(device))
            return null;
        MicCalibrationProfile profile = new(
            Tenth(speech), Tenth(noise), result.Windows, now, nameOf(device) ?? "?",
            result.SpeechMedianDBFS is { } heard ? Tenth(heard) : null);
        return (device, profile);
    }
}

/// <summary>The profile store's reads, as conveniences over the interface.</summary>
public static class MicCalibrationStoreExtensions
{
    /// <summary>
    /// The setup gain this machine's remembered profile calibrates, or
    /// <see langword="null"/> when it has none (an unreadable or unplugged
    /// microphone has no device to remember one against).
    /// </summary>
    public static SetupGainProfile SetupGainProfile(this IMicCalibrationStore store, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A null id means no device to look up, so it is a miss rather than a throw.
        if (deviceId == null)
            return null;
        // The stored profile is checked again, since the file can be edited or damaged between
        // save and read.
        if (store.Profile(deviceId) is not { } profile || !IsUsable(profile))
            return null;
        return new SetupGainProfile(profile.SpeechDBFS, profile.SpeechMedianDBFS, profile.NoiseDBFS);
    }

    /// <summary>
    /// Whether a stored profile still meets the standard a fresh measurement
    /// is held to before it is remembered — a profile read back from a
    /// damaged file must never calibrate a microphone it cannot describe.
    /// </summary>
    internal static bool IsUsable(MicCalibrationProfile profile)
        => profile.Windows >= MicCalibration.MinimumWindows
            && double.IsFinite(profile.SpeechDBFS)
            && double.IsFinite(profile.NoiseDBFS)
            && (profile.SpeechMedianDBFS == null || double.IsFinite(profile.SpeechMedianDBFS.Value));
}

/// <summary>
/// Where calibration is remembered — a setup fact, <b>per device</b>, kept
/// in one JSON file.
/// </summary>
/// <remarks>
/// Every read is a miss rather than a throw — no file, a damaged file, a
/// profile that no longer meets the standard — and a save that failed (a
/// read-only folder, a locked file) is dropped quietly, because the run's
/// own measurement stands either way and a remembered profile only speeds
/// the next setup.
/// </remarks>
public sealed class JsonMicCalibrationStore : IMicCalibrationStore
{
    private readonly string _path;
    private readonly System.Threading.Lock _gate = new();

    /// <summary>A store over the profile file at <paramref name="path"/>.</summary>
    public JsonMicCalibrationStore(string path)
    {
        _path = path;
    }

    /// <inheritdoc />
    public MicCalibrationProfile Profile(string deviceId)
    {
        // Every read goes back to the file under the lock, so another store over the same path is
        // seen on the next call.
        using (_gate.EnterScope())
            return Read().GetValueOrDefault(deviceId);
    }

    /// <inheritdoc />
    public void Store(MicCalibrationProfile profile, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Unusable profiles and blank ids are dropped before the file is touched, so Store never
        // writes an entry Read would discard.
        if (string.IsNullOrWhiteSpace(deviceId) || !MicCalibrationStoreExtensions.IsUsable(profile))
            return;
        using (_gate.EnterScope())
        {
            // Read-modify-write inside the lock keeps other devices' entries; an unreadable file
            // reads as empty, so that write replaces it with just this entry.
            var all = Read();
            all[deviceId] = profile;
            try
            {
                Write(all);
            }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
            {
                // A folder the user cannot write just measures again next
                // run — nothing to report.
                try { File.Delete(_path + ".tmp"); } catch (Exception cleanupInner) when (cleanupInner is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlySet<string> CalibratedIds()
    {
        using (_gate.EnterScope())
            return Read().Keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public void EraseAll()
    {
        using (_gate.EnterScope())
        {
            try { File.Delete(_path); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The whole store, with every entry that no longer meets the standard
    /// dropped — so a hand-damaged file degrades to "not calibrated".
    /// </summary>
    private Dictionary<string, MicCalibrationProfile> Read()
    {
        try
        {
            using var file = File.OpenRead(_path);
            // A file holding JSON null deserialises to null and becomes an empty store; entries
            // with blank keys, null values or failing IsUsable are filtered out.
            return (System.Text.Json.JsonSerializer.Deserialize(file, MicCalibrationJson.Default.DictionaryStringMicCalibrationProfile) ?? [])
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key)
                    && pair.Value != null
                    && MicCalibrationStoreExtensions.IsUsable(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        catch (Exception inner) when (inner is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A missing, locked or malformed file reads as no profiles at all rather than an
            // error.
            return [];
        }
    }

    private void Write(Dictionary<string, MicCalibrationProfile> all)
    {
        // The folder is created first because File.Create does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        var full = _path + ".tmp";
        // Writing to a .tmp file and then moving it over the target keeps the old file intact if
        // serialisation or the write fails partway.
        using (var stream = File.Create(full))
            System.Text.Json.JsonSerializer.Serialize(stream, all, MicCalibrationJson.Default.DictionaryStringMicCalibrationProfile);
        File.Move(full, _path, overwrite: true);
    }
}
