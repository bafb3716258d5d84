using System.Runtime.CompilerServices;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace RALVALIA.Slides.Rendering;

/// <summary>A run shaped into the glyphs a font prescribes and the pen positions the script needs: mark stacks,
/// kashida, and cursive joins that SkiaSharp's per-codepoint draw cannot reach. Positions are in the shaped
/// font's own units.</summary>
internal sealed class ShapedText
{
    public ShapedText(ushort[] glyphs, int[] advances, int[] xOffsets, int[] yOffsets, uint[] clusters, int unitsPerEm)
    {
        Glyphs = glyphs;
        Advances = advances;
        XOffsets = xOffsets;
        YOffsets = yOffsets;
        Clusters = clusters;
        UnitsPerEm = unitsPerEm;
        var count = 0;
        // uint.MaxValue starts the count so the first glyph always opens a cluster; an empty run
        // counts zero.
        var previous = uint.MaxValue;
        foreach (var cluster in clusters)
        {
            if (cluster != previous)
            {
                count++;
                previous = cluster;
            }
        }
        ClusterCount = count;
    }

    public ushort[] Glyphs { get; }
    public int[] Advances { get; }
    public int[] XOffsets { get; }
    public int[] YOffsets { get; }
    public uint[] Clusters { get; }
    public int UnitsPerEm { get; }
    /// <summary>The number of distinct clusters — the gaps spaced tracking opens.</summary>
    public int ClusterCount { get; }

    public double Width(double size)
    {
        // Advances are summed in a long so long runs in large unit-per-em fonts cannot overflow an
        // int.
        var advances = 0L;
        foreach (var advance in Advances)
        {
            advances += advance;
        }
        // Example: 2048 units summed at 1000 units per em and size 12 gives 24.576.
        return advances * size / UnitsPerEm;
    }
}

/// <summary>A typeface opened for HarfBuzz's shaper: its bytes read once as a face.</summary>
internal sealed partial class HbFace
{
    static readonly Feature[] NoFeatures = [];
    static Feature[]? _noLigatures;

    readonly Font _font;
    readonly int _unitsPerEm;
    readonly object _gate = new();

    HbFace(Font font, int unitsPerEm)
    {
        _font = font;
        _unitsPerEm = unitsPerEm;
    }

    /// <summary>Opens the typeface's bytes for shaping at its variation position; null when they cannot be read.</summary>
    public static HbFace? Create(SKTypeface typeface)
    {
        try
        {
            var unitsPerEm = typeface.UnitsPerEm;
            // A face reporting no units per em cannot scale advances, so the typeface is left to
            // the paint's own measures.
            if (unitsPerEm <= 0)
            {
                return null;
            }
            var stream = typeface.OpenStream(out var index);
            if (stream is null)
            {
                return null;
            }
            using var blob = stream.ToHarfBuzzBlob();
            // The blob is frozen before the face takes it, so HarfBuzz may share its data without
            // copying.
            blob.MakeImmutable();
            using var face = new Face(blob, index) { Index = index, UnitsPerEm = unitsPerEm };
            var font = new Font(face);
            // Scale equal to units per em keeps shaped positions in font units; callers scale by
            // size over units per em.
            font.SetScale(unitsPerEm, unitsPerEm);
            font.SetFunctionsOpenType();
            var variations = typeface.VariationDesignPosition;
            if (variations is { Length: > 0 })
            {
                var axes = new Variation[variations.Length];
                for (var axis = 0; axis < variations.Length; axis++)
                {
                    // Variable axes are copied so shaped advances match the instance SkiaSharp
                    // draws.
                    axes[axis] = new Variation { Tag = (uint)variations[axis].Axis, Value = variations[axis].Value };
                }
                font.SetVariations(axes);
            }
            return new HbFace(font, unitsPerEm);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Hands typefaces whose bytes can be read to HarfBuzz; one without them falls back to the paint measures.</summary>
internal static class TextShaper
{
    /// <summary>
    /// Keyed weakly on the typeface, so a face dies with its typeface; the box lets a failed open
    /// be cached as null too.
    /// </summary>
    static readonly ConditionalWeakTable<SKTypeface, FaceBox> Faces = new();

    /// <summary>Whether a string holds letters of a joining script, which spaced tracking leaves unspaced.</summary>
    public static bool IsCursive(string text)
    {
        foreach (var character in text)
        {
            var scalar = (int)character;
            // These ranges cover Arabic, Syriac, Thaana and Arabic presentation forms; the test
            // goes per char, so letters outside the basic plane never count.
            if (scalar is >= 0x0600 and <= 0x07BF or >= 0x0860 and <= 0x08FF or >= 0xFB50 and <= 0xFDFF
                or >= 0xFE70 and <= 0xFEFF)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The typeface's shaping face, opened once and kept while the typeface lives.</summary>
    public static HbFace? FaceOf(SKTypeface typeface)
        => Faces.GetValue(typeface, key => new FaceBox(HbFace.Create(key))).Face;

    /// <summary>One typeface's shaping face, released with the typeface.</summary>
    private sealed class FaceBox(HbFace? face)
    {
        /// <summary>Null when the typeface could not be opened for shaping.</summary>
        public HbFace? Face { get; } = face;
    }
}
