using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// The stand-in's answer to <c>rules.decide</c>: a few plain rules over the element the request
/// describes and the elements around it. Text takes the palette's text colour when it reads on the
/// background, or else black or white; a shape takes the accent until its neighbours have used the
/// accent budget, then the muted colour; a chart's series take the palette's series, the highlighted
/// one in the accent; a table's header row takes the accent. A property the author set by hand is
/// kept and reported locked; an imported element keeps its own look.
/// </summary>
internal static class FakeAutoStyle
{
    private static readonly AutoStyleColor Black = new() { Red = 0, Green = 0, Blue = 0 };
    private static readonly AutoStyleColor White = new() { Red = 1, Green = 1, Blue = 1 };

    public static AutoStyleResult Decide(AutoStyleRequest request)
    {
        var context = request.Context;
        var manual = (context.Manual ?? []).Concat(request.Ownership?.Manual ?? []).ToHashSet(StringComparer.Ordinal);
        var look = FakeLooks.Find(context.Palette?.Look);
        var palette = context.Palette ?? new AutoStylePalette { Look = look.Id };
        var background = context.Background?.Fallback ?? palette.Background ?? Color(look.Background);
        var foreground = palette.Foreground ?? Color(look.Foreground);
        var accent = palette.Accent ?? Color(look.Accent);
        var muted = palette.Muted ?? Mix(foreground, background);
        var result = new AutoStyleResult { Event = request.Event };
        // An imported element keeps the look it came with until the author asks for a restyle.
        if (request.Imported && request.Event != "restyle")
        {
            result.Preserved = true;
            result.Ownership = request.Ownership ?? new AutoStyleOwnership { PaletteId = palette.Id ?? look.Id };
            return result;
        }

        var decided = new Dictionary<string, AutoStyleValue>(StringComparer.Ordinal);
        void Rule(string rule, string property, AutoStyleValue value)
        {
            decided[property] = value;
            if (!result.RuleIds.Contains(rule)) result.RuleIds.Add(rule);
        }
        switch (context.Kind)
        {
            case "text":
                Rule("text.contrast", "text.color", AutoStyleValue.FromColor(Readable(foreground, background)));
                break;
            case "shape":
                // The accent marks one thing a slide: once the neighbours spend the budget, a
                // shape falls back to the muted colour.
                var spent = (context.Neighbors ?? []).Count(neighbor => neighbor.Properties?.GetValueOrDefault("fill") is { Type: "color" } fill
                    && Same(fill.Value.Deserialize(AutoStyleJsonContext.Default.AutoStyleColor)!, accent));
                var fillColor = spent < (context.AccentBudget ?? 1) ? accent : muted;
                Rule("accent.budget", "fill", AutoStyleValue.FromColor(fillColor));
                Rule("text.contrast", "text.color", AutoStyleValue.FromColor(Readable(palette.OnAccent ?? background, fillColor)));
                break;
            case "chart":
                var cycle = palette.Series is { Count: > 0 } series ? series : [accent, muted, foreground];
                var colors = Enumerable.Range(0, Math.Max(1, context.SeriesCount ?? 1))
                    .Select(index => context.HighlightedIndex is { } highlighted ? index == highlighted ? accent : muted : cycle[index % cycle.Count])
                    .ToArray();
                Rule(context.HighlightedIndex is null ? "chart.series" : "chart.highlight", "series.colors", AutoStyleValue.FromColors(colors));
                break;
            case "table":
                Rule("table.header", "header.fill", AutoStyleValue.FromColor(accent));
                Rule("text.contrast", "header.text.color", AutoStyleValue.FromColor(Readable(palette.OnAccent ?? background, accent)));
                break;
        }

        foreach (var (property, value) in decided)
        {
            if (manual.Contains(property))
            {
                result.Locked.Add(property);
                continue;
            }
            result.Values[property] = value;
            if (!context.Properties.TryGetValue(property, out var current) || current.Type != value.Type
                || current.Value.GetRawText() != value.Value.GetRawText())
                result.Changes[property] = value;
        }
        // A text colour the author chose by hand that does not read on the background is named.
        if (context.Properties.GetValueOrDefault("text.color") is { Type: "color" } chosen && manual.Contains("text.color")
            && Contrast(chosen.Value.Deserialize(AutoStyleJsonContext.Default.AutoStyleColor)!, background) < 4.5)
            result.Recommendations.Add(new AutoStyleRecommendation
            {
                Code = "contrast.low",
                Message = "This text colour is hard to read on the background. Choose a darker or lighter one.",
            });
        result.Ownership = new AutoStyleOwnership
        {
            PaletteId = palette.Id ?? look.Id,
            Automatic = new Dictionary<string, AutoStyleValue>(result.Values, StringComparer.Ordinal),
            Manual = manual.Order(StringComparer.Ordinal).ToList(),
        };
        return result;
    }

    /// <summary>The preferred colour when it reads on the background at 4.5:1, or else black or white, whichever reads better.</summary>
    private static AutoStyleColor Readable(AutoStyleColor preferred, AutoStyleColor background) =>
        Contrast(preferred, background) >= 4.5 ? preferred
            : Contrast(Black, background) >= Contrast(White, background) ? Black : White;

    /// <summary>The WCAG contrast ratio of two colours, 1 to 21.</summary>
    private static double Contrast(AutoStyleColor first, AutoStyleColor second)
    {
        static double Channel(double value) => value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        static double Luminance(AutoStyleColor color) =>
            0.2126 * Channel(color.Red) + 0.7152 * Channel(color.Green) + 0.0722 * Channel(color.Blue);
        var (light, dark) = (Math.Max(Luminance(first), Luminance(second)), Math.Min(Luminance(first), Luminance(second)));
        return (light + 0.05) / (dark + 0.05);
    }

    private static AutoStyleColor Mix(AutoStyleColor first, AutoStyleColor second) => new()
    {
        Red = (first.Red + second.Red) / 2, Green = (first.Green + second.Green) / 2, Blue = (first.Blue + second.Blue) / 2,
    };

    private static bool Same(AutoStyleColor first, AutoStyleColor second) =>
        Math.Abs(first.Red - second.Red) < 0.002 && Math.Abs(first.Green - second.Green) < 0.002 && Math.Abs(first.Blue - second.Blue) < 0.002;

    /// <summary>A look's RRGGBB colour as the rules' 0-to-1 channels.</summary>
    private static AutoStyleColor Color(string hex) => new()
    {
        Red = Convert.ToInt32(hex[..2], 16) / 255.0,
        Green = Convert.ToInt32(hex[2..4], 16) / 255.0,
        Blue = Convert.ToInt32(hex[4..6], 16) / 255.0,
    };
}
