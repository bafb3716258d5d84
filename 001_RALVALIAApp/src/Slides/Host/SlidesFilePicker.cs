/*
 * Shows native Windows file pickers for opening decks, saving, exporting, and choosing image or
 * media assets. Every picker is bound to the Slides window through Attach before it is shown.
 * Open, save and export return the chosen path, or null when the user cancels. Asset picks return
 * null on cancel; otherwise they read the whole file into an AssetAddRequest with base64 bytes.
 * Asset size is checked twice, against the policy and then a fixed ceiling: first from file
 * properties before reading, and again from the read buffer.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;
using WinRT.Interop;

namespace RALVALIA.App.Slides.Host;
/// <summary>Real native file pickers parented to the Slides window.</summary>
internal sealed class SlidesFilePicker(Func<Window?> owner) : ISlidesFilePicker
{
/// <summary>
/// Each extension is added to the open picker's filter, so only these types are listed.
/// </summary>
private static readonly string[] OpenTypes = [ ".sayaslides", ".pptx", ".ppsx", ".potx", ".pptm", ".ppsm", ".potm", ".pdf", ".key" ];
public async Task<string?> OpenAsync()
{
var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
foreach (var type in OpenTypes)
{
picker.FileTypeFilter.Add(type);
}

// A desktop WinUI picker must be tied to a window handle before a Pick call, so Attach always
// comes just before showing.
Attach(picker);
// The null-conditional turns a cancelled pick into a null path.
return (await picker.PickSingleFileAsync())?.Path;
}

public async Task<string?> SaveAsync(string title)
{
var picker = new FileSavePicker
{
SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
SuggestedFileName = Safe(title)
};
picker.FileTypeChoices.Add("RALVALIA Slides", new List<string> { ".sayaslides" });
Attach(picker);
return (await picker.PickSaveFileAsync())?.Path;
}

public async Task<string?> ExportAsync(string title, SlidesExportFormat format)
{
var picker = new FileSavePicker
{
SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
SuggestedFileName = Safe(title)
};
// Any format other than Pdf gets the PowerPoint .pptx choice.
if (format == SlidesExportFormat.Pdf)
{
picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
}
else
{
picker.FileTypeChoices.Add("PowerPoint", new List<string> { ".pptx" });
}

Attach(picker);
return (await picker.PickSaveFileAsync())?.Path;
}

public Task<AssetAddRequest?> PickAssetAsync(bool media)
    => PickAssetCoreAsync(media, SlidesAssetPickerPolicy.ForInsertion(media));

public Task<AssetAddRequest?> PickReplacementAssetAsync(bool media)
    => PickAssetCoreAsync(media, SlidesAssetPickerPolicy.ForReplacement(media), "Replace");

/// <summary>
/// Appearance assets reuse the replacement policy and the "Replace" commit button text.
/// </summary>
public Task<AssetAddRequest?> PickAppearanceAssetAsync(bool media)
    => PickReplacementAssetAsync(media);

private async Task<AssetAddRequest?> PickAssetCoreAsync(bool media, SlidesAssetPickerPolicy policy, string? prompt = null)
{
    // Media picks start in the Videos library; all other picks start in Pictures.
    var picker = new FileOpenPicker
    {
        SuggestedStartLocation = media ? PickerLocationId.VideosLibrary : PickerLocationId.PicturesLibrary
    };
    if (prompt is not null)
    {
        picker.CommitButtonText = prompt;
    }

    foreach (var type in policy.FileTypes)
    {
        picker.FileTypeFilter.Add(type);
    }

    Attach(picker);
    var file = await picker.PickSingleFileAsync();
    if (file is null)
    {
        return null;
    }

    // Checking the reported size before reading means an oversized file is rejected without being
    // loaded into memory.
    var properties = await file.GetBasicPropertiesAsync();
    policy.ValidateSize(properties.Size);
    if (properties.Size > 124_999_998UL)
    {
        throw SlidesRequestLimits.AssetTooLargeFailure();
    }
    // The read and the base64 conversion run on a pool thread rather than the calling thread.
    return await Task.Run(async () =>
    {
        var buffer = await FileIO.ReadBufferAsync(file);
        // The buffer length is checked again because the file may change between the property
        // query and the read.
        policy.ValidateSize(buffer.Length);
        if (buffer.Length > 124_999_998UL)
        {
            throw SlidesRequestLimits.AssetTooLargeFailure();
        }
        var bytes = new byte[buffer.Length];
        using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
        {
            reader.ReadBytes(bytes);
        }
        return new AssetAddRequest
        {
            Name = file.Name,
            MimeType = string.Equals(file.FileType, ".pdf", StringComparison.OrdinalIgnoreCase)
                ? "application/pdf" : file.ContentType,
            Bytes = Convert.ToBase64String(bytes)
        };
    });
}

private void Attach(object picker)
{
// If the window is closed, no picker is shown and InvalidOperationException is thrown.
var window = owner() ?? throw new InvalidOperationException("The Slides window is not open.");
InitializeWithWindow.Initialize(picker, Platform.NativeWindow.Handle(window));
}

/// <summary>
/// This removes invalid file-name characters, trims the result, and falls back to "Untitled" when
/// nothing is left. For example, "  ??  " becomes "Untitled".
/// </summary>
private static string Safe(string title)
{
var value = string.Concat(title.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
return value.Length == 0 ? "Untitled" : value;
}
}
