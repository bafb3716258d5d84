using System.Collections.Concurrent;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>A fixed set of frame buffers of one size, shared by the frame and mux threads.</summary>
internal sealed class FramePool(int bytes, int count)
{
    private readonly ConcurrentBag<byte[]> _free = [.. Enumerable.Range(0, count).Select(_ => new byte[bytes])];

    public int Bytes => bytes;

    /// <summary>A free buffer, or null while every buffer is out.</summary>
    public byte[]? TryRent() => _free.TryTake(out var buffer) ? buffer : null;

    public void Return(byte[] buffer) => _free.Add(buffer);
}
