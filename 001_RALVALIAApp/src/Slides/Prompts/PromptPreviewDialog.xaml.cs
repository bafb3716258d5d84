/*
 * Shows a prompt's preview image once the dialog loads. After the view model initializes, its
 * base64 ImageBytes text is decoded into an in-memory stream and loaded into a BitmapImage for
 * CueImage. DataContext is checked again after initialization and after the bitmap loads, so a
 * view model swapped in meanwhile never receives the earlier image. Bad base64 or imaging failures
 * leave the image empty.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Prompts;

public sealed partial class PromptPreviewDialog
{
    public PromptPreviewDialog() => InitializeComponent();

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is not SlidesPromptPreviewViewModel viewModel)
        {
            return;
        }

        CueImage.Source = null;
        await viewModel.InitializeAsync();

        var imageBytes = viewModel.ImageBytes;
        if (imageBytes is not { Length: > 0 } || !ReferenceEquals(DataContext, viewModel))
        {
            return;
        }

        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(Convert.FromBase64String(imageBytes));
                await writer.StoreAsync();
                // Detaching before the writer is disposed keeps the stream open for the bitmap to
                // read.
                writer.DetachStream();
            }

            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            if (ReferenceEquals(DataContext, viewModel) && XamlRoot is not null)
            {
                CueImage.Source = bitmap;
            }
        }
        catch (FormatException)
        {
            CueImage.Source = null;
        }
        catch (ArgumentException)
        {
            CueImage.Source = null;
        }
        catch (COMException)
        {
            CueImage.Source = null;
        }
    }
}
