/*
 * Turns SVG-style path data text into SkiaSharp paths with the even-odd fill rule, and builds
 * plain rectangle paths with the same rule. Parse drives a span-based Reader that skips whitespace
 * and commas, takes command letters and scans numbers. Parse keeps the current point, the subpath
 * start and the last control point so that relative, smooth and close commands resolve to absolute
 * coordinates. On malformed input it stops and returns whatever was drawn so far, or null when no
 * drawing segment was emitted.
 */
using System;
using System.Globalization;
using SkiaSharp;
namespace RALVALIA.Slides.Rendering;

internal static class PathData
{
    public static SKPath? Parse(string data)
    {
        // Blank input gives null rather than an empty path, the same result as text that draws
        // nothing.
        if (string.IsNullOrWhiteSpace(data)) return null;
        using var builder = new SKPathBuilder { FillType = SKPathFillType.EvenOdd };
        var reader = new Reader(data);
        // A space means no command has been read yet, so numbers appearing before any letter make
        // the whole parse return null.
        char command = ' ';
        // Current point, start of the current subpath (restored by Z), and the last control point
        // that the smooth commands S and T reflect.
        float x = 0, y = 0, startX = 0, startY = 0, lastControlX = 0, lastControlY = 0;
        // The two curve flags record whether the previous segment was a cubic or a quadratic; used
        // is set only by drawing segments, so text holding nothing but moves returns null.
        bool hasCubic = false, hasQuadratic = false, used = false;
        while (reader.SkipSeparators())
        {
            // Without a new letter, the previous command repeats with the next group of numbers.
            if (reader.IsCommand)
            {
                command = reader.TakeCommand();
                // Close returns the current point to the subpath start and clears smoothing; it
                // reads no numbers.
                if (command is 'Z' or 'z')
                {
                    builder.Close();
                    x = startX;
                    y = startY;
                    hasCubic = hasQuadratic = false;
                    continue;
                }
            }
            else if (command == ' ') return null;

            // Lowercase commands offset from the current point, so at (10,5) the input "l 3 4"
            // ends at (13,9).
            bool relative = char.IsLower(command);
            char normal = char.ToUpperInvariant(command);
            float baseX = relative ? x : 0, baseY = relative ? y : 0;
            bool cubic = false, quadratic = false;

            switch (normal)
            {
                case 'M':
                    // Running out of numbers keeps the segments already built, or gives null if
                    // none were drawn; every case below follows this rule.
                    if (!reader.TryNumber(out var mx) || !reader.TryNumber(out var my)) return used ? builder.Detach() : null;
                    x = baseX + mx;
                    y = baseY + my;
                    startX = x;
                    startY = y;
                    builder.MoveTo(x, y);
                    // Extra pairs after a move become line-tos with the same case, so "M 0 0 10
                    // 10" draws a line to (10,10).
                    command = relative ? 'l' : 'L';
                    break;
                case 'L':
                    if (!reader.TryNumber(out var lx) || !reader.TryNumber(out var ly)) return used ? builder.Detach() : null;
                    x = baseX + lx;
                    y = baseY + ly;
                    builder.LineTo(x, y);
                    used = true;
                    break;
                case 'H':
                    if (!reader.TryNumber(out var hx)) return used ? builder.Detach() : null;
                    x = baseX + hx;
                    builder.LineTo(x, y);
                    used = true;
                    break;
                case 'V':
                    if (!reader.TryNumber(out var vy)) return used ? builder.Detach() : null;
                    y = baseY + vy;
                    builder.LineTo(x, y);
                    used = true;
                    break;
                case 'Q':
                    if (!reader.TryNumber(out var q1x) || !reader.TryNumber(out var q1y) || !reader.TryNumber(out var q2x) || !reader.TryNumber(out var q2y)) return used ? builder.Detach() : null;
                    lastControlX = baseX + q1x;
                    lastControlY = baseY + q1y;
                    x = baseX + q2x;
                    y = baseY + q2y;
                    builder.QuadTo(lastControlX, lastControlY, x, y);
                    quadratic = true;
                    used = true;
                    break;
                case 'T':
                    if (!reader.TryNumber(out var t2x) || !reader.TryNumber(out var t2y)) return used ? builder.Detach() : null;
                    // T mirrors the previous quadratic control through the current point: control
                    // (4,0) and current (6,2) give (8,4). If no quadratic came just before, the
                    // control is the current point itself.
                    float tcx = hasQuadratic ? 2 * x - lastControlX : x;
                    float tcy = hasQuadratic ? 2 * y - lastControlY : y;
                    lastControlX = tcx;
                    lastControlY = tcy;
                    x = baseX + t2x;
                    y = baseY + t2y;
                    builder.QuadTo(tcx, tcy, x, y);
                    quadratic = true;
                    used = true;
                    break;
                case 'C':
                    if (!reader.TryNumber(out var c1x) || !reader.TryNumber(out var c1y) || !reader.TryNumber(out var c2x) || !reader.TryNumber(out var c2y) || !reader.TryNumber(out var c3x) || !reader.TryNumber(out var c3y)) return used ? builder.Detach() : null;
                    lastControlX = baseX + c2x;
                    lastControlY = baseY + c2y;
                    builder.CubicTo(baseX + c1x, baseY + c1y, lastControlX, lastControlY, baseX + c3x, baseY + c3y);
                    x = baseX + c3x;
                    y = baseY + c3y;
                    cubic = true;
                    used = true;
                    break;
                case 'S':
                    if (!reader.TryNumber(out var s2x) || !reader.TryNumber(out var s2y) || !reader.TryNumber(out var s3x) || !reader.TryNumber(out var s3y)) return used ? builder.Detach() : null;
                    // S mirrors the second control of the previous cubic in the same way, falling
                    // back to the current point after any other segment.
                    float s1x = hasCubic ? 2 * x - lastControlX : x;
                    float s1y = hasCubic ? 2 * y - lastControlY : y;
                    lastControlX = baseX + s2x;
                    lastControlY = baseY + s2y;
                    builder.CubicTo(s1x, s1y, lastControlX, lastControlY, baseX + s3x, baseY + s3y);
                    x = baseX + s3x;
                    y = baseY + s3y;
                    cubic = true;
                    used = true;
                    break;
                case 'A':
                    if (!reader.TryNumber(out var rx) || !reader.TryNumber(out var ry) || !reader.TryNumber(out var rotation) || !reader.TryNumber(out var large) || !reader.TryNumber(out var sweep) || !reader.TryNumber(out var ex) || !reader.TryNumber(out var ey)) return used ? builder.Detach() : null;
                    x = baseX + ex;
                    y = baseY + ey;
                    // Any nonzero flag value counts as set; a sweep flag of 1 maps to clockwise.
                    builder.ArcTo(rx, ry, rotation, large != 0 ? SKPathArcSize.Large : SKPathArcSize.Small, sweep != 0 ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise, x, y);
                    used = true;
                    break;
                default:
                    // An unrecognised letter ends parsing at that point.
                    return used ? builder.Detach() : null;
            }
            // The flags come only from this segment's locals, so a line or arc between curves
            // turns off smoothing for the next S or T.
            hasCubic = cubic;
            hasQuadratic = quadratic;
        }
        return used ? builder.Detach() : null;
    }

