/*
 * Lays out the review page and adapts its items for binding. DoneTilePanel measures each tile at
 * its natural width, asks DoneTileLayouts.Choose for a row, grid or column layout, and then
 * measures again at the chosen cell width. Arrange uses the Layout stored by the last measure, so
 * the two must agree. DoneProLinePanel puts its children on one line or stacks them. The item
 * classes add spoken names and automation ids, and DoneNative shows a window topmost without
 * taking focus.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Done;
using Windows.Foundation;

namespace RALVALIA.App.Done;

/// <summary>Lays the result tiles out in one row, rows of two, or one column, whichever fits first.</summary>
public sealed class DoneTilePanel : Panel
{
    /// <summary>
    /// Layout is replaced on every measure, and Arrange reads the last value through Columns.
    /// </summary>
    public DoneTileLayout Layout { get; private set; } = DoneTileLayout.Row;

    protected override Size MeasureOverride(Size availableSize)
    {
        var widths = new List<double>();
        foreach (var child in Children)
        {
            // The first pass uses infinite space so each tile reports its natural width for the
            // layout choice.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            widths.Add(child.DesiredSize.Width);
        }
        Layout = DoneTileLayouts.Choose(widths, availableSize.Width);
        var columns = Columns;
        // Unbounded width falls back to the tiles side by side. For example, tiles of 100, 120 and
        // 90 need 310 plus two spacings.
        var width = double.IsInfinity(availableSize.Width) ? widths.Sum() + DoneTileLayouts.Spacing * Math.Max(0, widths.Count - 1) : availableSize.Width;
        // The cell width is the width left after the gaps between columns, divided equally. For
        // example, 400 wide in the grid gives (400 − Spacing) / 2 per tile.
        var cell = (width - DoneTileLayouts.Spacing * (columns - 1)) / columns;
        double height = 0, rowHeight = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(cell, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the last child. For example, five tiles in the
            // grid make rows {0,1}, {2,3} and {4}, and every row after the first adds one spacing.
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                height += rowHeight + (height > 0 ? DoneTileLayouts.Spacing : 0);
                rowHeight = 0;
            }
        }
        // An empty panel asks for no width.
        return new Size(Children.Count == 0 ? 0 : width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns;
        // The cell is computed the same way as in measure, so tiles land in the cells they were
        // measured for.
        var cell = (finalSize.Width - DoneTileLayouts.Spacing * (columns - 1)) / columns;
        double y = 0;
        for (var start = 0; start < Children.Count; start += columns)
        {
            // A short last row keeps the full cell width, so its tiles don't stretch.
            var row = Children.Skip(start).Take(columns).ToList();
            // Every tile in a row gets the height of the row's tallest tile.
            var rowHeight = row.Max(child => child.DesiredSize.Height);
            for (var i = 0; i < row.Count; i++)
            {
                row[i].Arrange(new Rect(i * (cell + DoneTileLayouts.Spacing), y, cell, rowHeight));
            }
            y += rowHeight + DoneTileLayouts.Spacing;
        }
        return finalSize;
    }

    /// <summary>
    /// Row uses one column per child, and at least one, so an empty panel never divides by zero.
    /// </summary>
    private int Columns => Layout switch
    {
        DoneTileLayout.Row => Math.Max(1, Children.Count),
        DoneTileLayout.Grid => 2,
        _ => 1,
    };
}

/// <summary>The learned line and the details toggle: side by side when they fit, stacked otherwise.</summary>
public sealed class DoneProLinePanel : Panel
{
    private const double Spacing = 8;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0, stacked = 0;
        foreach (var child in Children)
        {
            // Each child is measured against the whole available size.
            child.Measure(availableSize);
            width += child.DesiredSize.Width + (width > 0 ? Spacing : 0);
            height = Math.Max(height, child.DesiredSize.Height);
            stacked += child.DesiredSize.Height + (stacked > 0 ? Spacing : 0);
        }
        // The children go side by side only when they fit. For example, 120 and 80 wide need 208
        // including spacing, so in 200 they stack, and the height becomes the sum plus 8.
        return width <= availableSize.Width ? new Size(width, height) : new Size(availableSize.Width, stacked);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arrange recomputes the fit from the desired widths with the same spacing rule as
        // measure.
        var oneLine = Children.Sum(child => child.DesiredSize.Width) + Spacing * Math.Max(0, Children.Count - 1) <= finalSize.Width;
        double x = 0, y = 0;
        foreach (var child in Children)
        {
            if (oneLine)
            {
                // On one line, each child keeps its own size and is centred vertically.
                child.Arrange(new Rect(x, (finalSize.Height - child.DesiredSize.Height) / 2, child.DesiredSize.Width, child.DesiredSize.Height));
                x += child.DesiredSize.Width + Spacing;
            }
            else
            {
                // Stacked children take the full width.
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height + Spacing;
            }
        }
        return finalSize;
    }
}

/// <summary>One result tile as the page binds it.</summary>
public sealed class DoneTileItem
{
    private DoneTileItem(DoneTile tile, int index, double minWidth)
    {
        Tile = tile;
        MinWidth = minWidth;
        // Index 2 gives "doneTile2". The invariant culture keeps the digits the same in every
        // locale.
        AutomationId = "doneTile" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public DoneTile Tile { get; }
    public double MinWidth { get; }
    public string AutomationId { get; }
    /// <summary>
    /// The detail is appended after a comma only when the tile has one.
    /// </summary>
    public string SpokenName => Tile.Detail is null ? $"{Tile.Label}: {Tile.Value}" : $"{Tile.Label}: {Tile.Value}, {Tile.Detail}";
    public bool HasDetail => Tile.Detail is not null;

    public static DoneTileItem Of(DoneTile tile, int index, double minWidth) => new(tile, index, minWidth);
}

/// <summary>One row of the score's calculation.</summary>
public sealed class DoneRowItem(DoneRow row)
{
    public DoneRow Row { get; } = row;
    public string SpokenName => $"{Row.Label}: {Row.Value}";
}

/// <summary>One measured row.</summary>
public sealed class DoneMeasuredItem(DoneMeasuredRow row)
{
    public DoneMeasuredRow Row { get; } = row;
    public string SpokenName => $"{Row.Label}: {Row.Value}";
}

/// <summary>Showing the review in front without taking the keyboard from another app.</summary>
internal static class DoneNative
{
    private const int SwShowNoActivate = 4;
    /// <summary>
    /// -1 is the Win32 HWND_TOPMOST value for the insert-after argument.
    /// </summary>
    private static readonly nint HwndTopmost = -1;
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010, SwpShowWindow = 0x0040;

    /// <summary>Whether the foreground window belongs to this process.</summary>
    public static bool ProcessIsForeground()
    {
        var foreground = GetForegroundWindow();
        // No foreground window, or a failed thread lookup, gives false.
        return foreground != 0 && GetWindowThreadProcessId(foreground, out var process) != 0 && process == (uint)Environment.ProcessId;
    }

    public static void ShowInFrontWithoutActivating(nint hwnd)
    {
        ShowWindow(hwnd, SwShowNoActivate);
        // With no move and no size, SetWindowPos only raises the window to topmost and shows it,
        // without activating it.
        SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
}
