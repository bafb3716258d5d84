using System.Globalization;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>A weight and slant and a size resolved to paint facts, plus per-string layout results.</summary>
internal sealed class FontStyleResources : IDisposable
{
    readonly TextStyleCache _cache;
    readonly Dictionary<(string Text, bool RightToLeft, bool Ligatures), ShapedText?> _shaped = new();
    readonly Dictionary<string, List<(string Segment, FontStyleResources Style)>> _segments = new();
    readonly Dictionary<int, bool> _covers = new();
    HbFace? _harfBuzz;
    bool _harfBuzzTried;

    public FontStyleResources(ResolvedFace face, double size, TextStyleCache cache, int weight, bool italic)
    {
        _cache = cache;
        Face = face;
        Size = size;
        Weight = weight;
        Italic = italic;
        Font = new SKFont(face.Typeface, (float)size)
        {
            Edging = SKFontEdging.Antialias,
            Subpixel = true,
            Hinting = SKFontHinting.None,
            LinearMetrics = true,
            BaselineSnap = false,
            ForceAutoHinting = false,
            Embolden = face.SyntheticBold,
            SkewX = face.SyntheticItalic ? -0.25f : 0,
        };
        var metrics = Font.Metrics;
        Ascent = Math.Round(-metrics.Ascent);
        Descent = Math.Round(metrics.Descent);
        Leading = Math.Max(0, metrics.Leading);
        // Fonts that report no underline metrics get one a tenth of the size below the baseline,
        // at least one pixel thick.
        UnderlinePosition = metrics.UnderlinePosition is > 0 and var position ? position : (float)(size * 0.10);
        UnderlineThickness = metrics.UnderlineThickness is > 0 and var thickness ? thickness : (float)Math.Max(1, size / 18);
    }

    public ResolvedFace Face { get; }
    public SKFont Font { get; }
    public double Size { get; }
    public int Weight { get; }
    public bool Italic { get; }
    public double Ascent { get; }
    public double Descent { get; }
    public double Leading { get; }
    public float UnderlinePosition { get; }
    public float UnderlineThickness { get; }

    public double Measure(string text) => Width(text, false, true, 0);

    /// <summary>Width over glyphs, per script; tracking opens one gap per cluster.</summary>
    public double Width(string text, bool rightToLeft, bool ligatures, double tracking)
    {
        if (text.Length == 0)
        {
            return 0;
        }
        var width = 0d;
        foreach (var (segment, style) in Segment(text))
        {
            // Cursive letters join end to end, so spaced tracking opens no gap between them.
            var cursive = TextShaper.IsCursive(segment);
            var spaced = cursive ? 0 : tracking;
            var shaped = style.Shape(segment, rightToLeft, ligatures || cursive);
            // Unshaped text opens one tracking gap per grapheme cluster, shaped text one per
            // shaper cluster, the same counts DrawSegment spaces.
            width += shaped is null
                ? style.Font.MeasureText(segment) + spaced * TextRunStyle.ClusterCount(segment)
                : shaped.Width(style.Size) + spaced * shaped.ClusterCount;
        }
        return width;
    }

    /// <summary>The string's shaped form — glyphs, advances, and script offsets — or null when the typeface
    /// cannot be shaped and the string must be measured and drawn at the paint's own advances.</summary>
    public ShapedText? Shape(string text, bool rightToLeft, bool ligatures)
    {
        var key = (text, rightToLeft, ligatures);
        if (_shaped.TryGetValue(key, out var shaped))
        {
            return shaped;
        }
        // The shaping face is fetched once per style; a null result is remembered through the
        // tried flag rather than retried.
        if (!_harfBuzzTried)
        {
            _harfBuzz = TextShaper.FaceOf(Face.Typeface);
            _harfBuzzTried = true;
        }
        // Null results are cached too, so unshapeable strings are not reshaped on every measure.
        return _shaped[key] = _harfBuzz?.Shape(text, rightToLeft, ligatures);
    }

    /// <summary>Splits a string into the runs of one font that carry outlines for them.</summary>
    public List<(string Segment, FontStyleResources Style)> Segment(string text)
    {
        if (_segments.TryGetValue(text, out var existing))
        {
            return existing;
        }

        var segments = new List<(string Segment, FontStyleResources Style)>();
        FontStyleResources? current = null;
        var start = 0;
        for (var index = 0; index < text.Length;)
        {
            var length = 1;
            var scalar = (int)text[index];
            // A surrogate pair is read as one scalar; a lone surrogate is resolved as its own
            // char.
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                scalar = char.ConvertToUtf32(text[index], text[index + 1]);
                length = 2;
            }
            var style = Resolve(scalar);
            if (current is null)
            {
                current = style;
            }
            else if (!ReferenceEquals(current, style))
            {
                segments.Add((text[start..index], current));
                start = index;
                current = style;
            }
            index += length;
        }
        if (current is not null)
        {
            segments.Add((text[start..], current));
        }
        // Results are cached per string; a string never splits into an empty segment, and an empty
        // string gives an empty list.
        return _segments[text] = segments;
    }

    public void Dispose() => Font.Dispose();

    /// <summary>The style the scalar is drawn in: this one, unless its font lacks the scalar and another
    /// slide face has it.</summary>
    FontStyleResources Resolve(int scalar)
    {
        // ASCII and invisible formatting characters always stay in the primary font, so they never
        // break a run into fallback segments.
        if (scalar < 0x80 || IsInvisible(scalar) || Covers(scalar))
        {
            return this;
        }
        return _cache.Fallback(this, scalar) ?? this;
    }

    /// <summary>Whether the font draws the scalar — cmap lookups are remembered per scalar, one per font.</summary>
    bool Covers(int scalar)
    {
        if (!_covers.TryGetValue(scalar, out var covers))
        {
            covers = Font.ContainsGlyph(scalar);
            _covers[scalar] = covers;
        }
        return covers;
    }

    static bool IsInvisible(int scalar) => scalar is < 0x20 or >= 0x7F and <= 0x9F or >= 0x200B and <= 0x200F
        or >= 0x2028 and <= 0x202E or >= 0x2060 and <= 0x2064 or >= 0xFE00 and <= 0xFE0F or 0xFEFF;
}

