using HarfBuzzSharp;

namespace RALVALIA.Slides.Rendering;

internal sealed partial class HbFace
{
    /// <summary>Shapes a run in the given direction; with ligatures off, the optional ligatures are turned off.</summary>
    public ShapedText? Shape(string text, bool rightToLeft, bool ligatures)
    {
        // Turning off liga and clig drops the standard and contextual ligatures. The list is built
        // once and reused for later runs.
        var features = ligatures
            ? NoFeatures
            : _noLigatures ??= [new Feature(Tag.Parse("liga"), 0), new Feature(Tag.Parse("clig"), 0)];
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(text);
        buffer.Direction = rightToLeft ? Direction.RightToLeft : Direction.LeftToRight;
        // The direction is set first, so guessing fills in only script and language and keeps the
        // given direction.
        buffer.GuessSegmentProperties();
        // The shared font is shaped under the gate so concurrent calls never shape with it at
        // once.
        lock (_gate)
        {
            _font.Shape(buffer, features);
        }
        var infos = buffer.GetGlyphInfoSpan();
        var positions = buffer.GetGlyphPositionSpan();
        var glyphs = new ushort[infos.Length];
        var advances = new int[infos.Length];
        var xOffsets = new int[infos.Length];
        var yOffsets = new int[infos.Length];
        var clusters = new uint[infos.Length];
        for (var index = 0; index < infos.Length; index++)
        {
            // After shaping, Codepoint holds the glyph id, not a character. Cluster maps the glyph
            // back to its UTF-16 offset in text.
            glyphs[index] = (ushort)infos[index].Codepoint;
            clusters[index] = infos[index].Cluster;
            advances[index] = positions[index].XAdvance;
            xOffsets[index] = positions[index].XOffset;
            yOffsets[index] = positions[index].YOffset;
        }
        return new ShapedText(glyphs, advances, xOffsets, yOffsets, clusters, _unitsPerEm);
    }
}
