using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.Presentation;

/// <summary>
/// The arithmetic behind fitting a prompt's buttons on one line. It is kept
/// out of the window so it can be tested without one.
/// </summary>
public static class DialogButtonFit
{
    /// <summary>
    /// A prompt's own margin, on each side.
    /// </summary>
    public const double DialogPadding = 24;

    /// <summary>Horizontal gap between buttons.</summary>
    public const double ButtonSpacing = 8;

    /// <summary>
    /// Padding and border that a button adds around its text.
    /// </summary>
    public const double ButtonChrome = 26;

    /// <summary>The window's border, both sides together.</summary>
    public const double DialogBorder = 2;

    /// <summary>
    /// Headroom added to each button so that rounding in the measured text
    /// does not leave a label an ellipsis away from fitting.
    /// </summary>
    public const double Slack = 6;

    /// <summary>
    /// The width at which every action on a prompt fits one line, each as
    /// wide as the widest action's words.
    /// </summary>
    /// <param name="wordWidths">
    /// Natural width of each action's text at the dialog's type size,
    /// measured the way the window draws it.
    /// </param>
    /// <remarks>
    /// 0 when there is nothing to fit: no actions, or no usable width among
    /// them. The caller must read that as "leave the authored bounds alone".
    /// </remarks>
    public static double WidthFor(IReadOnlyCollection<double> wordWidths)
    {
        // A null collection throws here; an empty one returns 0 further down.
        ArgumentNullException.ThrowIfNull(wordWidths);

        // A zero, a negative, an infinity or NaN (an action still unmeasured)
        // would land in Math.Ceiling below and hand the window a minimum of
        // Infinity or NaN. Such widths are left out.
        var widths = wordWidths.Where(static width => double.IsFinite(width) && width > 0).ToList();
        // Example: widths {50, 80} give cells 2 and longest 80+26+6 = 112, so row = 2*112 + 8 + 48
        // = 280, and the result is 282.
        if (widths.Count == 0)
        {
            // No width would take: zero means "did not apply", not
            // "can be that small".
            return 0;
        }

        // Room for at least two buttons.
        int cells = Math.Max(2, widths.Count);

        // Every button takes the widest label's width, so the labels in a row line up evenly.
        double longest = widths.Max() + ButtonChrome + Slack;
        // One gap fewer than the cells, plus the padding on both sides. A lone action is still
        // sized for two cells.
        double row = (cells * longest) + ((cells - 1) * ButtonSpacing) + (DialogPadding * 2);
        // Rounding up keeps a fractional width from being cut back to a smaller whole pixel.
        return Math.Ceiling(row + DialogBorder);
    }

    /// <summary>
    /// Raises the bounds to <paramref name="needed"/> (capped by
    /// <paramref name="available"/> when that is positive and finite) and
    /// leaves them as they are when there is nothing to fit (0 or not finite).
    /// </summary>
    /// <remarks>
    /// Raising the Max too is the point: the row must not hide its strongest
    /// action past the window's edge.
    /// </remarks>
    public static (double Min, double Max) Bounds(double needed, double available, double currentMin, double currentMax)
    {
        // This matches the 0 that WidthFor returns for "nothing to fit", and it also covers NaN
        // and infinities.
        if (needed <= 0 || !double.IsFinite(needed))
        {
            return (currentMin, currentMax);
        }

        // An unusable available width places no cap, so the needed width is used as it is.
        var floor = double.IsFinite(available) && available > 0 ? available : needed;
        var size = Math.Min(needed, floor);
        // Bounds only rise and never shrink, so a larger authored Min or Max is kept. For example,
        // needed 300 with available 250 gives a size of 250.
        return (Math.Max(currentMin, size), Math.Max(currentMax, size));
    }
}
