using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using RALVALIA.Engine;

namespace RALVALIA.Core.Settings;

// Measures the microphone while the user is in Settings. Nothing is stored; the figures are
// plain dBFS values and fractions computed from the live capture.
public sealed class SettingsLevelSignalMeter
{
    // 0.1 s blocks. A reading is only produced once the window holds a full second of blocks.
    public const double BlockSeconds = 0.1;
    private const int WindowBlocks = 10;

    // A sample at or above this magnitude counts as clipped.
    private const float ClipLevel = 0.999f;

    private readonly Lock _gate = new();
    private readonly double[] _meanSquare = new double[WindowBlocks];
    private readonly double[] _clipped = new double[WindowBlocks];
    private readonly bool[] _allZero = new bool[WindowBlocks];
    private int _writeIndex, _filled, _zeroRunBlocks;
    private double _sum, _clips;
    private int _zeros, _samples;
    private int _channels, _rate;

    public void Reset()
    {
        using var scope = _gate.EnterScope();
        // Samples of the half-counted block are thrown away with the window.
        _writeIndex = 0; _filled = 0; _zeroRunBlocks = 0;
        _sum = 0; _clips = 0; _zeros = 0; _samples = 0;
    }

    public void Ingest(ReadOnlySpan<float> samples, AudioFormat format)
    {
        if (format.Channels <= 0 || format.SampleRate <= 0) return;
        using var scope = _gate.EnterScope();
        if (_rate != format.SampleRate || _channels != format.Channels)
        {
            // A new rate or channel count makes the counted blocks meaningless, so start over.
            _rate = format.SampleRate;
            _channels = format.Channels;
            _writeIndex = 0; _filled = 0; _zeroRunBlocks = 0;
            _sum = 0; _clips = 0; _zeros = 0; _samples = 0;
        }
        // At 48000 Hz a block is 4800 frames; rates below 10 Hz still give one-frame blocks
        // instead of zero.
        int blockSamples = Math.Max(1, format.SampleRate / WindowBlocks);
        // A trailing partial frame (fewer values than Channels) is skipped, and the block count
        // carries over between calls, so one 0.1 s block can span several Ingest calls.
        for (int index = 0; index + format.Channels <= samples.Length; index += format.Channels)
        {
            double frameMean = 0; bool frameZero = true;
            for (int channel = 0; channel < format.Channels; channel++)
            {
                float value = samples[index + channel];
                frameMean += value;
                if (value != 0) frameZero = false;
                // Clips are counted per sample but divided by frames in PushBlock, so on stereo
                // the fraction can exceed the per-sample share.
                if (Math.Abs(value) >= ClipLevel) _clips++;
            }
            // Channels are averaged before squaring, so opposite-phase channels cancel and read as
            // quieter than either alone.
            frameMean /= format.Channels;
            _sum += frameMean * frameMean;
            if (frameZero) _zeros++;
            _samples++;
            if (_samples >= blockSamples) PushBlock();
        }
    }

    private void PushBlock()
    {
        bool allZero = _zeros == _samples;
        _meanSquare[_writeIndex] = _samples > 0 ? _sum / _samples : 0;
        _clipped[_writeIndex] = _samples > 0 ? _clips / _samples : 0;
        _allZero[_writeIndex] = allZero;
        // Counts consecutive all-zero blocks ending at the newest one; any block with one non-zero
        // frame restarts it at 0.
        _zeroRunBlocks = allZero ? _zeroRunBlocks + 1 : 0;
        _writeIndex = (_writeIndex + 1) % WindowBlocks;
        if (_filled < WindowBlocks) _filled++;
        _sum = 0; _clips = 0; _zeros = 0; _samples = 0;
    }

    // null until a full second of audio has been counted.
    public SettingsLevelReading? Read()
    {
        using var scope = _gate.EnterScope();
        if (_filled < WindowBlocks) return null;

        // Oldest block first.
        double[] meanSquares = new double[WindowBlocks], clip = new double[WindowBlocks];
        for (int i = 0; i < WindowBlocks; i++)
        {
            // The added WindowBlocks keeps the index non-negative; with _writeIndex 3, i 0 maps to
            // slot 3, the oldest.
            int source = (_writeIndex - WindowBlocks + i + WindowBlocks) % WindowBlocks;
            meanSquares[i] = _meanSquare[source];
            clip[i] = _clipped[source];
        }
        return Summarize(meanSquares, clip, _zeroRunBlocks);
    }

