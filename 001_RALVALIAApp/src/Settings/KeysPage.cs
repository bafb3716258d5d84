using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Presentation;
using Windows.System;
using Windows.UI.Core;

namespace RALVALIA.App.Settings;

/// <summary>
/// The Keys section: one recorder per system-wide shortcut. Clicking a recorder records the next
/// shortcut typed into it; Esc cancels and Delete clears, as the recorder's help says.
/// </summary>
public sealed class KeysPage : UserControl
{
    /// <summary>
    /// Null only when no host was given; rows and their handlers are built only after it is set.
    /// </summary>
    private readonly GlobalShortcutsViewModel? _viewModel;

    public KeysPage(IShortcutHost? host)
    {
        var panel = new StackPanel { Spacing = 16, Padding = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Keys", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        Content = panel;
        if (host is null)
        {
            panel.Children.Add(new TextBlock { Text = "System-wide shortcuts aren’t available.", TextWrapping = TextWrapping.Wrap });
            return;
        }
        _viewModel = host.CreateViewModel();
        panel.Children.Add(new TextBlock { Text = ShortcutRecorderInput.RecorderHelp, TextWrapping = TextWrapping.Wrap });
        foreach (var row in _viewModel.Rows)
        {
            panel.Children.Add(RowView(row));
        }
        // Refresh runs after every row view has subscribed to PropertyChanged, so its first update
        // reaches all of them.
        _viewModel.Refresh();
        // Leaving the page ends any recording still in progress, so no recording outlives the
        // page.
        Unloaded += (_, _) => EndRecording();
    }

    /// <summary>Ends a recording in progress, if any.</summary>
    public void EndRecording() => _viewModel?.EndRecording();

    private StackPanel RowView(ShortcutRow row)
    {
        var view = new StackPanel { Spacing = 4 };
        view.Children.Add(new TextBlock { Text = row.Title });
        view.Children.Add(new TextBlock { Text = row.Help, TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
        var recorder = new Button { MinWidth = 160 };
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        void Show()
        {
            recorder.Content = row.RecorderText;
            AutomationProperties.SetName(recorder, ShortcutRecorderInput.RecorderName(row.Title, row.RecorderText));
            line.Text = row.Line;
            // An empty line is collapsed so it leaves no gap under the recorder.
            line.Visibility = row.Line.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        row.PropertyChanged += (_, _) => Show();
        // The null-forgiving operator holds here: this row exists only because the constructor set
        // the view model.
        recorder.Click += (_, _) => _viewModel!.BeginRecording(row.Action);
        recorder.PreviewKeyDown += (_, e) => OnRecorderKey(row, e);
        view.Children.Add(recorder);
        view.Children.Add(line);
        Show();
        return view;
    }

    private void OnRecorderKey(ShortcutRow row, KeyRoutedEventArgs e)
    {
        var key = (uint)e.Key;
        // A modifier on its own is part of a shortcut still being typed.
        if (ShortcutRecorderInput.IsModifierKey(key)) return;
        var modifiers = ShortcutRecorderInput.Modifiers(
            IsDown(VirtualKey.Control), IsDown(VirtualKey.Menu), IsDown(VirtualKey.Shift),
            IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows));
        // Handled follows the view model's answer, so a key it does not take keeps its normal
        // effect on the button.
        e.Handled = _viewModel!.Key(row.Action, key, modifiers, Shell.GlobalHotkeys.CharacterOf(key));
    }

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
