namespace RALVALIA.Core.Prompter;

/// <summary>
/// Hit-testing for the far band, in panel-relative coordinates with half-open bounds.
/// </summary>
public static class FarTap
{
    /// <summary>
    /// Each test is a negated comparison, so a NaN coordinate always misses and returns null.
    /// </summary>
    public static FarTapRoute? Route(double x, double y, double width, double height,
        bool placeShown) =>
        !placeShown || !(x >= 0) || !(x < width) || !(y >= 0) || !(y < height) ? null : FarTapRoute.BandClick;
}

/// <summary>
/// The band click's decision: routes the tap against the shown band and, only
/// on BandClick, runs the click. The native caller supplies `placeShown` and
/// the click; the coordinates are panel-relative.
/// </summary>
public sealed class FarTapHandler(Func<bool> placeShown, Action click)
{
    /// <summary>
    /// Routes a tap and, on a band click, runs it: a miss returns null with
    /// nothing run; a hit returns the route.
    /// </summary>
    public FarTapRoute? Handle(double x, double y, double width, double height)
    {
        // placeShown is read once per tap, so the route and the click agree on one snapshot.
        var route = FarTap.Route(x, y, width, height, placeShown());
        if (route == FarTapRoute.BandClick)
        {
            click();
        }
        return route;
    }
}
