using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using SkiaSharp;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace RALVALIA.App.Slides;

/// <summary>
/// The Windows clipboard for slides and objects: the native fragment travels under RALVALIA's own
/// formats, with plain text, rich text and a picture beside it for other apps.
/// </summary>
internal static class SlidesNativeClipboard
{
    private const string ElementsFormat = "RALVALIA.Slides.Elements";
    private const string SlideFormat = "RALVALIA.Slides.Slide";

    /// <summary>Puts a copied slide (or element set) on the clipboard under its native format.</summary>
    public static Task<bool> PublishAsync(ClipCopyResult copied, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var package = new DataPackage();
        package.SetData(FormatFor(copied.Format), copied.Payload);
        Clipboard.SetContent(package);
        Clipboard.Flush();
        return Task.FromResult(true);
    }

    /// <summary>Puts exported objects on the clipboard: native fragment, text, rich text, picture.</summary>
    public static async Task<bool> PublishExternalAsync(ClipExportResult exported, SlideRenderer? renderer, CancellationToken cancellationToken)
    {
        var package = new DataPackage();
        // Pasting sends the native format's data as a base64 payload, as a copied slide's payload is.
        package.SetData(FormatFor(exported.Format), Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(exported.Fragment)));
        if (exported.Text.Length > 0) package.SetText(exported.Text);
        if (exported.Rtf is { Length: > 0 } rtf) package.SetRtf(rtf);
        if (exported.Picture is { } picture && renderer is not null && picture.List.Width > 0)
        {
            using var bitmap = renderer.RenderToBitmap(picture.List, (int)Math.Ceiling(picture.List.Width));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.ToArray().AsBuffer()).AsTask(cancellationToken);
            stream.Seek(0);
            package.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
        }
        cancellationToken.ThrowIfCancellationRequested();
        Clipboard.SetContent(package);
        Clipboard.Flush();
        return true;
    }

    /// <summary>Reads a native slide (or element) payload; null when the clipboard holds none.</summary>
    public static async Task<string?> ReadAsync(bool slide, CancellationToken cancellationToken)
    {
        var content = Clipboard.GetContent();
        var format = slide ? SlideFormat : ElementsFormat;
        if (!content.Contains(format)) return null;
        return await content.GetDataAsync(format).AsTask(cancellationToken) as string;
    }

    /// <summary>Whether the clipboard holds a slide this app can paste.</summary>
    public static bool CanPasteSlide() => Clipboard.GetContent().Contains(SlideFormat);

    /// <summary>
    /// Reads what an object paste takes: the native fragment when present, otherwise the text
    /// another app put there, as a legacy import.
    /// </summary>
    public static async Task<(string? Native, ClipImportRequest? Legacy)> ReadExternalAsync(CancellationToken cancellationToken)
    {
        var content = Clipboard.GetContent();
        if (content.Contains(ElementsFormat))
            return (await content.GetDataAsync(ElementsFormat).AsTask(cancellationToken) as string, null);
        if (content.Contains(StandardDataFormats.Text))
        {
            var text = await content.GetTextAsync().AsTask(cancellationToken);
            if (!string.IsNullOrEmpty(text))
                return (null, new ClipImportRequest { Kind = "text", Text = text });
        }
        return (null, null);
    }

    private static string FormatFor(string nativeFormat) =>
        nativeFormat.StartsWith("slide", StringComparison.Ordinal) ? SlideFormat : ElementsFormat;
}
