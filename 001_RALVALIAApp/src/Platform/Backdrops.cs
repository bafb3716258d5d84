/*
 * Chooses how the window behind the app is painted: Mica when the system supports it, otherwise a
 * solid brush set as the background of the root element. The fallback colour comes from
 * WindowsBuildRules for the current dark or light theme and high-contrast state, or from the app's
 * page background resource. Paint runs once and again on every theme change of that root.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using RALVALIA.Presentation;
using WinRT;
using WinRT.Interop;

namespace RALVALIA.App.Platform;

/// <summary>
/// Mica where the system supports it; otherwise a flat page colour painted beneath the
/// window's content, which follows theme changes and high contrast.
/// </summary>
internal static class Backdrops
{
    /// <summary>
    /// Lazy runs the support check once per process, on the first Apply call.
    /// </summary>
    private static readonly Lazy<bool> MicaSupported = new(() => MicaController.IsSupported());

    /// <summary>
    /// Sets Mica when supported; otherwise paints the root's background unless it already
    /// has one, and repaints it whenever the root's theme changes.
    /// </summary>
    public static void Apply(Window window)
    {
        if (MicaSupported.Value)
        {
            window.SystemBackdrop = new MicaBackdrop();
            return;
        }
        if (window.Content is not FrameworkElement content)
        {
            return;
        }
        // A UserControl that wraps a Panel has that Panel painted instead of the control itself.
        FrameworkElement root = content is UserControl user && user.Content is Panel shell ? shell : content;
        // An existing background is left alone and never repainted.
        if (OwnBackground(root) is not null)
        {
            return;
        }
        Paint(root);
        // The handler is never removed, so it keeps the root's brush in step with its theme for as
        // long as the element lives.
        root.ActualThemeChanged += (_, _) => Paint(root);
    }

    /// <summary>
    /// A root that is neither a Panel nor a Control counts as already having a background, so Apply
    /// paints nothing for it.
    /// </summary>
    private static Brush? OwnBackground(FrameworkElement root)
        => root is Panel panel ? panel.Background : root is Control control ? control.Background : new SolidColorBrush(Colors.Transparent);

    private static void Paint(FrameworkElement root)
    {
        uint? argb = WindowsBuildRules.MicaFallbackArgb(
            false,
            root.ActualTheme == ElementTheme.Dark,
            HighContrast());
        // The packed value is split by shifts, e.g. 0xFF202020 gives A=0xFF, R=0x20, G=0x20,
        // B=0x20; a null value falls back to the resource brush, or to no brush when it is
        // missing.
        Brush? brush = argb is { } packed
            ? new SolidColorBrush(ColorHelper.FromArgb(
                (byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed))
            : Application.Current.Resources.TryGetValue("ApplicationPageBackgroundThemeBrush", out var value)
                ? value as Brush
                : null;
        if (root is Panel panel)
        {
            panel.Background = brush;
        }
        else if (root is Control control)
        {
            control.Background = brush;
        }
    }

    internal static bool HighContrast()
    {
        try
        {
            return new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
        }
        catch (Exception failure) when (
            failure is System.Runtime.InteropServices.COMException
            or InvalidOperationException or UnauthorizedAccessException
            or ArgumentException or InvalidCastException)
        {
            // Only the listed exception types read as "not high contrast"; any other exception
            // propagates.
            return false;
        }
    }
}
