using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>
/// The stand-in engine's audio when there is no microphone: silent 16 kHz mono blocks paced by
/// the wall clock, so the stand-in advances as if it heard speech.
/// </summary>
public sealed class PracticeClock : IAudioSource
{
    private readonly float[] _block = new float[IAudioSource.BlockFrames];
    private PeriodicTimer? _timer;

    public event AudioBlockHandler? BlockReady;
    /// <summary>A clock cannot fail, so handlers are discarded.</summary>
    public event Action<Exception>? Failed { add { } remove { } }

    public void Start()
    {
        if (_timer is not null) return;
        PeriodicTimer timer = new(TimeSpan.FromMilliseconds(80));
        _timer = timer;
        _ = Task.Run(async () =>
        {
            while (await timer.WaitForNextTickAsync())
                BlockReady?.Invoke(_block, AudioFormat.Mono16k, System.Diagnostics.Stopwatch.GetTimestamp());
        });
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();
}
