using System;
using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// The full-screen prompter's block geometry and its admission rule, as functions of their
/// inputs and nothing else: no pane, no window, no clock.
/// </summary>
public static class FullScreenBlock
{
    /// <summary>
    /// What the stage reserves for its own words. It reserves nothing while the pane is switched
    /// off or the strip has no finite, positive height. Otherwise it reserves the whole strip.
    /// </summary>
    public static double RegionHeight(bool visible, double strip)
        => visible && double.IsFinite(strip) && strip > 0 ? strip : 0;

    /// <summary>
    /// The block's height below a strip, with its gap and the reserved region.
    /// </summary>
    public static double BlockHeight(double strip, double gap, double region) => FarGeometry.PanelHeight(strip, gap, region);

    /// <summary>
    /// Whether a continuing row is shown. It needs a height of its own and no reserved region.
    /// </summary>
    public static bool ShowsContinuation(double continuationHeight, double regionHeight) => continuationHeight > 0 && regionHeight <= 0;

    /// <summary>
    /// The block with its reading layout. Returns null when the strip is not usable or no reading
    /// layout fits.
    /// </summary>
    public static FullScreenBlockLayout? Place(double width, double height, double safeTop, double readingWidth, double sourcePointSize, double strip, double pitch, double inset, int readingSlot, double region, double gap = 10, double requestedPointSize = 0)
    {
        // A strip that is not finite or not positive gives no layout, before the reading layout is
        // even tried.
        if (!double.IsFinite(strip) || strip <= 0) return null;
        // A missing, negative or non-finite region counts as none, which also leaves the
        // continuation free to show.
        var usableRegion = double.IsFinite(region) && region > 0 ? region : 0;
        var blockHeight = BlockHeight(strip, gap, usableRegion);
        // Any input the reading layout cannot use makes the whole block null.
        if (FullScreenReading.Make(width, height, safeTop, readingWidth, sourcePointSize, blockHeight, pitch, inset, readingSlot, requestedPointSize) is not { } reading) return null;
        // The continuation's own row, counted down from the stage top at the captions' scale.
        var continuationTop = usableRegion > 0 ? reading.StageTop + (strip + gap) * reading.Scale : 0;
        return new FullScreenBlockLayout(reading, blockHeight, continuationTop, usableRegion, ShowsContinuation(reading.ContinuationHeight, usableRegion));
    }
}

/// <summary>
/// The scale, stage top, continuation top and height, and effective point size of a
/// full-screen reading.
/// </summary>
public readonly record struct FullScreenReadingLayout(
    double Scale,
    double StageTop,
    double ContinuationTop,
    double ContinuationHeight,
    double EffectivePointSize)
{
    /// <summary>The stage's own height in unscaled source units: stage top to continuation top, over the scale.</summary>
    public double ViewportHeight => (ContinuationTop - StageTop) / Scale;
}

/// <summary>
/// The full-screen pane's geometry, as functions of their inputs and nothing else.
/// </summary>
public static class FullScreenReading
{
    /// <summary>
    /// The recommended text size that the default sizes are scaled against.
    /// </summary>
    public const double RecommendedTextSize = 26;

    /// <summary>
    /// The fraction of the reader's width that a reading window may take at most.
    /// </summary>
    public const double StripWidthFraction = PocketStageLayout.ReadingFraction;

    /// <summary>
    /// The inset on either side of the reading column.
    /// </summary>
    public const double ReadingColumnInset = 24;

    /// <summary>
    /// Half the reader's width at most, and never wider than the measured column with its two
    /// insets. A column that is not finite counts as zero. Without a usable reader width, the
    /// column and its insets are the whole answer.
    /// </summary>
    public static double ReadingWidth(double readerWidth, double measuredColumn)
    {
        // A measured column of 400 gives 448 with its insets. On an 800-wide reader half the width
        // is 400, so the window is 400 and ColumnWidth leaves 352 for the text.
        var column = Math.Max(0, double.IsFinite(measuredColumn) ? measuredColumn : 0) + 2 * ReadingColumnInset;
        return Positive(readerWidth) ? Math.Min(readerWidth * StripWidthFraction, column) : column;
    }

