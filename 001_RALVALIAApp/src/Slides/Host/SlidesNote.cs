/*
 * Opens a small note window and returns a task that completes on close. OK closes the window, and
 * any close completes the task once.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using Windows.Graphics;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// A small note window with an OK button; the task completes when it is closed.
/// </summary>
internal static class SlidesNote
{
    public static Task ShowAsync(string title, string body, Action<Window>? opened = null)
    {
        var done = new TaskCompletionSource();
        var ok = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        var message = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var heading = new TextBlock { Text = title, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] };
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 16 };
        panel.Children.Add(heading);
        panel.Children.Add(message);
        panel.Children.Add(ok);

        var window = new Window { Title = title, Content = panel };
        WindowIcon.Apply(window);
        window.AppWindow.Resize(new SizeInt32(520, 320));
        ok.Click += (_, _) => window.Close();
        // TrySetResult lets a title-bar close and an OK click share one completion without
        // throwing.
        window.Closed += (_, _) => done.TrySetResult();
        // Runs before Activate, so the caller can configure the window before it appears.
        opened?.Invoke(window);
        window.Activate();
        return done.Task;
    }
}
