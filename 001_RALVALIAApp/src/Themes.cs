using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;

namespace RALVALIA.App;

internal static class Themes
{
    /// <summary>The WinUI element theme for a app-level choice. Anything other than Light or Dark
    /// follows Windows.</summary>
    public static ElementTheme ElementThemeOf(ThemeChoice theme) => theme switch
    {
        ThemeChoice.Light => ElementTheme.Light,
        ThemeChoice.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>The window's system caption follows the in-app theme, or Windows where there is none.</summary>
    public static TitleBarTheme TitleBarThemeOf(ThemeChoice theme) => theme switch
    {
        ThemeChoice.Light => TitleBarTheme.Light,
        ThemeChoice.Dark => TitleBarTheme.Dark,
        _ => TitleBarTheme.UseDefaultAppMode,
    };

    /// <summary>
    /// Info, and any kind not listed, shows as an informational bar.
    /// </summary>
    public static InfoBarSeverity SeverityOf(NoticeKind kind) => kind switch
    {
        NoticeKind.Error => InfoBarSeverity.Error,
        NoticeKind.Warning => InfoBarSeverity.Warning,
        NoticeKind.Success => InfoBarSeverity.Success,
        _ => InfoBarSeverity.Informational,
    };
}
