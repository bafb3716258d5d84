/*
 * Reports a picture's pixel width, height, format name and whether it may have transparency. Read
 * first lets a SkiaSharp codec identify the bytes. Only when no codec can be created does it try
 * the TIFF, EMF, WMF and SVG header readers, in that order, and the first one that succeeds
 * supplies the result; if none does, it throws InvalidDataException. Each Try method starts its
 * out value as an empty ImageInfoResult and returns false on any header it cannot use. Sizes from
 * the vector formats are converted at 96 pixels per inch and rounded by Pixels.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Sizes for pictures: SkiaSharp's codecs where they apply, and header reads for TIFF, EMF,
/// WMF, and SVG, which those codecs do not size.
/// </summary>
internal static partial class ImageFacts
{
    /// <summary>
    /// Shared rate for converting EMF, WMF and SVG units: one inch becomes 96 pixels, and 72 points
    /// also become 96.
    /// </summary>
    private const double PixelsPerInch = 96.0;

    public static ImageInfoResult Read(byte[] bytes)
    {
        using (var data = SKData.CreateCopy(bytes))
        using (var codec = SKCodec.Create(data))
        {
            if (codec is not null)
            {
                var info = codec.Info;
                // EXIF orientations 5 to 8 include a quarter turn, so the stored width and height
                // are swapped to report the upright size.
                var turned = (int)codec.EncodedOrigin is >= 5 and <= 8;
                return new ImageInfoResult
                {
                    Width = turned ? info.Height : info.Width,
                    Height = turned ? info.Width : info.Height,
                    Format = FormatName(codec.EncodedFormat),
                    HasAlpha = info.AlphaType != SKAlphaType.Opaque
                };
            }
        }

        if (TryTiff(bytes, out var tiff))
        {
            return tiff;
        }

        if (TryEmf(bytes, out var emf))
        {
            return emf;
        }

        if (TryWmf(bytes, out var wmf))
        {
            return wmf;
        }

        if (TrySvg(bytes, out var svg))
        {
            return svg;
        }

        throw new InvalidDataException("These bytes are not a picture format the host can size.");
    }

    /// <summary>
    /// Rounds half away from zero and never goes below 1, so 2.5 gives 3 and 0.4 still gives 1
    /// rather than an empty picture.
    /// </summary>
    private static int Pixels(double value) =>
        Math.Max(1, (int)Math.Round(value, MidpointRounding.AwayFromZero));

    private static string FormatName(SKEncodedImageFormat format) => format == SKEncodedImageFormat.Jpeg
        ? "jpeg"
        : format.ToString().ToLowerInvariant();

    private static bool TryTiff(byte[] bytes, out ImageInfoResult result)
    {
        result = new ImageInfoResult();
        if (bytes.Length < 8) return false;
        // The first four bytes decide the byte order, and U16 and U32 capture it, so every later
        // read follows the file's own order.
        var little = bytes[0] == 'I' && bytes[1] == 'I' && bytes[2] == 0x2A && bytes[3] == 0x00;
        ushort U16(int o) => little
            ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(o))
            : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(o));
        uint U32(int o) => little
            ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(o))
            : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(o));
        var big = bytes[0] == 'M' && bytes[1] == 'M' && bytes[2] == 0x00 && bytes[3] == 0x2A;
        if (!little && !big) return false;

        var offset = (int)U32(4);
        // The first directory offset must lie past the 8-byte header and leave room for the
        // directory's 2-byte entry count.
        if (offset < 8 || offset + 2 > bytes.Length) return false;
        var width = 0;
        var height = 0;
        var samples = 1;
        var alpha = false;
        var entries = U16(offset);
        // Each directory entry is 12 bytes. The loop stops at the first entry that would run past
        // the buffer, so a truncated file keeps whatever tags were read before that point.
        for (var i = 0; i < entries && offset + 2 + (i + 1) * 12 <= bytes.Length; i++)
        {
            var o = offset + 2 + i * 12;
            var tag = U16(o);
            var type = U16(o + 2);
            // Type 3 values are 16-bit and sit at the start of the 4-byte value field; all other
            // types are read as 32 bits.
            var value = (int)(type == 3 ? U16(o + 8) : U32(o + 8));
            switch (tag)
            {
                case 256:
                    width = value;
                    break;
                case 257:
                    height = value;
                    break;
                case 277:
                    samples = value;
                    break;
                // Any entry with tag 338 counts as alpha, whatever its value; without one, four or
                // more samples per pixel also count as alpha.
                case 338:
                    alpha = true;
                    break;
            }
        }
        // A missing or zero width or height tag leaves the TIFF unsized, so the next reader is
        // tried.
        if (width <= 0 || height <= 0) return false;
        result = new ImageInfoResult
        {
            Width = width,
            Height = height,
            Format = "tiff",
            HasAlpha = alpha || samples >= 4
        };
        return true;
    }

    private static bool TryEmf(byte[] bytes, out ImageInfoResult result)
    {
        result = new ImageInfoResult();
        const int HeaderBytes = 88;
        // Requires the full 88-byte header and both signature values to match before the frame is
        // read.
        if (bytes.Length < HeaderBytes ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x00000001 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(40)) != 0x464D4520)
        {
            return false;
        }

        // rclFrame is the stated picture size, in hundredths of a millimetre.
        var frameWidth = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(32)) -
                         BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
        var frameHeight = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(36)) -
                          BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(28));
        if (frameWidth <= 0 || frameHeight <= 0) return false;

        // Example: a frame 2540 units wide is 25.4 mm, which is one inch, so Width becomes 96.
        result = new ImageInfoResult
        {
            Width = Pixels(frameWidth / 100.0 / 25.4 * PixelsPerInch),
            Height = Pixels(frameHeight / 100.0 / 25.4 * PixelsPerInch),
            Format = "emf",
            HasAlpha = true
        };
        return true;
    }

    private static bool TryWmf(byte[] bytes, out ImageInfoResult result)
    {
        result = new ImageInfoResult();
        if (bytes.Length < 22 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x9AC6CDD7)
        {
            return false;
        }
        // Bounds are signed 16-bit values, taken as right minus left and bottom minus top. The
        // units-per-inch field divides below, so it must be non-zero.
        var width = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(10)) -
                    BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(6));
        var height = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(12)) -
                     BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(8));
        var inch = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(14));
        if (width <= 0 || height <= 0 || inch == 0) return false;
        // Example: 1440 units at 1440 units per inch give 96 pixels.
        result = new ImageInfoResult
        {
            Width = Pixels(width * PixelsPerInch / inch),
            Height = Pixels(height * PixelsPerInch / inch),
            Format = "wmf",
            HasAlpha = true
        };
        return true;
    }

    private static bool TrySvg(byte[] bytes, out ImageInfoResult result)
    {
        result = new ImageInfoResult();
        // Only the first 4096 bytes are decoded, so the svg start tag must begin within them.
        var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        var match = SvgTag().Match(head);
        if (!match.Success) return false;
        var tag = match.Groups[1].Value;
        var width = Length(tag, "width");
        var height = Length(tag, "height");
        // The viewBox fills in only the missing dimension; a stated width keeps its own value when
        // just the height comes from the viewBox.
        if (width is null || height is null)
        {
            var viewBox = ViewBox().Match(tag);
            if (!viewBox.Success) return false;
            width ??= double.Parse(viewBox.Groups[3].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            height ??= double.Parse(viewBox.Groups[4].Value,
                System.Globalization.CultureInfo.InvariantCulture);
        }
        if (width is null or <= 0 || height is null or <= 0) return false;
        result = new ImageInfoResult
        {
            Width = Pixels(width.Value),
            Height = Pixels(height.Value),
            Format = "svg",
            HasAlpha = true
        };
        return true;
    }

    private static double? Length(string attributes, string name)
    {
        // The lookbehind stops names such as stroke-width from matching width. A value with an
        // unlisted unit, such as a percentage, does not match, and null is returned.
        var match = System.Text.RegularExpressions.Regex.Match(attributes,
            "(?<![\\w:-])" + name + "\\s*=\\s*[\"']\\s*([0-9.]+)\\s*(px|pt|mm|cm|in)?\\s*[\"']",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        var number = double.Parse(match.Groups[1].Value,
            System.Globalization.CultureInfo.InvariantCulture);
        // A value with no unit, or with px, is taken as pixels. For example, 12pt gives 16 and 1in
        // gives 96.
        return match.Groups[2].Value.ToLowerInvariant() switch
        {
            "pt" => number * PixelsPerInch / 72.0,
            "mm" => number * PixelsPerInch / 25.4,
            "cm" => number * PixelsPerInch / 2.54,
            "in" => number * PixelsPerInch,
            _ => number
        };
    }

    [GeneratedRegex("<svg\\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SvgTag();

    /// <summary>
    /// Groups 3 and 4 hold the viewBox width and height; the minimum x and y in groups 1 and 2 are
    /// not used.
    /// </summary>
    [GeneratedRegex(
        "viewBox\\s*=\\s*[\"']\\s*(-?[0-9.]+)[ ,]+(-?[0-9.]+)[ ,]+([0-9.]+)[ ,]+([0-9.]+)\\s*[\"']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ViewBox();
}