    /// <summary>
    /// What wraps the text inside that window: the window less its two insets.
    /// </summary>
    public static double ColumnWidth(double readerWidth, double measuredColumn) => Math.Max(0, ReadingWidth(readerWidth, measuredColumn) - 2 * ReadingColumnInset);

    /// <summary>
    /// The layout that fits the prompter's own caption rows on the glass. Returns null when an
    /// input is not usable.
    /// <para>Below a height of 1100 the default size is 40 points, otherwise 52. Either is scaled
    /// against <see cref="RecommendedTextSize"/>, and a positive requested size replaces it.</para>
    /// </summary>
    public static FullScreenReadingLayout? Make(double width, double height, double safeTop, double readingWidth, double sourcePointSize, double sourceHeight, double sourcePitch, double sourceInset, int readingSlot, double requestedPointSize = 0)
    {
        // safeTop and sourceInset need only be finite, so a negative top or inset is accepted.
        // Every size, width and pitch must be positive.
        if (!Positive(width) || !Positive(height) || !Positive(readingWidth) || !Positive(sourcePointSize) || !Positive(sourceHeight) || !Positive(sourcePitch) || !double.IsFinite(safeTop) || !double.IsFinite(sourceInset)) return null;
        // At a height of 900 with a 26-point source the default is 40 points. A 13-point source
        // halves it to 20.
        var defaultSize = (height < 1100 ? 40.0 : 52.0) * sourcePointSize / RecommendedTextSize;
        var size = double.IsFinite(requestedPointSize) && requestedPointSize > 0 ? requestedPointSize : defaultSize;
        // The scale is the size, clamped into [24, 96], over the source size. It is capped so the
        // scaled window fits the screen less 96. Size 40 over 26 gives 1.54, but on a 600-wide
        // screen with a 500-wide window it drops to 504 / 500 = 1.008.
        var clearance = Math.Min(Math.Max(ReadingColumnInset, Math.Min(96, size)) / sourcePointSize, (Math.Max(1, width - 96) / readingWidth));
        var slot = sourcePitch * clearance;
        // The distance from the stage top to the middle of the reading slot, scaled. A negative
        // slot counts as slot 0.
        var bodyFromTop = (sourceInset + (Math.Max(0, readingSlot) + 0.5) * sourcePitch) * clearance;
        // Puts the reading line at least 64 below the safe top and at least min(280, 20% of
        // height) from the top. With height 1000, safe top 0 and a body of 100, max(164, 200) −
        // 100 gives a stage top of 100.
        var stageTop = Math.Max(safeTop + 64 + bodyFromTop, Math.Min(280, height * 0.2)) - bodyFromTop;
        var stageBottom = stageTop + sourceHeight * clearance;
        // Whole scaled rows that fit between the stage bottom and 128 short of the screen's foot.
        // The count is never negative.
        var lines = Math.Max(0, Math.Floor((height - 128 - stageBottom) / slot));
        // ContinuationHeight is counted in unscaled source pitch, while the tops are screen
        // positions. The effective size follows the clamped scale, not the requested size.
        return new FullScreenReadingLayout(clearance, stageTop, stageBottom, lines * sourcePitch, sourcePointSize * clearance);
    }

    static bool Positive(double value) => double.IsFinite(value) && value > 0;
}

/// <summary>
/// Where the full-screen wings sit, and whether they fit beside the block.
/// </summary>
public static class FullScreenWingLayout
{
    /// <summary>
    /// The margin each wing gives up at its seam.
    /// </summary>
    public const double Margin = 16;

    /// <summary>
    /// The width of the block together with both wings' touch areas, each less the margin.
    /// </summary>
    public static double TouchWidth(double blockWidth, double wingWidth) => blockWidth + 2 * (wingWidth - Margin);

    /// <summary>
    /// How far the two wings' touch areas stay apart at their nearest. The value is negative once
    /// they overlap, and then the wings step below the block.
    /// </summary>
    public static double Clearance(double readerWidth, double blockWidth, double wingWidth) => readerWidth - wingWidth + Margin - (readerWidth + blockWidth) / 2;

