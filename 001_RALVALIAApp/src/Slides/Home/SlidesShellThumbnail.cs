using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace RALVALIA.App.Slides.Home;

/// <summary>The thumbnail Windows keeps for a deck file, as image bytes; null when it has none.</summary>
internal static class SlidesShellThumbnail
{
    public static async Task<byte[]?> ReadAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 428);
        if (thumbnail is null || thumbnail.Size == 0 || thumbnail.Type != ThumbnailType.Image) return null;
        var data = new byte[thumbnail.Size];
        using var reader = new DataReader(thumbnail);
        await reader.LoadAsync((uint)thumbnail.Size);
        reader.ReadBytes(data);
        return data;
    }
}
