using System.Buffers.Binary;

namespace RALVALIA.Core.Setup;

// the hot bench's test sound: fourteen seconds of 16 kHz mono, synthesised
// in-process, so the selfcheck ships without a recording or a download. Each
// 0.25 s syllable carries a triangle pitch contour at its own period on a
// syllable shaped envelope, every eighth syllable is a quiet gap, and a low
// deterministic hiss keeps the acoustic models off the trivial-noise floor.
public static class BenchClip
{
    public const int SampleRate = 16000;
    public const int Seconds = 14;
    public const int Samples = SampleRate * Seconds;

    private static readonly int[] PitchPeriods = [120, 133, 145, 110]; // 110 Hz … 145 Hz
    private const int Syllable = 4000; // 0.25 s per syllable
    private const int Amplitude = 8000; // peak contour level, before the hiss

    // the clip as a complete WAV file (header + 16-bit PCM)
    public static byte[] Wave()
    {
        // 44 header bytes plus two bytes per sample: 224000 samples make 448044 bytes in all.
        var wav = new byte[44 + Samples * 2];
        var span = wav.AsSpan();

        "RIFF"u8.CopyTo(span);
        // The RIFF size excludes the 8 bytes of "RIFF" and this size field itself.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 44 + Samples * 2 - 8);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        // Byte rate is rate times block align: 16000 × 2 = 32000 bytes per second.
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], Samples * 2);

        long hiss = 20261108; // fixed seed: the clip, and so the whole suite, is deterministic
        for (var i = 0; i < Samples; i++)
        {
            // The modulus is 2^31, so the state always stays non-negative and the long product
            // cannot overflow.
            hiss = (1103515245 * hiss + 12345) % 2147483648L;
            // Fifteen state bits centred on zero give noise in −16384…16383.
            var noise = (int)(((hiss >> 16) & 0x7fff) - 0x4000);

            var s = i / Syllable;
            var pos = i % Syllable;
            // A tent rising from 0 at the syllable's start to 2000 at its middle (pos 2000) and
            // back toward 0 at its end.
            var sounding = s % 8 == 7 ? 0 : 2000 - Math.Abs(pos - 2000); // every eighth syllable is a gap
            var contour = Contour(s, i);
            var gated = contour * sounding / 2000;

            // Worst case is about 6000 + 1024 + 2048, well inside 16 bits, so the clamp only
            // guards later changes to the constants.
            var sample = gated * 3 / 4 + noise / 16 + noise * sounding / 2000 / 8;
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], (short)Math.Clamp(sample, short.MinValue, short.MaxValue));
        }
        return wav;
    }

    // a triangle wave between ±8000 at the syllable's pitch period
    private static int Contour(int s, int index)
    {
        var k = PitchPeriods[s % PitchPeriods.Length];
        var p = index % k;
        // For k = 120 the ramp climbs from −8000 at p = 0 to about +8000 at p = 60, then falls
        // back toward −8000.
        return p < k / 2 ? (-Amplitude + 32000 * p / k) : (3 * Amplitude - 32000 * p / k);
    }

    // written to the temp folder, for a manual run
    public static string WriteTemporary()
    {
        // A fresh GUID per call keeps runs from overwriting each other; the file is never deleted
        // here.
        var path = Path.Combine(Path.GetTempPath(), "ralvalia-bench-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(path, Wave());
        return path;
    }
}
