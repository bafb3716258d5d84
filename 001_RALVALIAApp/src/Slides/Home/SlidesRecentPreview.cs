/*
 * Shows a recent deck's thumbnail over a glyph placeholder. Loading first decodes the file at
 * ThumbnailPath. If that path is absent or fails, it asks SlidesShellThumbnail for bytes for the
 * deck's Path, copies them into an in-memory stream and decodes those. A generation counter,
 * checked through Ready after every await, discards results once the item changes or the control
 * unloads. Both of those events reset the view to the placeholder.
 */
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Home;

/// <summary>Thumbnail of a recent deck, with a document glyph until it loads.</summary>
public sealed class SlidesRecentPreview : UserControl
{
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(RecentDeckItem), typeof(SlidesRecentPreview), new PropertyMetadata(null, OnItemChanged));
    readonly Image _image;
    readonly FontIcon _placeholder;
    /// <summary>
    /// Bumped by an item change, by unload and at the start of each load, so only the latest load
    /// may set the image.
    /// </summary>
    long _generation;

    public SlidesRecentPreview()
    {
        _image = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        _placeholder = new FontIcon { Glyph = "\uE8A5", FontSize = 22, IsHitTestVisible = false };
        // The image is added after the placeholder, so it draws on top; the placeholder is
        // collapsed once a bitmap is set.
        Content = new Grid { Children = { _placeholder, _image } };
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }
    public RecentDeckItem? Item { get => (RecentDeckItem?)GetValue(ItemProperty); set => SetValue(ItemProperty, value); }
    static void OnItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        SlidesRecentPreview preview = (SlidesRecentPreview)sender;
        // The bump invalidates any in-flight load even when the control is not loaded; in that
        // case loading waits for OnLoaded.
        preview._generation++;
        preview._image.Source = null;
        preview._placeholder.Visibility = Visibility.Visible;
        if (preview.IsLoaded) _ = preview.LoadAsync();
    }
    private async void OnLoaded(object sender, RoutedEventArgs args) => await LoadAsync();
    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _generation++;
        _image.Source = null;
        _placeholder.Visibility = Visibility.Visible;
    }
    async Task LoadAsync()
    {
        // This bump also supersedes any load started earlier.
        long generation = ++_generation;
        RecentDeckItem? item = Item;
        if (item is null) return;
        BitmapImage? bitmap = null;
        if (item.ThumbnailPath is { Length: > 0 })
        {
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(item.ThumbnailPath);
                if (!Ready(generation, item)) return;
                using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
                if (!Ready(generation, item)) return;
                // The decode is capped at 428 pixels wide, and the height follows the image's
                // aspect ratio.
                bitmap = new BitmapImage { DecodePixelWidth = 428 };
                await bitmap.SetSourceAsync(stream);
            }
            catch (Exception) { bitmap = null; }
        }
        // Reached with a null bitmap when there is no path or the file read or decode failed,
        // which triggers the shell fallback.
        if (!Ready(generation, item)) return;
        if (bitmap is null)
        {
            try
            {
                // Null data means no shell thumbnail, so the placeholder stays.
                byte[]? data = await SlidesShellThumbnail.ReadAsync(item.Path);
                if (!Ready(generation, item) || data is null) return;
                InMemoryRandomAccessStream stream = new();
                try
                {
                    using (DataWriter writer = new(stream.GetOutputStreamAt(0)))
                    {
                        writer.WriteBytes(data);
                        // A short write abandons the load and keeps the placeholder; the finally
                        // still disposes the stream.
                        if (await writer.StoreAsync() != data.Length) return;
                    }
                    // Rewinds so the decoder reads the stream from its start.
                    stream.Seek(0);
                    bitmap = new BitmapImage { DecodePixelWidth = 428 };
                    await bitmap.SetSourceAsync(stream);
                }
                finally { stream.Dispose(); }
            }
            catch (Exception) { return; }
        }
        // Checked again because the decode itself awaited.
        if (!Ready(generation, item)) return;
        _image.Source = bitmap;
        _placeholder.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// A result applies only while the control is loaded, no newer load or reset has happened, and
    /// Item is the same instance.
    /// </summary>
    bool Ready(long generation, RecentDeckItem item) => IsLoaded && generation == _generation && ReferenceEquals(Item, item);
}