    // The decision figures, pure, so a test can compute them by hand.
    public static SettingsLevelReading Summarize(
        IReadOnlyList<double> meanSquares, IReadOnlyList<double> clipped, int zeroRunBlocks)
    {
        // 10*log10 of the mean square is dBFS directly.
        static double Db(double meanSquare) => 10 * Math.Log10(Math.Max(meanSquare, 1e-20));
        static double LowerRank(double[] sorted, double share) => sorted[(int)Math.Floor(share * (sorted.Length - 1))];

        ArgumentNullException.ThrowIfNull(meanSquares);
        ArgumentNullException.ThrowIfNull(clipped);
        var db = meanSquares.Select(Db).Order().ToArray();
        // With ten blocks, share 0.1 gives index floor(0.1*9)=0, so the floor is the quietest
        // block.
        double floorDb = db.Length == 0 ? -200 : LowerRank(db, BlockSeconds);
        // Blocks at least 6 dB over the floor count as speech; the floor block itself never
        // qualifies.
        double[] adopted = Array.FindAll(db, value => value >= floorDb + 6); // "a block is speech"
        return new SettingsLevelReading(
            meanSquares.Count * BlockSeconds,
            Db(meanSquares.Sum() / Math.Max(meanSquares.Count, 1)),
            floorDb,
            adopted.Length >= 3 ? LowerRank(adopted, 0.9) : null,
            clipped.Sum() / Math.Max(clipped.Count, 1),
            zeroRunBlocks * BlockSeconds);
    }
}

// The three lines, the bars, and which line applies. Static and pure.
public static class SettingsLevelMeter
{
    public enum Line { HearsYou, SpeakLouder, HearsNothing }

    public const int BarCount = 5;
    public const double SilentAfterSeconds = 2;
    public const double SpeechOverFloorDb = 10;
    public const double ClipLimit = 0.001;

    // The panel's polling interval.
    public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(150);

    public static string Text(Line line) => line switch
    {
        Line.HearsYou => "RALVALIA can hear you.",
        Line.SpeakLouder => "RALVALIA hears you faintly.",
        _ => "RALVALIA hears no sound from this microphone.",
    };

    // -60 dBFS and below lights no bar; each further 10 dB lights one more, up to BarCount.
    public static int LitBars(double? rmsDbfs)
        => rmsDbfs is double db && double.IsFinite(db)
            ? Math.Clamp((int)Math.Floor((db + 60) / SpeechOverFloorDb), 0, BarCount)
            : 0;

    // null reading = no measurement yet. Digital silence lasting about the whole window means
    // RALVALIA hears nothing; clipping or speech well above the floor means it hears the user.
    public static Line? LineOf(SettingsLevelReading? reading, double openedSeconds)
    {
        // Without a full window, "hears nothing" is shown only after SilentAfterSeconds of the
        // panel being open.
        if (reading is null) return openedSeconds >= SilentAfterSeconds ? Line.HearsNothing : null;

        // With a 1 s window, 0.5 s or more of trailing all-zero blocks is enough to count as
        // hearing nothing.
        if (reading.DigitalSilenceSeconds >= reading.WindowSeconds - 0.5) return Line.HearsNothing;
        // Clipping of at least 0.1% of frames counts as hearing the user even when no speech level
        // is found.
        if (reading.ClippedFraction >= ClipLimit) return Line.HearsYou;
        if (reading.SpeechDbfs is double speech && speech - reading.FloorDbfs >= SpeechOverFloorDb)
            return Line.HearsYou;
        return Line.SpeakLouder;
    }

    // Display checks, in order: a note, the pause, no line yet, then the line with its bars.
    public const string CheckingText = "Checking microphone…";
    public const string PausedText = "Paused while RALVALIA is in the background.";
    public const string BluetoothText = "Bluetooth microphones show no level here, so they keep their sound quality.";

    /// <summary>
    /// A note wins over the pause, and the pause over an unknown line; every text except the line
    /// shows zero bars.
    /// </summary>
    public static (int Bars, string Text) Display(bool paused, string? note, Line? line, int bars)
        => note is not null ? (0, note)
        : paused ? (0, PausedText)
        : line is null ? (0, CheckingText)
        : (bars, Text(line.Value));
}

