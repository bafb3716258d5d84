using Microsoft.UI.Xaml;

namespace RALVALIA.App.Platform;

/// <summary>
/// Gives a window the application's icon in its title bar and on the taskbar.
/// </summary>
internal static class WindowIcon
{
    private static readonly string IconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "RALVALIA.ico");

    public static void Apply(Window window)
    {
        // Without the icon file the window keeps the system's default icon.
        if (File.Exists(IconPath))
        {
            window.AppWindow.SetIcon(IconPath);
        }
    }
}
