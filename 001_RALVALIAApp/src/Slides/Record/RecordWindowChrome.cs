/*
 * Switches a window between its own title bar and a tall, dark, content-extended title bar while
 * recording, using a caller-supplied drag region and actions element. SetRecording(true) saves the
 * existing title bar settings before changing them, and Restore puts them back. Size changes on
 * either element recompute the right margin that keeps the drag region clear of the caption
 * buttons and the actions. The captionInset callback receives the caption-button width in DIPs,
 * and 0 on restore. Dispose unhooks the handlers and restores.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Window = Microsoft.UI.Xaml.Window;
using Windows.UI;

namespace RALVALIA.App.Slides.Record;

/// <summary>While recording, extends the content into a tall custom title bar; afterwards restores the
/// window's own title bar.</summary>
internal sealed class RecordWindowChrome : IDisposable
{
    private readonly Window _window;
    private readonly FrameworkElement _dragRegion;
    private readonly FrameworkElement _actions;
    private readonly Action<double> _captionInset;
    /// <summary>
    /// Title bar settings captured when recording began. It is null when nothing needs restoring,
    /// including when the window already extended its content.
    /// </summary>
    private Kept? _kept;
    private bool _recording;
    private bool _disposed;

    public RecordWindowChrome(
        Window window,
        FrameworkElement dragRegion,
        FrameworkElement actions,
        Action<double> captionInset)
    {
        _window = window;
        _dragRegion = dragRegion;
        _actions = actions;
        _captionInset = captionInset;
        _dragRegion.SizeChanged += OnSizeChanged;
        _actions.SizeChanged += OnSizeChanged;
    }

    public void SetRecording(bool recording)
    {
        // Repeated calls with the same value, and any call after Dispose, change nothing.
        if (_disposed || recording == _recording)
        {
            return;
        }

        _recording = recording;
        var titleBar = _window.AppWindow.TitleBar;
        if (recording)
        {
            // A window that already extends its content keeps its own setup and nothing is saved,
            // so the later Restore leaves it alone. Otherwise the drag region becomes the title
            // bar.
            if (!_window.ExtendsContentIntoTitleBar)
            {
                _kept = new Kept(
                    titleBar.PreferredHeightOption,
                    titleBar.PreferredTheme,
                    titleBar.ButtonBackgroundColor,
                    titleBar.ButtonInactiveBackgroundColor);
                _window.ExtendsContentIntoTitleBar = true;
                titleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
                titleBar.PreferredTheme = Microsoft.UI.Windowing.TitleBarTheme.Dark;
                titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                _window.SetTitleBar(_dragRegion);
            }

            UpdateInsets();
        }
        else
        {
            Restore();
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs args) => UpdateInsets();

    private void UpdateInsets()
    {
        if (!_recording || _disposed)
        {
            return;
        }

        // RightInset is in physical pixels, and dividing by the rasterization scale gives DIPs.
        // Example: 276 px at scale 1.5 is 184 DIPs, and with a 120-wide actions element the drag
        // region's right margin becomes 184 + 120 + 32 = 336.
        double scale = _dragRegion.XamlRoot?.RasterizationScale ?? 1;
        double rightDips = _window.AppWindow.TitleBar.RightInset / scale;
        _captionInset(rightDips);
        _dragRegion.Margin = new Thickness(
            0,
            0,
            rightDips + _actions.ActualWidth + 32,
            0);
    }

    private void Restore()
    {
        if (_kept is not { } kept)
        {
            return;
        }

        // Clearing _kept first makes a second Restore a no-op.
        _kept = null;
        var titleBar = _window.AppWindow.TitleBar;
        _window.SetTitleBar(null);
        titleBar.PreferredHeightOption = kept.Height;
        titleBar.PreferredTheme = kept.Theme;
        titleBar.ButtonBackgroundColor = kept.ButtonBackground;
        titleBar.ButtonInactiveBackgroundColor = kept.InactiveBackground;
        _window.ExtendsContentIntoTitleBar = false;
        _captionInset(0);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _dragRegion.SizeChanged -= OnSizeChanged;
        _actions.SizeChanged -= OnSizeChanged;
        // A COMException thrown while restoring is swallowed so it does not escape Dispose.
        try
        {
            Restore();
        }
        catch (COMException)
        {
        }
    }

    private sealed record Kept(
        Microsoft.UI.Windowing.TitleBarHeightOption Height,
        Microsoft.UI.Windowing.TitleBarTheme Theme,
        Color? ButtonBackground,
        Color? InactiveBackground);
}