// The settings document's store: loaded from its path up front, saved immediately on every
// change with a newly-written temporary file renamed onto the existing document, and
// retried every 5 seconds while a write fails. RALVALIA's loaded settings keep their values for the running process
// when a write then fails; if RALVALIA restarts before a later save succeeds, it returns to the
// last value it actually saved.
public sealed class SettingsStore : IDisposable
{
    // While saving fails, the document is retried on this schedule.
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new(); // Invariant: the fields below are read and written only
    // inside it.
    private ITimer? _retry;
    private bool _saveFailing;
    private bool _savePending; // A value not yet known to be on disk.
    private bool _disposed;

    public SettingsStore(string path, TimeProvider? clock = null)
    {
        _path = path;
        _clock = clock ?? TimeProvider.System;
        Current = Read(path);
    }

    public AppSettings Current { get; private set; }

    // Fires after Update has changed the settings.
    public event Action<AppSettings>? Changed;

    // Whether the most recent attempt to save Current failed. Raised only when that state
    // CHANGES, carrying the new state -- not once per failed retry.
    public event Action<bool>? SaveFailingChanged;

    public bool SaveFailing { get { using (_gate.EnterScope()) return _saveFailing; } }

    public void Update(Func<AppSettings, AppSettings> change)
    {
        AppSettings next;
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            next = change(Current).Normalized();
            // An unchanged value neither saves nor raises Changed.
            if (next == Current) return;
            Current = next;
            _savePending = true; // Not on disk yet, as far as this store knows.
        }
        // Save and Changed run outside the lock so handlers can call back into the store without
        // deadlocking on it.
        Save();
        Changed?.Invoke(next);
    }

    // Tries to write a pending value now and reports whether saving is in a good state.
    public bool Flush()
    {
        Save(allowDisposed: true);
        // True only when the last attempt succeeded or nothing has ever failed.
        return !SaveFailing;
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
        }
        // One last save of a pending value; if it fails, no retry follows.
        Save(allowDisposed: true);
    }

    // Synchronous write of a pending value; refuses after Dispose unless allowDisposed is set.
    private void Save(bool allowDisposed = false)
    {
        bool? notify = null;
        using (_gate.EnterScope())
        {
            if (_disposed && !allowDisposed) return;
            // Any pending retry is cancelled first, so at most one timer exists and a direct save
            // replaces the scheduled one.
            _retry?.Dispose();
            _retry = null;
            // With nothing pending this returns before touching disk, leaving _saveFailing as it
            // was.
            if (!_savePending) return;

            try
            {
                Write(_path, Current);
                _savePending = false;
                if (_saveFailing) notify = false;
                _saveFailing = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (!_saveFailing) notify = true; // Transition only: repeated retries raise nothing more.
                _saveFailing = true;
                // A one-shot timer; the retry's own Save schedules the next one if it fails again,
                // giving one try every RetryDelay.
                if (!_disposed) _retry = _clock.CreateTimer(_ => Save(), null, RetryDelay, Timeout.InfiniteTimeSpan);
                // After Dispose no retry is scheduled; the failure stays reported.
            }
        }
        // Raised outside the lock, and only on a change of state, with the value decided inside
        // it.
        if (notify is { } failing) SaveFailingChanged?.Invoke(failing);
    }

    private static AppSettings Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A JSON null document reads as defaults; every loaded value goes through Normalized
            // like updates do.
            return (JsonSerializer.Deserialize(stream, SettingsJson.Default.AppSettings) ?? new AppSettings()).Normalized();
        }
        // Missing, unreadable, and malformed all mean the same thing to the user: start from
        // the defaults rather than refusing to load RALVALIA.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new AppSettings();
        }
    }

    // Writes the whole file through a temporary sibling of the same path (same volume, so the
    // rename below cannot itself become a copy), and replaces it only once the temporary text
    // is complete. Not truly atomic against a crash mid-rename on every filesystem; writing
    // one small local JSON file from a single place does not justify more than this.
    private static void Write(string path, AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fixed sibling name; a leftover from an interrupted write is overwritten by
        // FileMode.Create on the next save.
        string temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 4096, options: FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, settings, SettingsJson.Default.AppSettings);
            // Forces the bytes to disk before the rename, so the renamed file never has unwritten
            // content.
            stream.Flush(flushToDisk: true);
        }
        // Replaces the existing document in one rename; until this line the old file stays intact.
        File.Move(temp, path, overwrite: true);
    }
}
