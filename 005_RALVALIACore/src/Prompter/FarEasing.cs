namespace RALVALIA.Core.Prompter;
using RALVALIA.Engine;
/// <summary>Easing math of the presentation. No UI references.</summary>
public static class FarEasing
{
    /// <summary>Unit-square cubic-Bezier ease-in-out (0.42, 0, 0.58, 1): zero slope at both ends. x(s) is a cubic in the parameter: bisect s for x(s) = t, then return y(s).</summary>
    public static double EaseInOut(double t)
    {
        // Inputs outside 0 to 1 are clamped, and the ends return exactly.
        var x = Math.Clamp(t, 0, 1);
        if (x <= 0) { return 0; }
        if (x >= 1) { return 1; }
        var low = 0.0;
        var high = 1.0;
        var s = x;
        // x(s) rises steadily on 0 to 1, so bisection works; 40 halvings narrow s to about 1e-12.
        for (var i = 0; i < 40; i++)
        {
            s = (low + high) / 2;
            // With controls 0.42 and 0.58, x(0.5) is 0.5, so EaseInOut(0.5) gives 0.5.
            if (Bezier(s, 0.42, 0.58) < x) { low = s; } else { high = s; }
        }
        return Bezier(s, 0, 1);
    }
    /// <summary>One cubic-Bezier coordinate of the unit square: endpoints 0 and 1, control values first and second.</summary>
    private static double Bezier(double s, double first, double second)
    {
        var u = 1 - s;
        return 3 * u * u * s * first + 3 * u * s * s * second + s * s * s;
    }
}
