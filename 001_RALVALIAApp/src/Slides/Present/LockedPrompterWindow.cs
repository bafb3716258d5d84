using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RALVALIA.App.Platform;
using Windows.Graphics;

namespace RALVALIA.App.Slides.Present;

/// <summary>
/// The locked Prompter offer: a borderless window owned by the main window and placed top-centred in its
/// work area. It is hidden from screen capture and the task switchers, and refuses the system close until
/// it is dismissed in code.
/// </summary>
internal sealed class LockedPrompterWindow : Window
{
    /// <summary>
    /// -8 is GWL_HWNDPARENT. With this index, SetWindowLongPtr sets the owner, not the parent.
    /// </summary>
    private const int GwlHwndParent = -8;

    private bool _dismissing;
    private RectInt32? _bounds;

    public LockedPrompterWindow(Window owner, System.Action showPlans)
    {
        Title = "RALVALIA Prompter";
        // This cast relies on the window's presenter being an OverlappedPresenter.
        var presenter = (OverlappedPresenter)AppWindow.Presenter;
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = presenter.IsMinimizable = presenter.IsMaximizable = false;
        AppWindow.IsShownInSwitchers = false;
        // Owned by the main window, so it stays above it.
        SetWindowLongPtr(NativeWindow.Handle(this),
            GwlHwndParent, NativeWindow.Handle(owner));
        // Hidden from capture, so recordings and shares of the screen do not include the offer.
        NativeWindow.SetHiddenFromCapture(this, true);
        // The system close (Alt+F4 / taskbar Close) is refused outright; only Dismiss closes it.
        AppWindow.Closing += (_, e) => e.Cancel = !_dismissing;

        var copper = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 163, 61));
        var root = new Grid
        {
            RequestedTheme = ElementTheme.Dark,
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 19, 18, 17)),
        };
        // The image is right-aligned and ignores hit testing, so clicks reach the button row laid
        // over it.
        var sample = new Image
        {
            Source = new BitmapImage(new System.Uri("ms-appx:///Assets/PrompterOfferSample.png")),
            HorizontalAlignment = HorizontalAlignment.Right,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
        };
        // The sample image is decorative, so it is kept out of the control and content views of
        // the automation tree.
        AutomationProperties.SetAccessibilityView(sample, AccessibilityView.Raw);
        root.Children.Add(sample);
        var row = new Grid { Padding = new(18, 0, 18, 0), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        var subtitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        subtitle.Children.Add(new TextBlock { Text = "Prompter", FontSize = 16, FontWeight = FontWeights.SemiBold });
        subtitle.Children.Add(new TextBlock
        {
            Text = "Pro only",
            Foreground = copper,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
        });
        title.Children.Add(subtitle);
        title.Children.Add(new TextBlock
        { Text = "Your script follows your voice.", FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap });
        row.Children.Add(title);
        var plans = new Button
        {
            Content = "Get Pro",
            Foreground = new SolidColorBrush(Colors.Black),
            Background = copper,
            MinHeight = 36,
            Padding = new(15, 3, 15, 3),
            CornerRadius = new(18),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(plans, "SlidesPrompterGetPro");
        AutomationProperties.SetHelpText(plans, "View RALVALIA Pro plans");
        plans.Click += (_, _) => showPlans();
        Grid.SetColumn(plans, 1);
        row.Children.Add(plans);
        root.Children.Add(row);
        Content = root;
    }

    /// <summary>484 x 88 at the given scale, top-centred in the work area and no wider than it less a
    /// scaled 16-pixel margin. Moves only when the bounds change.</summary>
    internal RectInt32 Place(RectInt32 work, double scale)
    {
        // For example, at scale 1.5 the width is 726, but in a 600-wide work area it is capped at
        // 600 - 24 = 576. Max(1, ...) keeps the width positive in a tiny work area.
        var width = System.Math.Min((int)System.Math.Round(484 * scale), System.Math.Max(1, work.Width - (int)System.Math.Round(16 * scale)));
        var bounds = new RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y,
            width,
            (int)System.Math.Round(88 * scale));
        // Comparing against the last bounds avoids a MoveAndResize on every call. A null _bounds
        // always differs, so the first call moves the window.
        if (!_bounds.Equals(bounds)) { _bounds = bounds; AppWindow.MoveAndResize(bounds); }
        // Keep the offer shown, without taking activation.
        if (!AppWindow.IsVisible) AppWindow.Show(false);
        return bounds;
    }

    internal void Dismiss()
    {
        // This must be set before Close, or the Closing handler cancels the close.
        _dismissing = true;
        Close();
    }

    // Sets the window's owner (GWL_HWNDPARENT).
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
}