/// <summary>Resolved typefaces and metrics, keyed by family, weight, slant, and size, plus the fallback
/// styles used for scalars the primary font lacks.</summary>
internal sealed class TextStyleCache : IDisposable
{
    readonly SlideFontMap _fonts;
    readonly Dictionary<(string Family, long Size, int Weight, bool Italic), FontStyleResources> _styles = new();
    readonly Dictionary<(string Family, long Size, int Weight, bool Italic), FontStyleResources> _fallbackStyles = new();
    readonly Dictionary<(FontStyleResources Primary, int Scalar), FontStyleResources?> _fallbacks = new();

    public TextStyleCache(SlideFontMap fonts) => _fonts = fonts;

    public FontStyleResources Get(string family, double size, double weight, bool italic)
    {
        // Non-finite sizes become 28, and all sizes are held between 1 and 1000.
        var safe = Math.Clamp(double.IsFinite(size) ? size : 28, 1, 1000);
        var rounded = (int)Math.Round(weight);
        // The key holds the size in hundredths, so sizes that differ under 0.005 share one style.
        var key = (family, (long)Math.Round(safe * 100), rounded, italic);
        if (!_styles.TryGetValue(key, out var style))
        {
            // Fractional sizes are kept exact rather than rounded to whole points.
            style = new FontStyleResources(_fonts.Resolve(family, safe, weight, italic), safe, this, rounded, italic);
            _styles[key] = style;
        }
        return style;
    }

    /// <summary>Another slide face's style for a scalar the primary font misses, at the primary's size, weight
    /// and slant — or null when none has it.</summary>
    public FontStyleResources? Fallback(FontStyleResources primary, int scalar)
    {
        var key = (primary, scalar);
        if (_fallbacks.TryGetValue(key, out var cached))
        {
            return cached;
        }
        FontStyleResources? style = null;
        var resolved = _fonts.ResolveFallback(primary.Face.Family, primary.Weight, primary.Italic, scalar);
        if (resolved is not null)
        {
            // Fallback styles are keyed by the fallback family at the primary's size, weight and
            // slant, so primaries needing the same face share it.
            var styleKey = (resolved.Family, (long)Math.Round(primary.Size * 100), primary.Weight, primary.Italic);
            if (!_fallbackStyles.TryGetValue(styleKey, out style))
            {
                style = new FontStyleResources(resolved, primary.Size, this, primary.Weight, primary.Italic);
                _fallbackStyles[styleKey] = style;
            }
        }
        // A miss is cached as null, so each primary asks the font map once per scalar.
        return _fallbacks[key] = style;
    }

    public void Dispose()
    {
        // Fallback styles live in their own table and are disposed here as well; _fallbacks only
        // points at them, so clearing it frees nothing twice.
        foreach (var style in _styles.Values)
        {
            style.Dispose();
        }
        foreach (var style in _fallbackStyles.Values)
        {
            style.Dispose();
        }
        _styles.Clear();
        _fallbackStyles.Clear();
        _fallbacks.Clear();
    }
}

/// <summary>A style's paint properties beyond weight and size.</summary>
internal sealed class TextRunStyle
{
    public TextRunStyle(FontStyleResources font, SKColor color, bool underline, double kern, double raise)
    {
        Font = font;
        Color = color;
        Underline = underline;
        Kern = kern;
        Raise = raise;
    }

    public FontStyleResources Font { get; }
    public SKColor Color { get; }
    public bool Underline { get; }
    public double Kern { get; }
    public double Raise { get; }

    public double Measure(string text, bool rightToLeft = false)
        => text.Length == 0 ? 0 : Font.Width(text, rightToLeft, Kern == 0, Kern);

    public TextRunStyle WithFont(FontStyleResources font) => ReferenceEquals(font, Font)
        ? this : new TextRunStyle(font, Color, Underline, Kern, Raise);

    public static int ClusterCount(string text)
    {
        var count = 0;
        var clusters = StringInfo.GetTextElementEnumerator(text);
        while (clusters.MoveNext())
        {
            count++;
        }
        return count;
    }
}
