/*
 * Maps the owner display's work area into the owner's XAML coordinates, and places a toolbar menu
 * inside that area. Place takes the area from VisibleBounds as its display bounds.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.App.Slides.Controls;

/// <summary>The work area of the owner's display, in the owner's XAML coordinates.</summary>
internal static partial class SlidesMenuWorkArea
{
    public static RectValue VisibleBounds(Window owner, XamlRoot root, RectValue? anchor)
    {
        // Guards a zero scale, which would divide into infinity.
        var scale = root.RasterizationScale > 0 ? root.RasterizationScale : 1;
        var area = DisplayArea.GetFromWindowId(owner.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var origin = new NativePoint();
        // Mapping client point (0,0) to the screen gives the client origin, so subtracting it
        // makes the area client-relative; with area X 0, origin X 100 and scale 1.5, X is about
        // -66.7.
        ClientToScreen(NativeWindow.Handle(owner), ref origin);
        return new RectValue
        {
            X = (area.X - origin.X) / scale,
            Y = (area.Y - origin.Y) / scale,
            Width = area.Width / scale,
            Height = area.Height / scale,
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ClientToScreen(nint window, ref NativePoint point);
}

/// <summary>Where a toolbar menu opens: beside its anchor, inside the visible area.</summary>
internal static class SlidesToolbarMenuPlacement
{
    public sealed record Result(RectValue Bounds, bool Upward);

    public static Result Place(RectValue? anchor, double width, double height, RectValue display, bool opensUpward)
    {
        // Without an anchor, the menu opens at the display's top-left corner from a zero-sized
        // point.
        var at = anchor ?? new RectValue { X = display.X, Y = display.Y };
        width = Math.Min(width, display.Width);
        var below = display.Y + display.Height - (at.Y + at.Height);
        var above = at.Y - display.Y;
        // The preferred side is kept unless the menu fits only on the other one.
        var upward = opensUpward ? height <= above || above >= below : height > below && above > below;
        // Height is cut to the chosen side's space, never below zero.
        height = Math.Min(height, Math.Max(0, upward ? above : below));
        // Math.Max keeps the upper clamp bound from falling below display.X.
        var x = Math.Clamp(at.X, display.X, Math.Max(display.X, display.X + display.Width - width));
        var y = upward ? at.Y - height : at.Y + at.Height;
        return new Result(new RectValue { X = x, Y = y, Width = width, Height = height }, upward);
    }
}
