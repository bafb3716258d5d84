namespace RALVALIA.Presentation.Slides;

/// <summary>
/// A camera frame as BGRA pixels.
/// </summary>
public sealed record CameraFrame(int Width, int Height, ReadOnlyMemory<byte> Bgra);
