/*
 * Places children in rows that wrap. MeasureOverride adds each child's width and spacing to the
 * current row, and starts a new row when the next child would go past the available width. It
 * returns the widest row and the total height. ArrangeOverride uses the same wrap test on the
 * final width and the DesiredSize values from measure, so both passes must keep the same rules.
 * Collapsed or zero-width children take no space and add no spacing.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace RALVALIA.App.Editor;

/// <summary>
/// Lays its children out left to right, wrapping onto a new row when there is
/// no room.
/// </summary>
public sealed class MetaFlowPanel : Panel
{
    /// <summary>The gaps between the pieces of a row, and between rows.</summary>
    public double HorizontalSpacing { get; set; } = 6;
    /// <summary>
    /// Added only between rows, never after the last row.
    /// </summary>
    public double VerticalSpacing { get; set; } = 3;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite width becomes MaxValue, so rows never wrap and Math.Min still gets a finite
        // cap.
        double width = double.IsInfinity(availableSize.Width)
            ? double.MaxValue : availableSize.Width;
        double rowWidth = 0, rowHeight = 0, totalHeight = 0, widest = 0;
        bool haveRow = false;
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(width, double.PositiveInfinity));
            Size size = child.DesiredSize;
            if (child.Visibility == Visibility.Collapsed || size.Width <= 0)
                continue;
            double childWidth = Math.Min(size.Width, width);
            // haveRow keeps an empty row from being closed. Example: width 100 and children 60
            // wide give 60+6+60=126, so the second child wraps.
            if (haveRow && rowWidth + HorizontalSpacing + childWidth > width)
            {
                totalHeight += rowHeight + VerticalSpacing;
                widest = Math.Max(widest, rowWidth);
                rowWidth = rowHeight = 0;
                haveRow = false;
            }
            rowWidth = haveRow ? rowWidth + HorizontalSpacing + childWidth : childWidth;
            rowHeight = Math.Max(rowHeight, size.Height);
            haveRow = true;
        }
        if (haveRow) { totalHeight += rowHeight; widest = Math.Max(widest, rowWidth); }
        return new Size(widest, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        bool haveRow = false;
        foreach (UIElement child in Children)
        {
            Size size = child.DesiredSize;
            if (child.Visibility == Visibility.Collapsed || size.Width <= 0)
            {
                // Skipped children still get arranged, at an empty rect, so they take no space.
                child.Arrange(new Rect());
                continue;
            }
            // A child wider than the panel is given only the panel's width.
            double childWidth = Math.Min(size.Width, finalSize.Width);
            if (haveRow && x + HorizontalSpacing + childWidth > finalSize.Width)
            {
                y += rowHeight + VerticalSpacing;
                x = 0;
                rowHeight = 0;
                haveRow = false;
            }
            if (haveRow) x += HorizontalSpacing;
            child.Arrange(new Rect(x, y, childWidth, size.Height));
            x += childWidth;
            rowHeight = Math.Max(rowHeight, size.Height);
            haveRow = true;
        }
        return finalSize;
    }
}
