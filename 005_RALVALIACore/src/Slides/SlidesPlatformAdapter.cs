using System;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides;

/// <summary>
/// Turns the engine's platform callbacks into the platform's typed calls.
///
/// It owns the JSON of the exchange, so the platform is written against
/// the contract's records and never sees a byte slice.
/// </summary>
internal sealed class SlidesPlatformAdapter : ISlidesPlatformCallbacks
{
    private readonly ISlidesPlatform _platform;

    public SlidesPlatformAdapter(ISlidesPlatform platform)
    {
        // The platform is not null-checked here; a null only fails on the first callback.
        _platform = platform;
    }

    public byte[] MeasureText(ReadOnlySpan<byte> requestJson)
    {
        // A literal JSON null becomes a JsonException here, so the platform never gets a null
        // request.
        var request = JsonSerializer.Deserialize(
                          requestJson, SlidesJsonContext.Default.MeasureTextRequest)
                      ?? throw new JsonException("measure_text got no request.");
        return JsonSerializer.SerializeToUtf8Bytes(
            _platform.MeasureText(request), SlidesJsonContext.Default.MeasureTextResult);
    }

    public byte[] ImageInfo(ReadOnlySpan<byte> requestJson)
    {
        var request = JsonSerializer.Deserialize(
                          requestJson, SlidesJsonContext.Default.ImageInfoRequest)
                      ?? throw new JsonException("image_info got no request.");
        // Results go back as UTF-8 bytes through the same context, so the engine reads exactly the
        // contract's shape.
        return JsonSerializer.SerializeToUtf8Bytes(
            _platform.ImageInfo(request), SlidesJsonContext.Default.ImageInfoResult);
    }

    public byte[] Rasterize(ReadOnlySpan<byte> requestJson)
    {
        var request = JsonSerializer.Deserialize(
                          requestJson, SlidesJsonContext.Default.RasterizeRequest)
                      ?? throw new JsonException("rasterize got no request.");
        // The raster bytes are passed through as they are, not wrapped in JSON.
        return _platform.Rasterize(request);
    }
}
