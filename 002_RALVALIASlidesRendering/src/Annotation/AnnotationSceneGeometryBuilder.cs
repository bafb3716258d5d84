/*
 * Groups display-list elements by source id into one annotation object each, taking the union of
 * their frames as a baseline rectangle and reusing a live object state when one exists for that
 * id. For eligible objects it lays text and tables out again, splits each laid-out fragment into
 * whitespace-separated words, and measures each word from glyph-cluster boxes. Word, cell and row
 * rectangles are computed in element-local coordinates and then passed through MapPoint, which
 * moves them from the baseline rectangle into the live state's scaled and rotated space.
 * MeasureTable reuses MeasureText for each cell, and a running paragraphBase keeps paragraph
 * numbers continuous across every visual and cell of one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering.Annotation;

/// <summary>
/// Projects a rendered display list into live annotation coordinates. It produces object states
/// and word, cell and row snap targets.
/// </summary>
public sealed class AnnotationSceneGeometryBuilder
{
    /// <summary>
    /// A fresh TextStyleCache is built on this map for each Build call.
    /// </summary>
    private readonly SlideFontMap _fonts;

    /// <summary>Creates a geometry builder using the shared slide font resolver.</summary>
    public AnnotationSceneGeometryBuilder(SlideFontMap? fonts = null)
    {
        // A null argument falls back to the shared default map.
        _fonts = fonts ?? SlideFontMap.Default;
    }

    /// <summary>
    /// Builds object states plus per-word hit/snap targets.
    /// Passing <paramref name="currentObjects"/> reuses existing object states by element id while
    /// measuring word geometry against their current bounds.
    /// </summary>
    public AnnotationSceneGeometry Build(DisplayList list, IReadOnlyList<AnnotationObjectState>? currentObjects = null)
    {
        ArgumentNullException.ThrowIfNull(list);
        // Keyed case-insensitively to match the source-id grouping below; a later state with the
        // same element id replaces an earlier one.
        var current = new Dictionary<string, AnnotationObjectState>(StringComparer.OrdinalIgnoreCase);
        if (currentObjects is not null)
        {
            foreach (var state in currentObjects) current[state.ElementId] = state;
        }

        var snaps = new List<AnnotationSnapTarget>();
        var objects = new List<AnnotationObjectState>();
        // Disposed when Build returns, so cached styles never outlive one call.
        using var styles = new TextStyleCache(_fonts);

        // Elements with a null or empty source id are dropped entirely; ids differing only in case
        // form one object.
        foreach (var atom in list.Elements.Where(e => !string.IsNullOrEmpty(e.SourceId)).GroupBy(e => e.SourceId!, StringComparer.OrdinalIgnoreCase))
        {
            var visuals = atom.ToArray();
            var first = visuals[0];
            // The baseline is the union of every visual's frame; frames (0,0,10,10) and
            // (5,5,10,10) give (0,0,15,15). Non-finite opacities count as 0.
            var baseline = Bounds(first.Frame);
            var maxOpacity = 0.0;
            foreach (var visual in visuals)
            {
                baseline = Union(baseline, Bounds(visual.Frame));
                maxOpacity = Math.Max(maxOpacity, double.IsFinite(visual.Opacity) ? visual.Opacity : 0);
            }
            // Reuse the existing object state when present. Once live state exists, a new object starts
            // with zero opacity and is therefore excluded from the snap candidates below.
            var state = current.GetValueOrDefault(atom.Key) ?? new AnnotationObjectState(
                atom.Key,
                baseline,
                first.Rotation,
                current.Count > 0 ? 0 : maxOpacity);
            objects.Add(state);

            // Ineligible objects still get a snap target, but with empty word, cell and row arrays
            // and the eligible flag false.
            var eligible = state.Opacity > 0.0 && Valid(state.Bounds);
            var words = new List<AnnotationMeasuredWord>();
            var cells = new List<AnnotationBounds>();
            var maxRowBottoms = new List<AnnotationBounds>();
            if (eligible)
            {
                // Paragraph numbers restart at 0 for each object and advance past every text body
                // and table cell in visual order.
                var paragraphBase = 0;
                foreach (var visual in visuals)
                {
                    // Hidden visuals add no words even when the object as a whole is visible.
                    if (visual.Opacity <= 0.0) continue;
                    var text = visual.Text;
                    if (text is not null)
                    {
                        // Text is measured in element-local coordinates, starting at the frame
                        // origin and spanning the full frame size.
                        MeasureText(text, visual, baseline, state, 0, 0, visual.Frame.Width, visual.Frame.Height,
                            paragraphBase, styles, words);
                        paragraphBase += text.Paragraphs.Count;
                    }

                    var table = visual.Table;
                    if (table is not null)
                    {
                        MeasureTable(table, visual, baseline, state, styles, words, cells, maxRowBottoms, ref paragraphBase);
                    }
                }
            }

            // The target carries the live state's bounds and rotation, not the baseline, so it
            // matches where the object is drawn now.
            snaps.Add(new AnnotationSnapTarget(atom.Key, state.Bounds, state.Rotation,
                words.ToArray(), cells.ToArray(), maxRowBottoms.ToArray(), eligible));
        }

        return new AnnotationSceneGeometry(snaps.ToArray(), objects.ToArray());
    }

    /// <summary>
    /// Reconstructs per-source word rectangles from the laid-out lines. Measurements keep
    /// paragraph-local source offsets.
    /// </summary>
    private static void MeasureText(
        DisplayText text,
        DisplayElement element,
        AnnotationBounds reference,
        AnnotationObjectState state,
        double offsetX,
        double offsetY,
        double width,
        double height,
        int paragraphBase,
        TextStyleCache styles,
        List<AnnotationMeasuredWord> output)
    {
        // Vertically flipped elements and vertical text ("vert", "vert270") produce no word
        // geometry.
        var flippedText = element.FlipV ||
            text.Vertical is "vert" or "vert270";
        if (flippedText) return;

        var insets = text.Insets;
        var innerWidth = width - insets.Left - insets.Right;
        var innerHeight = height - insets.Top - insets.Bottom;
        // Insets that use up the whole box leave no room for text, so nothing is measured.
        if (innerWidth <= 0 || innerHeight <= 0) return;

        var layout = TextLayoutEngine.Layout(text, innerWidth, innerHeight, styles);
        // Each paragraph is flattened to plain text by joining its runs, and word offsets and
        // substrings index into these strings.
        var paragraphs = text.Paragraphs.Select(p => string.Concat(p.Runs.Select(r => r.Text))).ToArray();
        for (var li = 0; li < layout.Lines.Count; li++)
        {
            var line = layout.Lines[li];
            // Lines pointing outside the paragraph array are skipped rather than throwing.
            if (line.ParagraphIndex < 0 || line.ParagraphIndex >= paragraphs.Length) continue;
            var paragraph = paragraphs[line.ParagraphIndex];

            // Alignment uses the used height of the line's own column. With innerHeight 100 and
            // usedHeight 40, middle gives 30 and bottom gives 60, and overflowing text clamps to
            // 0.
            var usedHeight = layout.UsedHeight[line.Column];
            var verticalOffset = text.VerticalAlignment switch
            {
                "middle" or "center" => Math.Max(0, (innerHeight - usedHeight) / 2),
                "bottom" => Math.Max(0, innerHeight - usedHeight),
                _ => 0,
            };
            // Despite its name this is horizontal: the left edge of the line's column. With column
            // 1, width 200 and spacing 20 it adds 220.
            var lineTop = offsetX + insets.Left + line.Column * (layout.ColumnWidth + layout.ColumnSpacing);
            var baselineY = offsetY + insets.Top + verticalOffset + line.Top + line.Baseline;
            var words = new Dictionary<int, WordBox>();
            // Searching for fragments whose offset is unknown starts from the line start, clamped
            // into the paragraph.
            var sourceCursor = Math.Clamp(line.Start, 0, paragraph.Length);
            foreach (var fragment in line.Fragments)
            {
                var fragmentStart = fragment.Start;
                // A negative start means the fragment's source offset is unknown. It is then found
                // by case-insensitive search in the rest of the line, and the fragment is skipped
                // if the text does not occur there.
                if (fragmentStart < 0)
                {
                    var lineEnd = Math.Min(paragraph.Length, line.Start + line.Length);
                    var searchLength = Math.Max(0, lineEnd - sourceCursor);
                    fragmentStart = paragraph.IndexOf(fragment.Text, sourceCursor, searchLength, StringComparison.OrdinalIgnoreCase);
                    if (fragmentStart < 0) continue;
                }
                // Fragments that would run past the paragraph end are skipped, which keeps the
                // word substrings below in range.
                if (fragmentStart > paragraph.Length || fragment.Text.Length > paragraph.Length - fragmentStart) continue;
                // The cursor only moves forward, so repeated text on a line matches its next
                // occurrence rather than the first.
                sourceCursor = Math.Max(sourceCursor, fragmentStart + fragment.Text.Length);

                var clusters = ClusterBoxes(fragment);
                var position = 0;
                // Tokens are runs of non-whitespace within the fragment; a trailing whitespace run
                // leaves position at the end and the loop exits.
                while (position < fragment.Text.Length)
                {
                    while (position < fragment.Text.Length && char.IsWhiteSpace(fragment.Text[position])) position++;
                    var tokenStart = position;
                    while (position < fragment.Text.Length && !char.IsWhiteSpace(fragment.Text[position])) position++;
                    if (position == tokenStart) continue;

                    var absoluteStart = fragmentStart + tokenStart;
                    var absoluteEnd = fragmentStart + position;
                    // Extend the token to the whole source word when a fragment boundary splits it.
                    while (absoluteStart > 0 && !char.IsWhiteSpace(paragraph[absoluteStart - 1])) absoluteStart--;
                    while (absoluteEnd < paragraph.Length && !char.IsWhiteSpace(paragraph[absoluteEnd])) absoluteEnd++;

                    // Each cluster overlapping the token widens the box. Cluster X is
                    // fragment-relative, and Raise lifts raised or lowered text off the baseline.
                    var hasBounds = false;
                    var bounds = default(AnnotationBounds);
                    var baseline = double.MinValue;
                    foreach (var cluster in clusters)
                    {
                        // Both ranges are fragment-local indices, so this is a plain half-open
                        // overlap test.
                        if (cluster.End <= tokenStart || cluster.Start >= position) continue;
                        var rect = new AnnotationBounds(lineTop + fragment.X + cluster.X,
                            baselineY - fragment.Style.Raise - cluster.Ascent, cluster.Width,
                            cluster.Ascent + cluster.Descent);
                        bounds = hasBounds ? Union(bounds, rect) : rect;
                        baseline = Math.Max(baseline, baselineY - fragment.Style.Raise);
                        hasBounds = true;
                    }
                    // Tokens made only of zero-width clusters get no box.
                    if (!hasBounds || bounds.Width <= 0) continue;

                    // Clipped to the text box (the frame or the table cell) in the same local
                    // coordinates.
                    bounds = Intersect(bounds, new AnnotationBounds(offsetX, offsetY, width, height));
                    if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                    // Keyed by the extended word start, so parts of one word split across
                    // fragments on the same line merge into one box. A word broken across lines
                    // gives one box per line.
                    if (words.TryGetValue(absoluteStart, out var existing))
                    {
                        words[absoluteStart] = existing with
                        {
                            Bounds = Union(existing.Bounds, bounds),
                            Baseline = Math.Max(existing.Baseline, baseline),
                        };
                    }
                    else
                    {
                        words[absoluteStart] = new WordBox(bounds, baseline, absoluteStart, absoluteEnd - absoluteStart);
                    }
                }
            }

            // Words are emitted in source order. The box becomes the axis-aligned hull of its
            // mapped corners, and the baseline is sampled at the word's horizontal middle.
            foreach (var box in words.Values.OrderBy(w => w.Start))
            {
                var visibleBounds = MapRect(box.Bounds, element, reference, state);
                var baselineMid = MapPoint(
                    box.Bounds.X + box.Bounds.Width / 2,
                    box.Baseline,
                    element,
                    reference,
                    state);
                // The text is the extended source word, and the paragraph index is made
                // object-wide by adding paragraphBase.
                output.Add(new AnnotationMeasuredWord(visibleBounds, baselineMid.Y, paragraph.Substring(box.Start, box.Length),
                    box.Start, box.Length, paragraphBase + line.ParagraphIndex));
            }
        }
    }

    /// <summary>
    /// Splits a fragment into per-cluster boxes. Shaped segments use the shaper's glyph clusters and
    /// advances; segments that cannot be shaped fall back to measuring each grapheme with the font.
    /// </summary>
    private static List<ClusterBox> ClusterBoxes(TextFragment fragment)
    {
        var boxes = new List<ClusterBox>();
        var style = fragment.Style;
        // The font splits the fragment into runs, each paired with the font that will draw it.
        var segments = style.Font.Segment(fragment.Text);
        var starts = new int[segments.Count];
        // Prefix sums turn segment-local offsets into fragment offsets; segment lengths 3 and 5
        // give starts 0 and 3.
        for (var i = 1; i < starts.Length; i++) starts[i] = starts[i - 1] + segments[i - 1].Segment.Length;
        var cursor = 0.0;
        for (var step = 0; step < segments.Count; step++)
        {
            // Right-to-left fragments visit segments from last to first, so the cursor still
            // advances left to right on the page.
            var segmentIndex = fragment.RightToLeft ? segments.Count - 1 - step : step;
            var (source, font) = segments[segmentIndex];
            var cursive = TextShaper.IsCursive(source);
            // Letter spacing is dropped for cursive scripts; otherwise it is added once after each
            // cluster.
            var kern = cursive ? 0 : style.Kern;
            var shaped = font.Shape(source, fragment.RightToLeft, style.Kern == 0 || cursive);
            // Without a shaping result each grapheme is measured directly with the font.
            if (shaped is null)
            {
                var textElements = System.Globalization.StringInfo.GetTextElementEnumerator(source);
                while (textElements.MoveNext())
                {
                    var localStart = textElements.ElementIndex;
                    var grapheme = (string)textElements.Current;
                    // X is the width of the segment text before the grapheme plus one kern per
                    // cluster in that text.
                    var graphemeX = font.Font.MeasureText(source.AsSpan(0, localStart));
                    var graphemeWidth = font.Font.MeasureText(grapheme) + kern;
                    boxes.Add(new ClusterBox(starts[segmentIndex] + localStart, starts[segmentIndex] + localStart + grapheme.Length,
                        cursor + graphemeX + TextRunStyle.ClusterCount(source[..localStart]) * kern, Math.Max(0, graphemeWidth),
                        font.Ascent, font.Descent + font.Leading));
                }

                // Advance once by the whole segment's measured width rather than summing grapheme widths.
                cursor += font.Font.MeasureText(source) + TextRunStyle.ClusterCount(source) * kern;
                continue;
            }

            // Converts font units to the font size; size 24 at 1000 units per em gives 0.024, so
            // an advance of 500 becomes 12.
            var scale = (double)font.Size / shaped.UnitsPerEm;
            for (var glyphIndex = 0; glyphIndex < shaped.Glyphs.Length; glyphIndex++)
            {
                // A glyph's cluster ends at the smallest greater cluster value, or at the segment
                // end. Clusters [0,0,2] on a 4-character segment give ranges 0–2, 0–2 and 2–4.
                var localStart = (int)shaped.Clusters[glyphIndex];
                var localEnd = source.Length;
                for (var i = 0; i < shaped.Clusters.Length; i++)
                    if (shaped.Clusters[i] > localStart) localEnd = Math.Min(localEnd, (int)shaped.Clusters[i]);
                var advance = shaped.Advances[glyphIndex] * scale;
                // Kern is added only after a cluster's last glyph, so a multi-glyph cluster is
                // spaced once.
                var final = glyphIndex + 1 == shaped.Glyphs.Length || shaped.Clusters[glyphIndex + 1] != shaped.Clusters[glyphIndex];
                // The glyph's X offset shifts its box but not the cursor.
                boxes.Add(new ClusterBox(starts[segmentIndex] + localStart, starts[segmentIndex] + localEnd,
                    cursor + shaped.XOffsets[glyphIndex] * scale, Math.Max(0, advance), font.Ascent, font.Descent + font.Leading));
                cursor += advance + (final ? kern : 0);
            }
        }
        return boxes;
    }

    /// <summary>
    /// Uses the table's own proportional grid dimensions to locate its cells on the slide. Each cell's
    /// text rectangle is then measured like a standalone text object with the cell's insets, while
    /// retaining the paragraph numbering shared with other text on the page.
    /// </summary>
    private static void MeasureTable(
        DisplayTable table,
        DisplayElement element,
        AnnotationBounds reference,
        AnnotationObjectState state,
        TextStyleCache styles,
        List<AnnotationMeasuredWord> words,
        List<AnnotationBounds> cells,
        List<AnnotationBounds> rowBounds,
        ref int paragraphBase)
    {
        // Without explicit heights, the row count is the furthest row any cell reaches, counting
        // zero or negative spans as 1; Row 2 with RowSpan 2 gives 4.
        var rowCount = table.RowHeights.Count > 0
            ? table.RowHeights.Count
            : table.Cells.Select(c => c.Row + Math.Max(1, c.RowSpan)).DefaultIfEmpty(0).Max();
        var columnCount = table.ColumnWidths.Count > 0
            ? table.ColumnWidths.Count
            : table.Cells.Select(c => c.Column + Math.Max(1, c.ColumnSpan)).DefaultIfEmpty(0).Max();
        if (rowCount <= 0 || columnCount <= 0) return;

        // Equal weights are used when no explicit sizes are given.
        var columns = table.ColumnWidths.Count == columnCount ? table.ColumnWidths : Enumerable.Repeat(1.0, columnCount).ToList();
        var rows = table.RowHeights.Count == rowCount ? table.RowHeights : Enumerable.Repeat(1.0, rowCount).ToList();
        // Totals are clamped to at least 1, so weights 0.2 and 0.3 fill only half the frame.
        var widthTotal = Math.Max(1.0, columns.Sum());
        var heightTotal = Math.Max(1.0, rows.Sum());
        var x = new float[columnCount + 1];
        var y = new float[rowCount + 1];
        // Cumulative edges in frame-local units; widths 1 and 3 on a 400-wide frame give edges 0,
        // 100 and 400.
        for (var column = 0; column < columnCount; column++) x[column + 1] = x[column] + (float)(columns[column] / widthTotal * (float)element.Frame.Width);
        for (var row = 0; row < rowCount; row++) y[row + 1] = y[row] + (float)(rows[row] / heightTotal * (float)element.Frame.Height);

        // Expose each table row across the full table width as well as each cell.
        for (var row = 0; row < rowCount; row++)
        {
            // Each row spans from the left edge to the last column edge, mapped like any other
            // rectangle.
            rowBounds.Add(MapRect(new AnnotationBounds(0, y[row], x[columnCount], y[row + 1] - y[row]),
                element, reference, state));
        }

        // Cells are visited row by row, then column by column, so paragraph numbering follows
        // reading order regardless of list order.
        foreach (var cell in table.Cells.OrderBy(c => c.Row).ThenBy(c => c.Column))
        {
            // Cells anchored outside the grid are skipped, and spans are clipped to the grid
            // edges.
            if (cell.Row < 0 || cell.Row >= rowCount || cell.Column < 0 || cell.Column >= columnCount) continue;
            var right = Math.Min(columnCount, cell.Column + Math.Max(1, cell.ColumnSpan));
            var bottom = Math.Min(rowCount, cell.Row + Math.Max(1, cell.RowSpan));
            var screenRect = new AnnotationBounds(
                x[cell.Column],
                y[cell.Row],
                x[right] - x[cell.Column],
                y[bottom] - y[cell.Row]);
            cells.Add(MapRect(screenRect, element, reference, state));
            // The cell's insets replace the text's own, and the cell rectangle acts as both offset
            // and clip box.
            MeasureText(cell.Text with { Insets = cell.Insets }, element, reference, state,
                screenRect.X, screenRect.Y, screenRect.Width, screenRect.Height, paragraphBase, styles, words);
            paragraphBase += cell.Text.Paragraphs.Count;
        }
    }

    private static (double X, double Y) MapPoint(double x, double y, DisplayElement element,
        AnnotationBounds reference, AnnotationObjectState state)
    {
        // Flips mirror the point within the element's own frame before scaling.
        if (element.FlipH) x = element.Frame.Width - x;
        if (element.FlipV) y = element.Frame.Height - y;
        // Scale from the baseline rectangle to the live bounds, falling back to 1 when the
        // baseline has no width or height.
        var sx = reference.Width > 0 ? state.Bounds.Width / reference.Width : 1.0;
        var sy = reference.Height > 0 ? state.Bounds.Height / reference.Height : 1.0;
        // With reference X 100 and width 200, live X 300 and width 400, frame X 150 and x 10, this
        // gives 300 + (160 − 100) × 2 = 420.
        x = state.Bounds.X + (element.Frame.X + x - reference.X) * sx;
        y = state.Bounds.Y + (element.Frame.Y + y - reference.Y) * sy;
        // Rotation is in degrees about the centre of the live bounds.
        var r = state.Rotation * Math.PI / 180.0;
        var cx = state.Bounds.X + state.Bounds.Width / 2.0;
        var cy = state.Bounds.Y + state.Bounds.Height / 2.0;
        var dx = x - cx;
        var dy = y - cy;
        return (cx + dx * Math.Cos(r) - dy * Math.Sin(r), cy + dx * Math.Sin(r) + dy * Math.Cos(r));
    }

    private static AnnotationBounds MapRect(AnnotationBounds rect, DisplayElement element,
        AnnotationBounds reference, AnnotationObjectState state)
    {
        // The result is the axis-aligned hull of the four mapped corners, so rotated boxes grow; a
        // 10×10 square at 45° becomes about 14.14 wide.
        var points = new[]
        {
            MapPoint(rect.X, rect.Y, element, reference, state),
            MapPoint(rect.X + rect.Width, rect.Y, element, reference, state),
            MapPoint(rect.X, rect.Y + rect.Height, element, reference, state),
            MapPoint(rect.X + rect.Width, rect.Y + rect.Height, element, reference, state),
        };
        var left = Math.Min(Math.Min(points[0].X, points[1].X), Math.Min(points[2].X, points[3].X));
        var top = Math.Min(Math.Min(points[0].Y, points[1].Y), Math.Min(points[2].Y, points[3].Y));
        var right = Math.Max(Math.Max(points[0].X, points[1].X), Math.Max(points[2].X, points[3].X));
        var bottom = Math.Max(Math.Max(points[0].Y, points[1].Y), Math.Max(points[2].Y, points[3].Y));
        return new AnnotationBounds(left, top, right - left, bottom - top);
    }

    private static AnnotationBounds Bounds(RectValue r) => new(r.X, r.Y, r.Width, r.Height);
    /// <summary>
    /// Rejects NaN or infinite coordinates and empty or negative sizes.
    /// </summary>
    private static bool Valid(AnnotationBounds r) =>
        double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height) &&
        r.Width > 0 && r.Height > 0;
    private static AnnotationBounds Union(AnnotationBounds a, AnnotationBounds b)
    {
        var left = Math.Min(a.X, b.X); var top = Math.Min(a.Y, b.Y);
        return new AnnotationBounds(left, top, Math.Max(a.X + a.Width, b.X + b.Width) - left,
            Math.Max(a.Y + a.Height, b.Y + b.Height) - top);
    }
    /// <summary>
    /// Disjoint rectangles give zero width or height rather than a negative one, which callers test
    /// for.
    /// </summary>
    private static AnnotationBounds Intersect(AnnotationBounds a, AnnotationBounds b)
    {
        var left = Math.Max(a.X, b.X); var top = Math.Max(a.Y, b.Y);
        return new AnnotationBounds(left, top, Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - left),
            Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - top));
    }

    /// <summary>
    /// Start and Length are offsets in the paragraph string; Baseline is the lowest baseline among
    /// the word's clusters.
    /// </summary>
    private readonly record struct WordBox(AnnotationBounds Bounds, double Baseline, int Start, int Length);
    /// <summary>
    /// Start and End are fragment-local indices, and Descent includes the font's leading.
    /// </summary>
    private readonly record struct ClusterBox(int Start, int End, double X, double Width, double Ascent, double Descent);
}
