/*
 * Asynchronous pickers that return a chosen path or asset request; each result type allows null.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Services;

public interface ISlidesFilePicker
{
    Task<string?> OpenAsync();
    Task<string?> SaveAsync(string title);
    Task<string?> ExportAsync(string title, SlidesExportFormat format);
    Task<AssetAddRequest?> PickAssetAsync(bool media);
    /// <summary>
    /// Replacement and appearance picks fall back to the ordinary asset pick unless an
    /// implementation overrides them.
    /// </summary>
    Task<AssetAddRequest?> PickReplacementAssetAsync(bool media)
        => PickAssetAsync(media);
    Task<AssetAddRequest?> PickAppearanceAssetAsync(bool media)
        => PickAssetAsync(media);
}
