/*
 * Shows the results of the setup checks held by a RepairKitModel: a status line, one row per item
 * with an optional fix button, and a button that runs every check again. The model's Changed event
 * drives Render, which rebuilds the rows from nothing, and the settings' Changed event drives
 * Apply, which sets capture hiding and theme. Both handlers are removed when the window closes.
 * Show brings the window forward and starts a fresh check each time.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Core.Readiness;
using RALVALIA.Core.Settings;
using Windows.Graphics;

namespace RALVALIA.App.Repair;

/// <summary>
/// Answers why talk does not work, and fixes what it can.
/// </summary>
internal sealed class RepairKitWindow : Window
{
    private readonly RepairKitModel _model;
    private readonly SettingsStore _settings;

    private readonly StackPanel _root;
    private readonly TextBlock _status;
    private readonly StackPanel _items;
    private readonly Button _check;

    public RepairKitWindow(RepairKitModel model, SettingsStore settings)
    {
        _model = model;
        _settings = settings;

        Title = "Check My Setup";
        WindowIcon.Apply(this);

        _root = new StackPanel { Spacing = 12, Padding = new Thickness(20) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _items = new StackPanel { Spacing = 12 };
        _check = new Button { Content = "Check Again", HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(_check, "Check Again");
        AutomationProperties.SetHelpText(_check, "Runs every check again.");
        _check.Click += async (_, _) => await model.CheckAllAsync();

        _root.Children.Add(_status);
        _root.Children.Add(_items);
        _root.Children.Add(_check);
        Content = new ScrollViewer { Content = _root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Backdrops.Apply(this);

        // The model outlives this window, so these handlers must be removed on close or a closed
        // window would keep being rendered into.
        _model.Changed += Render;
        _settings.Changed += Apply;
        Closed += (_, _) =>
        {
            _model.Changed -= Render;
            _settings.Changed -= Apply;
        };

        // Sizes are given in unscaled units and multiplied by the display scale; at a scale of 1.5
        // the window opens at 720 by 480 pixels.
        var scale = NativeWindow.Scale(this);
        AppWindow.Resize(new SizeInt32((int)(480 * scale), (int)(320 * scale)));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(420 * scale);
            presenter.PreferredMinimumHeight = (int)(200 * scale);
        }
        // Centres the window in the work area, which leaves out the taskbar; with a work area 1920
        // wide starting at X 0 and a window 720 wide, X becomes 600.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Move(new PointInt32(
            area.X + (area.Width - AppWindow.Size.Width) / 2,
            area.Y + (area.Height - AppWindow.Size.Height) / 2));

        // Both run once here because the events only report later changes.
        Apply(settings.Current);
        Render();
    }

    public void Show()
    {
        Activate();
        // Not awaited, so the window appears at once; results arrive through the model's Changed
        // event.
        _ = _model.CheckAllAsync();
    }

    private void Apply(AppSettings settings)
    {
        NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);
        _root.RequestedTheme = Themes.ElementThemeOf(settings.Theme);
        AppWindow.TitleBar.PreferredTheme = Themes.TitleBarThemeOf(settings.Theme);
    }

    private void Render()
    {
        _status.Text = _model.Status ?? "";
        _status.Visibility = _model.Status is null ? Visibility.Collapsed : Visibility.Visible;

        // While a check runs, or before the first one, the list stays empty and only the status
        // shows.
        _items.Children.Clear();
        if (_model.HasChecked && !_model.IsChecking)
        {
            foreach (var item in _model.Items)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                row.Children.Add(new TextBlock { Text = item.Sentence, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

                // Rows need both a fix and a button title to get a button; otherwise only the
                // sentence is shown.
                if (item.Fix is { } fix && item.ButtonTitle is { } title)
                {
                    var button = new Button { Content = title, IsEnabled = _model.CanCheck, VerticalAlignment = VerticalAlignment.Center };
                    AutomationProperties.SetName(button, title);
                    AutomationProperties.SetHelpText(button, "Runs this fix, then checks again.");
                    Grid.SetColumn(button, 1);
                    button.Click += async (_, _) => await _model.FixAsync(item);
                    row.Children.Add(button);
                }

                _items.Children.Add(row);
            }
        }

        _check.IsEnabled = _model.CanCheck;
    }
}
