/*
 * Decodes a 16-bit mono 16 kHz PCM WAV file into floats once, at construction, then replays it as
 * audio blocks paced to real time. Start launches a background loop that wakes every 80 ms. Each
 * time, it works out from elapsed stopwatch time how many samples are due and raises BlockReady
 * for each whole block up to that point. Stop disposes the timer, which ends the loop, but keeps
 * the read position, so a later Start resumes where playback stopped.
 */
using System.Buffers.Binary;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Audio;

public sealed class WavReplaySource : IAudioSource
{
    private readonly float[] _samples;
    /// <summary>
    /// Every block reuses this buffer, so a span given to BlockReady is overwritten by the next
    /// block. 1280 samples is exactly 80 ms at 16 kHz, one timer tick.
    /// </summary>
    private readonly float[] _block = new float[1280];
    private PeriodicTimer? _timer;
    private int _position;

    public WavReplaySource(string path)
    {
        ReadOnlySpan<byte> data = FindPcm16Mono16k(File.ReadAllBytes(path));
        _samples = new float[data.Length / 2];
        for (int index = 0; index < _samples.Length; index++)
            _samples[index] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(index * 2, 2)) / 32768f;
    }

    public event AudioBlockHandler? BlockReady;
    public event Action<Exception>? Failed { add { } remove { } }

    public void Start()
    {
        if (_timer is not null) return;
        PeriodicTimer timer = new(TimeSpan.FromMilliseconds(80));
        _timer = timer;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        int startPosition = _position;
        _ = Task.Run(async () =>
        {
            while (_position < _samples.Length &&
                   await timer.WaitForNextTickAsync())
            {
                // Pacing comes from the stopwatch, not from counting ticks, so a late tick catches
                // up. At 0.25 s, due is 4000, and blocks end at 1280, 2560 and 3840.
                long due = startPosition + (long)(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds * 16_000);
                while (_position < _samples.Length && _position + _block.Length <= due)
                {
                    int count = Math.Min(_block.Length, _samples.Length - _position);
                    _samples.AsSpan(_position, count).CopyTo(_block);
                    _position += count;
                    BlockReady?.Invoke(_block.AsSpan(0, count), AudioFormat.Mono16k, System.Diagnostics.Stopwatch.GetTimestamp());
                }
            }
        });
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private static ReadOnlySpan<byte> FindPcm16Mono16k(ReadOnlySpan<byte> wav)
    {
        // A data chunk that comes before a matching fmt chunk throws, because supported is still
        // false.
        if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav.Slice(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a WAVE file.");
        bool supported = false;
        int offset = 12;
        while (offset + 8 <= wav.Length)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(wav.Slice(offset + 4, 4));
            ReadOnlySpan<byte> chunk = wav.Slice(offset + 8, Math.Min(size, wav.Length - offset - 8));
            if (wav[offset..(offset + 4)].SequenceEqual("fmt "u8))
                supported = BinaryPrimitives.ReadUInt16LittleEndian(chunk) == 1 &&
                            BinaryPrimitives.ReadUInt16LittleEndian(chunk[2..]) == 1 &&
                            BinaryPrimitives.ReadInt32LittleEndian(chunk[4..]) == 16_000 &&
                            BinaryPrimitives.ReadUInt16LittleEndian(chunk[14..]) == 16;
            else if (wav[offset..(offset + 4)].SequenceEqual("data"u8))
            {
                if (!supported) throw new InvalidDataException("The WAV must be PCM 16-bit, mono, 16 kHz.");
                return chunk;
            }
            // RIFF pads odd-sized chunks to an even length, hence the extra byte.
            offset += 8 + size + (size & 1);
        }
        throw new InvalidDataException("The WAV has no data chunk.");
    }
}
