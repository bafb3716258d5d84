using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>One colour tile: its spoken name and its colour.</summary>
public sealed record SlidesColorSwatch(string Name, ColorValue Color);

/// <summary>The deck's own colours, offered first in every colour row.</summary>
public static class SlidesDeckPalette
{
    /// <summary>
    /// Background, text and accent of the deck's theme, then the slide's own background when it
    /// differs from all of them; a missing colour gives no tile.
    /// </summary>
    public static IReadOnlyList<SlidesColorSwatch> For(ColorValue background, ColorValue? text, ColorValue? accent, ColorValue? slideBackground = null)
    {
        var swatches = new List<SlidesColorSwatch>();
        void Add(string name, ColorValue? color)
        {
            if (color is not null && !swatches.Any(swatch => Same(swatch.Color, color)))
                swatches.Add(new SlidesColorSwatch(name, color with { }));
        }
        Add("Deck background", background);
        Add("Deck text", text);
        Add("Deck accent", accent);
        Add("Slide background", slideBackground);
        return swatches;
    }

    public static bool Same(ColorValue left, ColorValue right) => SlidesColorComparer.Instance.Equals(left, right);
}

/// <summary>The colours last chosen in a colour row, newest first, kept across sessions.</summary>
public sealed class SlidesRecentColors
{
    public const int Kept = 6;
    private readonly string _path;
    private readonly List<ColorValue> _colors;

    private SlidesRecentColors(string path, List<ColorValue> colors)
    {
        _path = path;
        _colors = colors;
    }

    public IReadOnlyList<ColorValue> Colors => _colors;

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RALVALIA", "Slides", "recent-colors.json");

    /// <summary>A missing or unreadable file gives no recent colours.</summary>
    public static SlidesRecentColors Load(string? path = null)
    {
        path ??= DefaultPath();
        var colors = new List<ColorValue>();
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonArray items)
                foreach (var item in items.OfType<JsonObject>().Take(Kept))
                    colors.Add(new ColorValue { Hex = (string?)item["hex"] ?? "", Opacity = (double?)item["opacity"] ?? 1 });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or JsonException or InvalidOperationException or FormatException)
        {
            colors.Clear();
        }
        return new SlidesRecentColors(path, colors);
    }

    /// <summary>Puts the colour first; an equal colour already kept moves rather than repeats.</summary>
    public void Remember(ColorValue color)
    {
        ArgumentNullException.ThrowIfNull(color);
        _colors.RemoveAll(kept => SlidesDeckPalette.Same(kept, color));
        _colors.Insert(0, color with { });
        if (_colors.Count > Kept) _colors.RemoveRange(Kept, _colors.Count - Kept);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var items = new JsonArray(_colors.Select(color => (JsonNode)new JsonObject { ["hex"] = color.Hex, ["opacity"] = color.Opacity }).ToArray());
            File.WriteAllText(_path, items.ToJsonString());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    /// <summary>The colour as it is read out, e.g. "#1F6FEB" or "#1F6FEB at 50%".</summary>
    public static string NameOf(ColorValue color)
    {
        ArgumentNullException.ThrowIfNull(color);
        var hex = "#" + color.Hex.TrimStart('#').ToUpperInvariant();
        return color.Opacity is >= 1 or double.NaN
            ? hex
            : string.Create(CultureInfo.InvariantCulture, $"{hex} at {Math.Round(Math.Max(0, color.Opacity) * 100)}%");
    }
}
