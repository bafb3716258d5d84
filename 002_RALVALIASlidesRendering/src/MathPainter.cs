/*
 * Lays out Office Math Markup (OMML) equations as a tree of boxes and paints them on a Skia
 * canvas. When an equation cannot be typeset, it falls back to drawing its linear plain text. Draw
 * parses the markup through Typeset, which hands the root element to a Layout. Layout.BoxOf
 * recurses over the elements and builds each Box from child boxes using Row, Scripts and the
 * construct-specific helpers. Every helper returns null on anything it does not accept, and that
 * null travels up to Draw, which then takes the text path. DrawBox only runs on a box that has
 * already been checked for size, and it scales that box to fit the target bounds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Linq;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

[SuppressMessage("Design", "CA1031", Justification = "Malformed equations fall back to validated plain text.")]
internal static class MathPainter
{
    /// <summary>
    /// Font sizes outside (0, 1000] fall back to 28. A typeset box is only drawn if both of its
    /// sides fall in (0, 100000], so an empty or runaway layout also ends up on the text path.
    /// </summary>
    public static void Draw(SKCanvas canvas, DisplayMath math, SKRect bounds, RenderContext context)
    {
        var size = math.FontSize > 0 && math.FontSize <= 1000 ? math.FontSize : 28;
        var ink = ColorMath.ToSkia(math.Color);
        // OMML is typeset natively first; inline formulas skip this step.
        // Rejection of any element/size falls through to the plain-text path.
        if (!string.IsNullOrWhiteSpace(math.Omml) && !math.Inline)
        {
            var box = Typeset(math.Omml, size, math.FontFamily, context);
            if (box is not null && box.Width > 0 && box.Height > 0
                && box.Width <= 100000 && box.Height <= 100000)
            {
                DrawBox(canvas, box, bounds, ink);
                return;
            }
        }
        // Plain-text otherwise: PlainText (linear OMML reading) is preferred;
        // the LaTeX source is the last resort.
        var source = string.IsNullOrEmpty(math.PlainText) ? math.Latex : math.PlainText;
        if (source.Length > 0)
        {
            TextPainter.DrawString(canvas, context, source, size, ink, bounds,
                string.IsNullOrEmpty(math.FontFamily) ? "Times New Roman" : math.FontFamily,
                "left");
        }
    }

    /// <summary>
    /// One positioned text run. X is the left edge and Baseline the y of the baseline, both
    /// relative to the top-left corner of the box that owns the glyph, with y increasing downward.
    /// </summary>
    private sealed class Glyph(string text, FontStyleResources font, double x, double baseline)
    {
        public string Text { get; } = text;
        public FontStyleResources Font { get; } = font;
        public double X { get; set; } = x;
        public double Baseline { get; set; } = baseline;
    }

    /// <summary>
    /// A straight stroked segment, such as a fraction bar or a radical's overline, in the same
    /// coordinates as Glyph. Width is the stroke thickness.
    /// </summary>
    private sealed class Rule
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Width { get; set; }
    }

    /// <summary>
    /// The unit of layout. Baseline is measured down from the top edge, so the box reaches Height -
    /// Baseline below its baseline. Glyphs and Rules are already positioned inside the box.
    /// </summary>
    private sealed class Box
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Baseline { get; set; }
        public List<Glyph> Glyphs { get; } = [];
        public List<Rule> Rules { get; } = [];
    }

    /// <summary>
    /// Copies every glyph and rule of box into target, shifted by (x, y). New objects are created,
    /// so the source box can be placed again or reused without being changed.
    /// </summary>
    private static void Append(Box target, Box box, double x, double y)
    {
        foreach (var glyph in box.Glyphs)
        {
            target.Glyphs.Add(new Glyph(glyph.Text, glyph.Font, glyph.X + x, glyph.Baseline + y));
        }
        foreach (var rule in box.Rules)
        {
            target.Rules.Add(new Rule
            {
                X1 = rule.X1 + x,
                X2 = rule.X2 + x,
                Y1 = rule.Y1 + y,
                Y2 = rule.Y2 + y,
                Width = rule.Width
            });
        }
    }

    /// <summary>
    /// Places boxes side by side on a shared baseline. Example: a box with baseline 10 and height
    /// 14 next to one with baseline 6 and height 12 gives baseline 10 and 6 below it, so height is
    /// 16, and the second box is shifted down by 4. An empty list yields a zero-size box.
    /// </summary>
    private static Box Row(IReadOnlyList<Box> boxes)
    {
        var baseline = boxes.Count == 0 ? 0 : boxes.Max(box => box.Baseline);
        var below = boxes.Count == 0 ? 0 : boxes.Max(box => box.Height - box.Baseline);
        var result = new Box
        {
            Width = boxes.Sum(box => box.Width),
            Height = baseline + below,
            Baseline = baseline
        };
        var x = 0d;
        foreach (var box in boxes)
        {
            Append(result, box, x, baseline - box.Baseline);
            x += box.Width;
        }
        return result;
    }

    private static Box Scripts(Box baseBox, Box? upper, Box? lower, double size)
    {
        // Raise is the y offset of the superscript relative to the base. It puts the superscript's
        // bottom 0.35·size above the base's baseline and can go negative. Example: size 20, base
        // baseline 15, superscript height 10 gives 15 - 7 - 10 = -2.
        var raise = upper is null ? 0 : baseBox.Baseline - size * 0.35 - upper.Height;
        // The subscript's top sits 0.12·size below the base's baseline.
        var drop = baseBox.Baseline + size * 0.12;
        // A negative raise would put the superscript above the box, so everything is pushed down
        // by top instead. In the example above, top is 2 and the superscript lands at y 0.
        var top = Math.Max(0, -raise);
        // Scripts share one column after the base, separated from it by a 0.05·size gap, and the
        // column is as wide as the wider script.
        var width = baseBox.Width + Math.Max(upper?.Width ?? 0, lower?.Width ?? 0) + size * 0.05;
        var height = Math.Max(top + baseBox.Height, lower is null ? 0 : top + drop + lower.Height);
        var result = new Box { Width = width, Height = height, Baseline = baseBox.Baseline + top };
        Append(result, baseBox, 0, top);
        if (upper is not null) Append(result, upper, baseBox.Width + size * 0.05, top + raise);
        if (lower is not null) Append(result, lower, baseBox.Width + size * 0.05, top + drop);
        return result;
    }

    /// <summary>
    /// NodeBudget limits how many BoxOf calls one equation may make, and MaxDepth limits nesting.
    /// Exceeding either makes the whole equation fall back to text.
    /// </summary>
    private const int NodeBudget = 10_000;
    private const int MaxDepth = 48;

    /// <summary>
    /// Holds the font context and family shared by one equation's layout, plus the remaining node
    /// budget. Typeset creates a new Layout per equation, so the budget is not carried over between
    /// equations.
    /// </summary>
    private sealed class Layout(RenderContext context, string family)
    {
        private readonly RenderContext _context = context;
        private readonly string _family = family;
        private int _budget = NodeBudget;

        /// <summary>
        /// Returns the box for an OMML element, or null when the element, its size or the budget is
        /// rejected. Every recursive call passes depth + 1, and each call spends one unit of
        /// budget, even when it is rejected.
        /// </summary>
        public Box? BoxOf(XElement node, double size, int depth = 0)
        {
            _budget--;
            if (_budget < 0 || depth > MaxDepth || size < 1 || size > 1000)
            {
                return null;
            }
            // Reads the attribute key of the property child name inside this element's first
            // property container (a child whose local name ends in "Pr"). Matching is by local
            // name only, so namespace prefixes do not matter. Returns null if any step is missing.
            string? Property(string name, string key = "val") =>
                node.Elements().FirstOrDefault(child => child.Name.LocalName.EndsWith("Pr", StringComparison.Ordinal))
                    ?.Elements().FirstOrDefault(child => child.Name.LocalName == name)
                    ?.Attributes().FirstOrDefault(a => a.Name.LocalName == key)?.Value;
            // Returns true unless the property is "1", "true" or "on", so a missing property
            // counts as not hidden. Callers use the result as "show this part".
            bool Flag(string name)
            {
                var value = Property(name);
                return value is not ("1" or "true" or "on");
            }
            // Property containers are excluded here so that they are never laid out as content.
            var children = node.Elements()
                .Where(child => !child.Name.LocalName.EndsWith("Pr", StringComparison.Ordinal)).ToList();
            switch (node.Name.LocalName)
            {
                // Plain containers lay their children out in a row. One child that cannot be laid
                // out rejects the whole container.
                case "oMathPara" or "oMath" or "num" or "lim" or "den"
                    or "sup" or "sub" or "deg" or "box" or "e":
                {
                    var boxes = new List<Box>();
                    foreach (var child in children)
                    {
                        var box = BoxOf(child, size, depth + 1);
                        if (box is null) return null;
                        boxes.Add(box);
                    }
                    return Row(boxes);
                }
                case "r":
                    // A run is accepted only if it contains text elements and nothing else. A
                    // break anywhere rejects it, because a single box has no line breaking.
                    if (!children.All(child => child.Name.LocalName is "t" or "brk")
                        || children.Any(child => child.Name.LocalName == "brk"))
                    {
                        return null;
                    }
                    return Glyph(string.Concat(children.Where(child => child.Name.LocalName == "t")
                        .Select(child => child.Value)), size);
                case "t":
                    return Glyph(node.Value, size);
                case "f":
                    return Fraction(node, size, depth, Property("type"));
                // Scripts are laid out at 65% of the base size. A missing base rejects the
                // element, while a missing sup or sub just leaves that side empty.
                case "sSup" or "sSub" or "sSubSup":
                {
                    var baseNode = Child(node, "e");
                    var baseBox = baseNode is null ? null : BoxOf(baseNode, size, depth + 1);
                    if (baseBox is null) return null;
                    Box? upper = null, lower = null;
                    var supNode = Child(node, "sup");
                    if (supNode is not null)
                    {
                        if (BoxOf(supNode, size * 0.65, depth + 1) is not { } b) return null;
                        upper = b;
                    }
                    var subNode = Child(node, "sub");
                    if (subNode is not null)
                    {
                        if (BoxOf(subNode, size * 0.65, depth + 1) is not { } b) return null;
                        lower = b;
                    }
                    return Scripts(baseBox, upper, lower, size);
                }
                case "rad":
                    return Radical(node, size, depth, Flag("degHide"));
                case "d":
                    return Delimiters(node, size, depth, Property);
                case "nary":
                    return NAry(node, size, depth, Property, Flag("supHide"), Flag("subHide"));
                case "m":
                    return Matrix(node, size, depth);
                // Equation arrays stack their rows left-aligned with a 0.25·size gap and take the
                // first row's baseline. Zero rows or more than 128 rows are rejected.
                case "eqArr":
                {
                    var rows = new List<Box>();
                    foreach (var row in Children(node, "e"))
                    {
                        var box = BoxOf(row, size, depth + 1);
                        if (box is null) return null;
                        rows.Add(box);
                    }
                    if (rows.Count > 128 || rows.Count == 0) return null;
                    var gap = size * 0.25;
                    var stacked = new Box
                    {
                        Width = rows.Max(row => row.Width),
                        Height = rows.Sum(row => row.Height) + gap * (rows.Count - 1),
                        Baseline = rows[0].Baseline
                    };
                    var slot = 0d;
                    foreach (var row in rows)
                    {
                        Append(stacked, row, 0, slot);
                        slot += row.Height + gap;
                    }
                    return stacked;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only bar, noBar or unset fraction types are typeset. Any other type returns null, so the
        /// equation is drawn as text.
        /// </summary>
        private Box? Fraction(XElement node, double size, int depth, string? type)
        {
            if ((type is null or "bar" or "noBar") is false)
            {
                return null;
            }
            if (Child(node, "num") is not { } numNode || Child(node, "den") is not { } denNode)
            {
                return null;
            }
            // Numerator and denominator are laid out at 90% of the size.
            if (BoxOf(numNode, size * 0.9, depth + 1) is not { } num ||
                BoxOf(denNode, size * 0.9, depth + 1) is not { } den)
            {
                return null;
            }
            // Example at size 20 with a numerator of height 20: pad is max(2, 2.6) = 2.6, the bar
            // sits at 22.6, the denominator starts at 26.2, and the baseline is 22.6 + 4.4 = 27.
            var pad = Math.Max(2, size * 0.13);
            var width = Math.Max(num.Width, den.Width) + pad * 2;
            var axis = num.Height + pad;
            var result = new Box
            {
                Width = width,
                Height = num.Height + den.Height + pad * 2 + 1,
                Baseline = axis + size * 0.22
            };
            Append(result, num, (width - num.Width) / 2, 0);
            // The extra 1 unit leaves room for the bar between the padding above and below it.
            Append(result, den, (width - den.Width) / 2, axis + pad + 1);
            if (type != "noBar")
            {
                result.Rules.Add(new Rule
                {
                    X1 = 0,
                    Y1 = axis,
                    X2 = width,
                    Y2 = axis,
                    Width = Math.Max(0.6, size / 22)
                });
            }
            return result;
        }

        /// <summary>
        /// showDegree comes from Flag("degHide"), so the degree is drawn unless it is hidden. The
        /// degree is laid out at half size and shifts the sign right by 65% of its width.
        /// </summary>
        private Box? Radical(XElement node, double size, int depth, bool showDegree)
        {
            var eNode = Child(node, "e");
            var inner = eNode is null ? null : BoxOf(eNode, size, depth + 1);
            if (inner is null)
            {
                return null;
            }
            Box? degree = null;
            if (showDegree && Child(node, "deg") is { } degNode)
            {
                if (BoxOf(degNode, size * 0.5, depth + 1) is not { } d) return null;
                degree = d;
            }
            // The sign glyph's font size grows with the radicand, to at least 1.12 times its
            // height, so tall contents get a taller sign.
            var sign = Glyph("√", Math.Max(size, inner.Height * 1.12));
            var indent = (degree?.Width ?? 0) * 0.65;
            // Aligning to whichever baseline is lower keeps both the sign and the radicand, which
            // is dropped at least 3 units, inside the box.
            var baseline = Math.Max(sign.Baseline, inner.Baseline + 3);
            var result = new Box
            {
                Width = indent + sign.Width + inner.Width + 2,
                Height = baseline + Math.Max(sign.Height - sign.Baseline, inner.Height - inner.Baseline),
                Baseline = baseline
            };
            Append(result, sign, indent, baseline - sign.Baseline);
            Append(result, inner, indent + sign.Width, baseline - inner.Baseline);
            if (degree is not null)
            {
                Append(result, degree, 0, Math.Max(0, baseline - size * 0.85 - degree.Height));
            }
            // The overline sits 1 unit above the radicand's top and starts at 80% of the sign's
            // width, so it joins the sign's stroke. It never goes above y 0.
            var vinculum = Math.Max(0, baseline - inner.Baseline - 1);
            result.Rules.Add(new Rule
            {
                X1 = indent + sign.Width * 0.8,
                Y1 = vinculum,
                X2 = result.Width,
                Y2 = vinculum,
                Width = Math.Max(0.6, size / 22)
            });
            return result;
        }

        /// <summary>
        /// Operands are separated by sepChr, defaulting to "|", and wrapped in begChr and endChr,
        /// defaulting to parentheses. The property lookup reads this d element's own properties.
        /// Fence glyphs are set at a font size of max(size, 0.95 × body height), so they stretch
        /// with tall contents.
        /// </summary>
        private Box? Delimiters(XElement node, double size, int depth, Func<string, string, string?> property)
        {
            var operands = Children(node, "e").ToList();
            if (operands.Count == 0)
            {
                return null;
            }
            var pieces = new List<Box>();
            for (var i = 0; i < operands.Count; i++)
            {
                if (i > 0)
                {
                    pieces.Add(Glyph(property("sepChr", "val") ?? "|", size));
                }
                var box = BoxOf(operands[i], size, depth + 1);
                if (box is null) return null;
                pieces.Add(box);
            }
            var body = Row(pieces);
            var height = Math.Max(size, body.Height * 0.95);
            return Row([Glyph(property("begChr", "val") ?? "(", height), body,
                Glyph(property("endChr", "val") ?? ")", height)]);
        }

        /// <summary>
        /// showUpper and showLower come from Flag on supHide and subHide. Limits are laid out at
        /// 60% of the size, and the operator sign (chr, default integral) at 140%.
        /// </summary>
        private Box? NAry(
            XElement node,
            double size,
            int depth,
            Func<string, string, string?> property,
            bool showUpper,
            bool showLower)
        {
            var eNode = Child(node, "e");
            var inner = eNode is null ? null : BoxOf(eNode, size, depth + 1);
            if (inner is null)
            {
                return null;
            }
            var sign = Glyph(property("chr", "val") ?? "∫", size * 1.4);
            Box? upper = null, lower = null;
            if (showUpper && Child(node, "sup") is { } supNode)
            {
                if (BoxOf(supNode, size * 0.6, depth + 1) is not { } b) return null;
                upper = b;
            }
            if (showLower && Child(node, "sub") is { } subNode)
            {
                if (BoxOf(subNode, size * 0.6, depth + 1) is not { } b) return null;
                lower = b;
            }
            Box signPart;
            // With limLoc "subSup" the limits are attached beside the sign like scripts. Any other
            // value stacks them centered above and below the sign, with a 2-unit gap.
            if (property("limLoc", "val") == "subSup")
            {
                signPart = Scripts(sign, upper, lower, size);
            }
            else
            {
                var width = Math.Max(sign.Width, Math.Max(upper?.Width ?? 0, lower?.Width ?? 0));
                var top = upper is null ? 0 : upper.Height + 2;
                var stacked = new Box
                {
                    Width = width,
                    Height = top + sign.Height + (lower is null ? 0 : lower.Height + 2),
                    Baseline = top + sign.Baseline
                };
                if (upper is not null) Append(stacked, upper, (width - upper.Width) / 2, 0);
                Append(stacked, sign, (width - sign.Width) / 2, top);
                if (lower is not null)
                {
                    Append(stacked, lower, (width - lower.Width) / 2, top + sign.Height + 2);
                }
                signPart = stacked;
            }
            // A space glyph at 0.4·size separates the operator part from its operand.
            return Row([signPart, Glyph(" ", size * 0.4), inner]);
        }

        /// <summary>
        /// Matrices may have at most 64 rows and 64 cells per row, and must be rectangular. Any
        /// ragged row or empty matrix is rejected.
        /// </summary>
        private Box? Matrix(XElement node, double size, int depth)
        {
            var rows = Children(node, "mr").ToList();
            if (rows.Count > 64 || rows.Count == 0)
            {
                return null;
            }
            var matrix = new List<List<Box>>();
            foreach (var rowNode in rows)
            {
                var cells = Children(rowNode, "e").ToList();
                if (cells.Count > 64) return null;
                var row = new List<Box>();
                foreach (var cellNode in cells)
                {
                    var cell = BoxOf(cellNode, size, depth + 1);
                    if (cell is null) return null;
                    row.Add(cell);
                }
                matrix.Add(row);
            }
            var columns = matrix.Max(row => row.Count);
            if (columns == 0 || matrix.Any(row => row.Count != columns)) return null;
            // Each column is as wide as its widest cell and each row as tall as its tallest cell.
            // Cells are centered inside their slot.
            var widths = Enumerable.Range(0, columns)
                .Select(column => matrix.Max(row => row[column].Width)).ToList();
            var heights = matrix.Select(row => row.Max(cell => cell.Height)).ToList();
            var gap = size * 0.6;
            var vgap = size * 0.25;
            var result = new Box
            {
                Width = widths.Sum() + gap * (columns - 1),
                Height = heights.Sum() + vgap * (rows.Count - 1),
                Baseline = (heights.Sum() + vgap * (rows.Count - 1)) / 2 + size * 0.22
            };
            var y = 0d;
            for (var r = 0; r < matrix.Count; r++)
            {
                var x = 0d;
                for (var c = 0; c < matrix[r].Count; c++)
                {
                    var cell = matrix[r][c];
                    Append(result, cell, x + (widths[c] - cell.Width) / 2,
                        y + (heights[r] - cell.Height) / 2);
                    x += widths[c] + gap;
                }
                y += heights[r] + vgap;
            }
            return result;
        }

        /// <summary>
        /// Builds a one-glyph box from the font metrics. The baseline is the ascent, and the height
        /// also includes descent and leading. This helper does not spend node budget.
        /// </summary>
        private Box Glyph(string text, double size)
        {
            var font = _context.TextStyles.Get(_family, size, 400, false);
            var width = font.Measure(text);
            return new Box
            {
                Width = width,
                Height = font.Ascent + font.Descent + font.Leading,
                Baseline = font.Ascent,
                Glyphs = { new Glyph(text, font, 0, font.Ascent) }
            };
        }

        private static XElement? Child(XElement node, string name) =>
            node.Elements().FirstOrDefault(child => child.Name.LocalName == name);

        private static IEnumerable<XElement> Children(XElement node, string name) =>
            node.Elements().Where(child => child.Name.LocalName == name);
    }

    /// <summary>
    /// Inputs longer than 1,048,576 characters and XML that does not parse, or has no root element,
    /// return null, which sends Draw to the text path.
    /// </summary>
    private static Box? Typeset(string omml, double size, string family, RenderContext context)
    {
        if (omml.Length > 1_048_576) return null;
        XElement root;
        try
        {
            root = XDocument.Parse(omml).Root
                ?? throw new XmlException("No root.");
        }
        catch (XmlException)
        {
            return null;
        }
        var layout = new Layout(context, string.IsNullOrEmpty(family) ? "Times New Roman" : family);
        return layout.BoxOf(root, size);
    }

    private static void DrawBox(SKCanvas canvas, Box box, SKRect bounds, SKColor ink)
    {
        // The scale only shrinks, never enlarges, so the box fits inside bounds. A box already
        // smaller than the bounds is drawn at its natural size.
        var scale = (float)Math.Min(1, Math.Min(bounds.Width / box.Width, bounds.Height / box.Height));
        // Guards against a non-finite or non-positive scale, for example from an empty bounds
        // rectangle, before any change is made to the canvas state.
        if (!float.IsFinite(scale) || scale <= 0) return;
        // The save count is restored in finally, so the clip, translation and scale never leak to
        // later drawing, even if painting throws.
        var state = canvas.Save();
        try
        {
            canvas.ClipRect(bounds, SKClipOperation.Intersect, true);
            // The box is left-aligned and vertically centered in bounds, using its scaled height.
            canvas.Translate(bounds.Left, (float)(bounds.MidY - box.Height * scale / 2));
            canvas.Scale(scale);
            using var rulePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = ink };
            foreach (var rule in box.Rules)
            {
                // Stroke widths are given in layout units, so the canvas scale also thins the
                // rules.
                rulePaint.StrokeWidth = (float)rule.Width;
                canvas.DrawLine((float)rule.X1, (float)rule.Y1, (float)rule.X2, (float)rule.Y2, rulePaint);
            }
            using var textPaint = new SKPaint { IsAntialias = true, Color = ink };
            foreach (var glyph in box.Glyphs)
            {
                TextPainter.DrawRun(canvas, textPaint, glyph.Text,
                    new TextRunStyle(glyph.Font, ink, false, 0, 0), false,
                    (float)glyph.X, (float)glyph.Baseline);
            }
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }
}
