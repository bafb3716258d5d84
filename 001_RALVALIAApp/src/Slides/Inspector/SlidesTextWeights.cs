using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.App.Slides.Inspector;

/// <summary>The font weights the inspector offers, by their usual names.</summary>
internal static class SlidesTextWeights
{
    public sealed record Weight(string Title, double Value);

    public static IReadOnlyList<Weight> All { get; } =
    [
        new("Thin", 100), new("Extra Light", 200), new("Light", 300), new("Regular", 400), new("Medium", 500),
        new("Semibold", 600), new("Bold", 700), new("Extra Bold", 800), new("Black", 900),
    ];

    /// <summary>The weight a run draws with: its own weight, else bold or regular.</summary>
    public static double Effective(EditTextRun run) => run.FontWeight ?? (run.Bold == true ? 700 : 400);

    public static Weight Nearest(double weight) => All.MinBy(item => Math.Abs(item.Value - weight))!;
}
