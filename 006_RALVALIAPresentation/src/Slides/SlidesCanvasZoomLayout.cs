using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>The canvas' zoom layout: the fit scale, the scaled slide size and the content extent
/// including margins, plus the scroll arithmetic that keeps a point fixed under a rescale and clamps
/// to the scroll range.</summary>
public sealed record SlidesCanvasZoomLayout
{
    public const double MarginX = 54, MarginY = 48;

    public double ViewportWidth { get; init; }
    public double ViewportHeight { get; init; }
    public double DeckWidth { get; init; }
    public double DeckHeight { get; init; }
    public double Fit { get; init; }
    public double Scale { get; init; }
    public double SlideWidth { get; init; }
    public double SlideHeight { get; init; }
    public double ContentWidth { get; init; }
    public double ContentHeight { get; init; }

    /// <summary>
    /// EffectiveScale never drops below fit, so this is true only at fit.
    /// </summary>
    public bool IsFit => Scale <= Fit;
    public (double X, double Y) ViewportCenter => (ViewportWidth / 2, ViewportHeight / 2);
    public (double X, double Y) SlideOrigin => ((ContentWidth - SlideWidth) / 2, (ContentHeight - SlideHeight) / 2);
    public (double X, double Y) ScrollRange => (Math.Max(0, ContentWidth - ViewportWidth),
        Math.Max(0, ContentHeight - ViewportHeight));

    /// Lay out a deck in a viewport: fit keeps the margins clear and is at least 0.01, and the
    /// content is at least the viewport on each axis.
    public static SlidesCanvasZoomLayout Create(double viewportWidth, double viewportHeight,
        double deckWidth, double deckHeight, SlidesCanvasZoomState zoom)
    {
        var w = double.IsFinite(viewportWidth) ? Math.Max(0, viewportWidth) : 0;
        var h = double.IsFinite(viewportHeight) ? Math.Max(0, viewportHeight) : 0;
        // Margins are taken off both sides. An 1108×696 viewport leaves 1000×600, and a 1000×500
        // deck fits at 1.0. A tiny viewport floors the fit at 0.01, and a deck with no positive
        // size uses 0.01.
        var fit = deckWidth > 0 && deckHeight > 0 ? Math.Max(0.01,
            Math.Min((w - MarginX * 2) / deckWidth, (h - MarginY * 2) / deckHeight)) : 0.01;
        var scale = zoom.EffectiveScale(fit);
        var sw = deckWidth * scale;
        var sh = deckHeight * scale;
        return new SlidesCanvasZoomLayout
        {
            ViewportWidth = w, ViewportHeight = h, DeckWidth = deckWidth, DeckHeight = deckHeight,
            Fit = fit, Scale = scale, SlideWidth = sw, SlideHeight = sh,
            ContentWidth = Math.Max(w, sw + MarginX * 2), ContentHeight = Math.Max(h, sh + MarginY * 2)
        };
    }

    /// Clamp a candidate origin to the scrollable range.
    public (double X, double Y) Clamped((double X, double Y) origin)
    {
        var range = ScrollRange;
        return (Math.Min(Math.Max(0, origin.X), range.X), Math.Min(Math.Max(0, origin.Y), range.Y));
    }

    /// The origin that keeps the content under <paramref name="anchor"/> fixed across a rescale
    /// from <paramref name="old"/> to this layout, clamped to the scroll range.
    public (double X, double Y) ScrollOriginKeeping((double X, double Y) anchor,
        SlidesCanvasZoomLayout old, (double X, double Y) oldOrigin)
        => Clamped(ScrollOrigin(anchor, old.Scale, Scale, oldOrigin, old.SlideOrigin, SlideOrigin));

    /// The origin that brings a slide-coordinate frame into view with <paramref name="margin"/>, or
    /// <c>null</c> when the deck is fitted, the frame is invalid, or the origin would move by less
    /// than half a unit.
    public (double X, double Y)? ScrollOriginRevealing(RectValue frame, (double X, double Y) origin,
        double margin = 24)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // At fit nothing scrolls, so there is nothing to reveal.
        if (IsFit || !double.IsFinite(frame.X) || !double.IsFinite(frame.Y)
            || !double.IsFinite(frame.Width) || !double.IsFinite(frame.Height)
            || frame.Width < 0 || frame.Height < 0)
        {
            return null;
        }
        var x = SlideOrigin.X + frame.X * Scale;
        var y = SlideOrigin.Y + frame.Y * Scale;
        var candidate = Clamped((RevealStart(x, frame.Width * Scale, origin.X, ViewportWidth, margin),
            RevealStart(y, frame.Height * Scale, origin.Y, ViewportHeight, margin)));
        // Negated comparisons make a NaN difference count as movement.
        return !(Math.Abs(candidate.X - origin.X) < .5) || !(Math.Abs(candidate.Y - origin.Y) < .5)
            ? candidate : null;
    }

    private static double RevealStart(double low, double length, double current, double view, double margin)
    {
        var high = low + length;
        // An already visible frame keeps the current origin on that axis.
        if (low >= current && high <= current + view)
        {
            return current;
        }
        // A frame too large for the view shows its start. Otherwise it scrolls the least distance,
        // putting the margin before a frame above or left of the view, or after one below or right
        // of it.
        return length + margin * 2 > view ? low - margin
            : low < current ? low - margin : high + margin - view;
    }

    /// The scroll origin that keeps the content under <paramref name="anchor"/> fixed when the deck
    /// rescales from <paramref name="oldScale"/> (origin <paramref name="oldOrigin"/>) to
    /// <paramref name="newScale"/>. The slide origins are the centering offsets before and after the
    /// rescale, so the zoom pivots on the slide rather than on the canvas edge.
    public static (double X, double Y) ScrollOrigin(
        (double X, double Y) anchor, double oldScale, double newScale,
        (double X, double Y) oldOrigin, (double X, double Y) oldSlideOrigin = default,
        (double X, double Y) newSlideOrigin = default)
    {
        // A zero, negative or NaN scale leaves the scroll where it was.
        if (!(oldScale > 0) || !(newScale > 0))
        {
            return oldOrigin;
        }
        var ratio = newScale / oldScale;
        // The point under the anchor sits at oldOrigin + anchor in content space. Its
        // slide-relative offset is scaled by the ratio and re-based on the new slide origin. At
        // ratio 2, with zero slide origins, an anchor at 100 and an origin at 0, the new origin is
        // 100.
        return (newSlideOrigin.X + (oldOrigin.X + anchor.X - oldSlideOrigin.X) * ratio - anchor.X,
            newSlideOrigin.Y + (oldOrigin.Y + anchor.Y - oldSlideOrigin.Y) * ratio - anchor.Y);
    }
}