    /// <summary>
    /// Builds a closed rectangle with the even-odd rule, matching parsed paths.
    /// </summary>
    public static SKPath Rectangle(SKRect rect)
    {
        using var builder = new SKPathBuilder { FillType = SKPathFillType.EvenOdd };
        builder.AddRect(rect);
        return builder.Detach();
    }

    /// <summary>
    /// Forward-only cursor over the text; as a ref struct it lives only on the stack while Parse
    /// runs.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<char> _text;
        private int _position;
        public Reader(ReadOnlySpan<char> text) { _text = text; _position = 0; }
        /// <summary>
        /// E and e are never commands, because they can only belong to an exponent.
        /// </summary>
        public readonly bool IsCommand => _position < _text.Length && char.IsLetter(_text[_position]) && _text[_position] != 'E' && _text[_position] != 'e';

        public bool SkipSeparators()
        {
            while (_position < _text.Length && (char.IsWhiteSpace(_text[_position]) || _text[_position] == ','))
                _position++;
            // Returns whether any text is left after the separators.
            return _position < _text.Length;
        }

        public char TakeCommand() => _text[_position++];

        /// <summary>
        /// Scans an optional sign, integer digits, an optional fraction and an optional exponent,
        /// with at least one mantissa digit required. A sign is accepted only at the start, so
        /// "10-5" reads as 10 and then -5, and "1.5.5" reads as 1.5 and then .5.
        /// </summary>
        public bool TryNumber(out float value)
        {
            value = 0;
            if (!SkipSeparators()) return false;
            int start = _position;
            if (_text[_position] is '+' or '-') _position++;
            bool digits = false;
            while (_position < _text.Length && char.IsAsciiDigit(_text[_position]))
            {
                _position++;
                digits = true;
            }
            if (_position < _text.Length && _text[_position] == '.')
            {
                _position++;
                while (_position < _text.Length && char.IsAsciiDigit(_text[_position]))
                {
                    _position++;
                    digits = true;
                }
            }
            if (digits && _position < _text.Length && _text[_position] is 'E' or 'e')
            {
                int exponentStart = _position++;
                if (_position < _text.Length && _text[_position] is '+' or '-') _position++;
                bool exponent = false;
                while (_position < _text.Length && char.IsAsciiDigit(_text[_position]))
                {
                    _position++;
                    exponent = true;
                }
                // An exponent marker without digits is given back, so "2e" reads as 2.
                if (!exponent) _position = exponentStart;
            }
            if (!digits)
            {
                // Rewinds so that a failed read leaves the cursor where it was.
                _position = start;
                return false;
            }
            // Values that parse to infinity, such as 1e40 overflowing float, are rejected.
            return float.TryParse(_text[start.._position], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);
        }
    }
}