    /// <summary>
    /// Whether the two wings stand beside the block or below it. They stand beside it whenever a
    /// width is not usable.
    /// </summary>
    public static FullScreenWingRow Row(double readerWidth, double blockWidth, double wingWidth) =>
        !Positive(readerWidth) || !Positive(blockWidth) || !Positive(wingWidth) ? FullScreenWingRow.BesideTheBlock
        : Clearance(readerWidth, blockWidth, wingWidth) >= 0 ? FullScreenWingRow.BesideTheBlock : FullScreenWingRow.BelowTheBlock;

    static bool Positive(double value) => double.IsFinite(value) && value > 0;
}

/// <summary>
/// The band of the stage's own list that the case covers while the pane is up, in display
/// points.
/// </summary>
public readonly record struct BandRect(double Left, double Top, double Width, double Height);

/// <summary>
/// Keeps the pane's own reading line in the reader's band, so the words the listener closes off
/// land back where they were instead of where the frame put them.
/// </summary>
public sealed class MagnifierFollow
{
    /// <summary>
    /// At most once a second, not on every change of the reading line.
    /// </summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(1);

    readonly Func<bool> _isListening;
    readonly Action<BandRect> _raise;
    readonly TimeProvider _clock;
    /// <summary>
    /// Null until the first report, so the first move while listening always reports.
    /// </summary>
    long? _lastAt;

    public MagnifierFollow(Func<bool> isListening, Action<BandRect> raise, TimeProvider? clock = null)
    {
        _isListening = isListening;
        _raise = raise;
        // A supplied clock replaces the system one, so the interval can be driven without waiting.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The list under the pane has moved, so hand the reader the band of it that the case covers.
    /// Nothing is reported while not listening or within <see cref="MinimumInterval"/> of the last
    /// report. Returns whether the band was reported.
    /// </summary>
    public bool ReadingLineMoved(double panelLeft, double panelTop, double panelWidth, double bandFromTop, double bandHeight)
    {
        // This is checked before the clock is read, so moves while not listening never start an
        // interval.
        if (!_isListening()) return false;
        var now = _clock.GetTimestamp();
        // A move inside the interval is dropped, not held back, and nothing reports it later.
        if (_lastAt is { } lastAt && _clock.GetElapsedTime(lastAt, now) < MinimumInterval) return false;
        // The time is stamped before raising, so a handler that throws still holds off reports for
        // the next second.
        _lastAt = now;
        _raise(FocusRect(panelLeft, panelTop, panelWidth, bandFromTop, bandHeight));
        return true;
    }

    /// <summary>
    /// The band of the list that the case covers. It starts at its own reading line and is
    /// <paramref name="bandHeight"/> tall.
    /// </summary>
    public static BandRect FocusRect(double panelLeft, double panelTop, double panelWidth, double bandFromTop, double bandHeight) => new(panelLeft, panelTop + bandFromTop, panelWidth, bandHeight);

    /// <summary>
    /// The list's own reading line: the top inset plus one pitch per slot.
    /// </summary>
    public static double BandFromTop(double topInset, int slot, double pitch) => topInset + slot * pitch;
}

/// <summary>
/// The reading width and wing width of the pocket stage at a given screen width.
/// </summary>
public readonly record struct PocketStageLayout(double ReadingWidth, double WingWidth)
{
    /// <summary>
    /// Half the screen wide at most.
    /// </summary>
    public const double ReadingFraction = 0.5;

    /// <summary>
    /// The case's corner radius.
    /// </summary>
    public const double CornerRadius = 10;

    /// <summary>
    /// The gap between the island and its wings.
    /// </summary>
    public const double IslandGap = 16;

    public static PocketStageLayout Make(double screenWidth, double preferredReadingWidth)
    {
        // Unusable inputs give default, with both widths zero.
        if (!double.IsFinite(screenWidth) || screenWidth <= 0 || !double.IsFinite(preferredReadingWidth) || preferredReadingWidth <= 0) return default;
        var readingWidth = Math.Min(screenWidth * ReadingFraction, preferredReadingWidth);
        // Screen 1000 with preferred 700 gives reading 500 and wings of 250 each. Preferred 300
        // gives reading 300 and wings of 350.
        return new PocketStageLayout(readingWidth, (screenWidth - readingWidth) / 2);
    }
}
