/*
 * Turns fake slide data into display lists of positioned text, path, image, table, chart and math
 * elements, themed by a look that FakeLooks.Find picks by id. Slide builds an element list with
 * rising z values, then runs one pass that applies the slide's frame overrides, lock set and
 * inspector formats to every element. It then walks the list backwards, so each backing box for a
 * filled or stroked text can be inserted without shifting the elements still to visit. Placed,
 * Table and ShapePath convert each kind of placed object. Tiles and TitleSlide reuse the same
 * Canvas and Text helpers with fixed content.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>Builds hand-authored display lists for sample slides.</summary>
internal static class FakeDisplay
{
    /// <summary>Display list for one sample slide, themed by <paramref name="lookId"/>.</summary>
    /// <param name="buildStep">Optional build step, shown as a label at the bottom of the slide.</param>
    public static global::RALVALIA.Core.Slides.Contracts.DisplayList Slide(FakeSlide slide, double width, double height, string lookId, long revision, double scale, int? buildStep = null)
    {
        // The look supplies the background, accent and foreground colors; a slide's own
        // BackgroundHex wins over the look's background.
        var look = FakeLooks.Find(lookId);
        var list = Canvas(slide.Id, width, height, slide.BackgroundHex ?? look.Background, revision, scale);
        // The accent bar takes z 0 and the title z 1, then points and placed objects follow in
        // order; with two points and one placed object, z runs 0 to 4.
        var z = 0;
        list.Elements.Add(Accent(slide.Id, look.Accent, z++));
        list.Elements.Add(Text(slide.TitleId, new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 96, Width = width - 192, Height = 120 },
            slide.Title, 56, bold: true, italic: false, look.Foreground, bullet: null, z++));
        // Points stack 76 units apart from Y 250, so point 0 sits at 250, point 1 at 326 and point
        // 2 at 402; each is 64 high, leaving a 12-unit gap. Ids come from Points.Ids at the same
        // index as the text.
        for (var point = 0; point < slide.Points.Count; point++)
            list.Elements.Add(Text(slide.Points.Ids[point], new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 250 + point * 76, Width = width - 192, Height = 64 },
                slide.Points[point], 32, bold: false, italic: false, look.Foreground, bullet: "•", z++));
        // The placed objects stand over the title and points, back to front.
        foreach (var placed in slide.Elements)
            list.Elements.Add(Placed(slide, placed, look.Accent, look.Foreground, z++));
        // This pass runs after every element exists, so frame, lock and format entries reach the
        // accent, title and points as well as placed objects.
        foreach (var element in list.Elements)
        {
            // The override frame is copied so later changes to the element do not touch the frame
            // stored on the slide.
            if (slide.Frames.TryGetValue(element.Id, out var moved)) element.Frame = moved with { };
            // Locked is assigned on every element, false included, so it always matches membership
            // in slide.Locked.
            element.Locked = slide.Locked.Contains(element.Id);
            if (slide.Formats.TryGetValue(element.Id, out var format)) Format(element, format);
        }
        // A title or point given its own fill or line stands on a box drawn under its words, under
        // the same source id, as a text box with a fill is one object.
        for (var index = list.Elements.Count - 1; index >= 0; index--)
            if (list.Elements[index] is { Kind: "text" } text && slide.Formats.TryGetValue(text.Id, out var boxed) && (boxed.Fill ?? boxed.Stroke) is not null)
                list.Elements.Insert(index, text with
                {
                    Id = text.Id + "#box", Kind = "path", Text = null, Frame = text.Frame with { },
                    Paths = [ShapePath(boxed.Preset ?? "rect", text.Frame, boxed.Fill, boxed.Stroke, boxed.StrokeWidth)],
                });
        // The build label takes the next unused z, above every placed object. It is added after
        // the override pass, so no frame, lock or format entry reaches it.
        if (buildStep is { } shown)
            list.Elements.Add(Text(slide.Id + "#build", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = height - 80, Width = 400, Height = 40 },
                FakeText.Invariant($"build {shown}"), 20, bold: false, italic: false, look.Foreground, bullet: null, z));
        return list;
    }

    /// <summary>Four reference tiles: the selected slide, a number, a quote and a chart.</summary>
    public static List<global::RALVALIA.Core.Slides.Contracts.DisplayList> Tiles(FakeSlide selected, double width, double height, string lookId)
    {
        var look = FakeLooks.Find(lookId);
        // The selected slide comes first and is drawn at revision 0 and scale 1, with no build
        // step.
        var tiles = new List<global::RALVALIA.Core.Slides.Contracts.DisplayList>
        {
            // Selected slide
            Slide(selected, width, height, look.Id, revision: 0, scale: 1)
        };

        // Numeric slide
        var numbers = Canvas("tile-number", width, height, look.Background, revision: 0, scale: 1);
        // The number tile uses fixed text: the figure in the accent color at z 0 and its caption
        // in the foreground color at z 1.
        numbers.Elements.Add(Text("tile-number#n", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 160, Width = width - 192, Height = 260 },
            "42%", 200, bold: true, italic: false, look.Accent, bullet: null, 0));
        numbers.Elements.Add(Text("tile-number#caption", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 440, Width = width - 192, Height = 80 },
            "of listeners remember it", 36, bold: false, italic: false, look.Foreground, bullet: null, 1));
        tiles.Add(numbers);

        // Quote slide
        var quote = Canvas("tile-quote", width, height, look.Background, revision: 0, scale: 1);
        quote.Elements.Add(Text("tile-quote#q", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 120, Y = 180, Width = width - 240, Height = 280 },
            "Say it simply, and say it once.", 64, bold: false, italic: true, look.Foreground, bullet: null, 0));
        tiles.Add(quote);

        // Chart slide
        var chartSlide = Canvas("tile-chart", width, height, look.Background, revision: 0, scale: 1);
        // The chart tile's data is fixed: one series named Results in the accent color, with four
        // values matching the four quarter categories.
        DisplayChartSeries series = new DisplayChartSeries
        {
            Name = "Results",
            Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = look.Accent }
        };
        // The array is typed double? because series values are nullable.
        series.Values.AddRange(new double?[] { 3, 5, 8, 6 });
        var chart = new DisplayChart { Kind = "bar", Title = "Results" };
        chart.Categories.AddRange(new[] { "Q1", "Q2", "Q3", "Q4" });
        chart.Series.Add(series);
        // The chart frame is inset 96 on every side; at 1920 by 1080 it is 1728 by 888.
        chartSlide.Elements.Add(new DisplayElement
        {
            Id = "tile-chart#c", SourceId = "tile-chart#c", Kind = "chart",
            Frame = new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 96, Width = width - 192, Height = height - 192 },
            Chart = chart
        });
        tiles.Add(chartSlide);

        // The result always holds four lists in this order: selected slide, number, quote, chart.
        return tiles;
    }

    /// <summary>Deck title slide: large title, optional kicker and subtitle.</summary>
    public static global::RALVALIA.Core.Slides.Contracts.DisplayList TitleSlide(string title, string? kicker, string? subtitle, double width, double height, string lookId)
    {
        var look = FakeLooks.Find(lookId);
        // The slide id includes the look id, so title slides built in different looks get
        // different SlideIds.
        var list = Canvas("title-" + look.Id, width, height, look.Background, revision: 0, scale: 1);
        // The kicker and subtitle are optional, and the subtitle takes z without incrementing it,
        // so it gets 1 without a kicker and 2 with one.
        var z = 0;
        if (kicker is not null)
            list.Elements.Add(Text("kicker", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 150, Width = width - 192, Height = 40 },
                kicker, 28, bold: false, italic: false, look.Accent, bullet: null, z++));
        // The title stays at Y 220 whether or not a kicker is shown above it.
        list.Elements.Add(Text("title", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 220, Width = width - 192, Height = 200 },
            title, 72, bold: true, italic: false, look.Foreground, bullet: null, z++));
        if (subtitle is not null)
            list.Elements.Add(Text("subtitle", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 440, Width = width - 192, Height = 60 },
                subtitle, 32, bold: false, italic: false, look.Foreground, bullet: null, z));
        return list;
    }

    /// <summary>One placed object as drawn, at its current frame.</summary>
    private static DisplayElement Placed(FakeSlide slide, FakeElement placed, string accentHex, string foregroundHex, int z)
    {
        // A frame override for the object wins over its own frame; either one is copied, so the
        // element never shares the stored frame.
        var frame = slide.Frames.TryGetValue(placed.Id, out var moved) ? moved with { } : placed.Frame with { };
        // Without a format entry, a default FakeFormat is used, so a shape with no preset draws as
        // a rectangle.
        var format = slide.Formats.GetValueOrDefault(placed.Id) ?? new FakeFormat();
        var element = new DisplayElement { Id = placed.Id, SourceId = placed.Id, Frame = frame, Z = z };
        // A kind not matched here leaves Kind and the content properties at their DisplayElement
        // defaults.
        switch (placed.Kind)
        {
            case "shape":
                element.Kind = "path";
                element.Paths = [ShapePath(format.Preset ?? "rect", frame, format.Fill, format.Stroke, format.StrokeWidth)];
                break;
            case "image":
            case "media":
                // A clip shows its poster, or its own asset until it has one; either way the image
                // names the clip it stands for.
                element.Kind = "image";
                // Both images and media become image elements; only the label tells a clip from a
                // picture.
                element.Label = placed.Kind == "media" ? "Video or audio" : "Picture";
                // The asset falls back from the media poster to the object's own asset and then to
                // an empty string. PosterOf is set only for media, to the clip's asset id.
                element.Image = new DisplayImage
                {
                    AssetId = placed.Media?.PosterAssetID ?? placed.AssetId ?? "", MimeType = placed.MimeType, Fit = "fit",
                    PosterOf = placed.Kind == "media" ? placed.AssetId : null,
                };
                break;
            case "table":
                element.Kind = "table";
                // The table is drawn with its own style, themed by the look's accent and
                // foreground.
                element.Table = Table(placed.Table!, frame, placed.Table!.Style, accentHex, foregroundHex);
                break;
            case "chart":
                var chart = placed.Chart!;
                element.Kind = "chart";
                // The chart is rebuilt into the display model with fresh lists, so the display
                // does not share category or series collections with the fake chart; each value is
                // widened to double?.
                element.Chart = new DisplayChart
                {
                    Kind = chart.Kind, Title = chart.Title, ShowsLegend = chart.ShowsLegend, Categories = chart.Categories.ToList(),
                    Series = chart.Series.Select(series => new DisplayChartSeries
                        { Name = series.Name, Color = series.Color, Values = series.Values.Select(value => (double?)value).ToList() }).ToList(),
                };
                break;
            case "equation":
                element.Kind = "math";
                // The equation fills both Latex and PlainText unchanged, and a missing equation
                // color falls back to the foreground.
                element.Math = new DisplayMath
                {
                    Latex = placed.Equation ?? "", PlainText = placed.Equation ?? "", FontSize = placed.EquationSize,
                    Color = placed.EquationColor ?? new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = foregroundHex },
                };
                break;
            case "ink":
                element.Kind = "path";
                element.Name = "Ink";
                // Ink is not editable and each stroke path is copied, so drawing edits cannot
                // change the slide's ink.
                element.Editable = false;
                element.Paths = placed.Ink!.Select(path => path with { }).ToList();
                break;
        }
        return element;
    }

    /// <summary>
    /// A table as drawn in its frame in a style: a merged range is one cell spanning the others; the
    /// header row is bold and takes the accent as strongly as the style's preset says, banded rows
    /// and columns a wash of it; a cell's own fill, padding, edges and words' look stand over the style.
    /// </summary>
    public static DisplayTable Table(FakeTable table, RectValue frame, TableStyleValue style, string accentHex, string foregroundHex)
    {
        // Stored sizes are relative: each is scaled by the frame size over their sum. Column
        // widths 1, 1 and 2 in a 400-wide frame become 100, 100 and 200.
        var (across, down) = (table.ColumnWidths.Sum(), table.RowHeights.Sum());
        // Only the header's accent strength depends on the preset; an unknown preset gives 0, so a
        // header gets no accent fill.
        var strength = style.Preset switch { "light" => 0.2, "medium" => 0.5, "dark" => 1.0, _ => 0.0 };
        DisplayTableCell Cell(FakeTableCell cell, int row, int column)
        {
            // A merge is found only for the cell at its top-left corner; covered cells are
            // filtered out below.
            var merge = table.Merges.Find(range => (range.StartRow, range.StartColumn) == (row, column));
            // A cell's own Header flag wins. Otherwise row 0 is a header unless HeaderRow is
            // explicitly false; null counts as on.
            var header = cell.Format.Header ?? (style.HeaderRow != false && row == 0);
            // Strong cells (header, first column when enabled, last row when TotalRow is on)
            // default to bold unless a run sets Bold itself.
            var strong = header || style.FirstColumn == true && column == 0 || style.TotalRow == true && row == table.Rows.Count - 1;
            // Banding applies to odd indexes, so rows 1, 3 and 5 get the wash, and never under the
            // "none" preset.
            var banded = style.Preset != "none" && (style.BandedRows == true && row % 2 == 1 || style.BandedColumns == true && column % 2 == 1);
            // The header check comes first, so a header in a banded row takes the preset strength
            // rather than 0.1. A "medium" header gets the accent at opacity 0.5.
            var wash = header ? strength : banded ? 0.1 : 0;
            // A cell's own fill overrides any style wash.
            var fill = cell.Format.Fill ?? (wash > 0 ? new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = accentHex, Opacity = wash } : null);
            // Spans are counted from the merge's start, so a merge from (1,1) to (2,3) gives
            // RowSpan 2 and ColumnSpan 3. Borders stay null when the cell lists no edges; listed
            // edges default to width 1, solid and gray.
            return new DisplayTableCell
            {
                Row = row, Column = column, IsHeader = header,
                RowSpan = merge is null ? 1 : merge.EndRow - row + 1, ColumnSpan = merge is null ? 1 : merge.EndColumn - column + 1,
                Fill = fill is null ? null : new DisplayFill { Kind = "solid", Color = fill },
                Insets = cell.Format.Padding ?? new InsetsValue(),
                Borders = cell.Format.Edges?.Select(edge => new DisplayTableBorder
                {
                    Edge = edge, Width = cell.Format.BorderWidth ?? 1, Dash = cell.Format.BorderDash ?? "solid",
                    Color = cell.Format.BorderColor ?? new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = "BFBFBF" },
                }).ToList(),
                Text = new DisplayText
                {
                    VerticalAlignment = cell.Text.VerticalAlignment,
                    Paragraphs = [new DisplayParagraph { Alignment = cell.Text.Alignment, Runs = cell.Text.Runs.Select(run => new DisplayRun
                    {
                        Text = run.Text, FontFamily = run.FontFamily ?? "Helvetica Neue", FontSize = run.FontSize ?? 20, Bold = run.Bold ?? strong,
                        Italic = run.Italic == true, Underline = run.Underline == true,
                        Color = run.Color ?? new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = foregroundHex },
                    }).ToList() }],
                },
            };
        }
        // Cells keep their row and column positions from the source grid, so indexes still line up
        // after covered cells are dropped.
        return new DisplayTable
        {
            ColumnWidths = table.ColumnWidths.Select(size => size * frame.Width / across).ToList(),
            RowHeights = table.RowHeights.Select(size => size * frame.Height / down).ToList(),
            // The cells a merge covers are drawn under its first cell, so they are left out.
            Cells = table.Rows.SelectMany((cells, row) => cells.Select((cell, column) => (cell, row, column)))
                .Where(item => !table.Merges.Any(range => range.StartRow <= item.row && item.row <= range.EndRow && range.StartColumn <= item.column
                    && item.column <= range.EndColumn && (range.StartRow, range.StartColumn) != (item.row, item.column)))
                .Select(item => Cell(item.cell, item.row, item.column)).ToList(),
        };
    }

    /// <summary>The settings an inspector changed, laid on the element as drawn.</summary>
    private static void Format(DisplayElement element, FakeFormat format)
    {
        // Name, alt text and hyperlink change only when the format sets them.
        if (format.Name is { } name) element.Name = name;
        if (format.AltText is { } altText) element.AltText = altText;
        if (format.Hyperlink is { } hyperlink) element.Hyperlink = hyperlink;
        // Rotation and GroupId are assigned unconditionally, so the format's values replace
        // whatever the element had.
        element.Rotation = format.Rotation;
        element.GroupId = format.GroupId;
        // Everything below applies only to elements with text.
        if (element.Text is not { } text) return;
        if (format.VerticalAlignment is { } vertical) text.VerticalAlignment = vertical;
        foreach (var paragraph in text.Paragraphs)
        {
            if (format.Alignment is { } alignment) paragraph.Alignment = alignment;
            // A null ListStyle leaves bullets and indents as built. Any value other than "bullet"
            // or "numbered" clears both markers; only "none" also removes the 36-unit hanging
            // indent.
            if (format.ListStyle is null) continue;
            paragraph.Bullet = format.ListStyle == "bullet" ? "•" : null;
            paragraph.Numbering = format.ListStyle == "numbered" ? "arabicPeriod" : null;
            paragraph.MarginLeft = format.ListStyle == "none" ? 0 : 36;
            paragraph.Indent = format.ListStyle == "none" ? 0 : -36;
        }
    }

    /// <summary>The outline of a preset shape in its frame, filled and stroked as its format says.</summary>
    private static DisplayPath ShapePath(string preset, RectValue frame, global::RALVALIA.Core.Slides.Contracts.ColorValue? fill,
        global::RALVALIA.Core.Slides.Contracts.ColorValue? stroke, double strokeWidth)
    {
        // Coordinates are local to the frame, from (0,0) to (w,h).
        var (w, h) = (frame.Width, frame.Height);
        // The corner radius is 15% of the shorter side, so a 200 by 100 rounded rectangle gets
        // corners of radius 15.
        var r = Math.Min(w, h) * 0.15;
        // The outline is built as an SVG-style path string with invariant number formatting. The
        // ellipse is two half arcs between the left and right midpoints. The arrow's shaft spans
        // 30% to 70% of the height, and its head starts at 60% of the width.
        var d = preset switch
        {
            "roundRect" => FakeText.Invariant($"M {r} 0 L {w - r} 0 Q {w} 0 {w} {r} L {w} {h - r} Q {w} {h} {w - r} {h} L {r} {h} Q 0 {h} 0 {h - r} L 0 {r} Q 0 0 {r} 0 Z"),
            "ellipse" => FakeText.Invariant($"M 0 {h / 2} A {w / 2} {h / 2} 0 1 0 {w} {h / 2} A {w / 2} {h / 2} 0 1 0 0 {h / 2} Z"),
            "triangle" => FakeText.Invariant($"M {w / 2} 0 L {w} {h} L 0 {h} Z"),
            "rightArrow" => FakeText.Invariant($"M 0 {h * 0.3} L {w * 0.6} {h * 0.3} L {w * 0.6} 0 L {w} {h / 2} L {w * 0.6} {h} L {w * 0.6} {h * 0.7} L 0 {h * 0.7} Z"),
            "line" => FakeText.Invariant($"M 0 0 L {w} {h}"),
            _ => FakeText.Invariant($"M 0 0 L {w} 0 L {w} {h} L 0 {h} Z"),
        };
        // A line is never filled, even when a fill color is given; the Fill value is still
        // carried.
        return new DisplayPath
        {
            D = d,
            Filled = fill is not null && preset != "line",
            Fill = fill is null ? null : new DisplayFill { Kind = "solid", Color = fill },
            Stroked = stroke is not null,
            Stroke = stroke is null ? null : new DisplayStroke { Color = stroke, Width = strokeWidth },
        };
    }

    /// <summary>
    /// A canvas has a solid background and no elements; callers add elements and choose the z
    /// values.
    /// </summary>
    private static global::RALVALIA.Core.Slides.Contracts.DisplayList Canvas(string id, double width, double height, string backgroundHex, long revision, double scale) => new()
    {
        Revision = revision, SlideId = id, Width = width, Height = height, Scale = scale,
        Background = new DisplayFill { Kind = "solid", Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = backgroundHex } }
    };

    /// <summary>
    /// The accent is a fixed 96 by 8 bar at (96, 64), drawn in its own coordinates and not
    /// editable.
    /// </summary>
    private static DisplayElement Accent(string slideId, string accentHex, int z) => new()
    {
        Id = slideId + "#accent", SourceId = slideId + "#accent", Kind = "path",
        Frame = new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 64, Width = 96, Height = 8 },
        Z = z, Editable = false,
        Paths = new List<DisplayPath> { new() { D = "M 0 0 L 96 0 L 96 8 L 0 8 Z", Fill = new DisplayFill { Kind = "solid", Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = accentHex } }, Stroked = false } }
    };

    /// <summary>
    /// A text element holds one paragraph with one run in Helvetica Neue, vertically centered, and
    /// its name is the text itself.
    /// </summary>
    private static DisplayElement Text(string id, RectValue frame, string text, double size, bool bold, bool italic, string colorHex, string? bullet, int z)
    {
        // With a bullet, the 36 margin and -36 indent hang the bullet in the margin so wrapped
        // lines align with the first word.
        var paragraph = new DisplayParagraph
        {
            Bullet = bullet,
            MarginLeft = bullet is null ? 0 : 36,
            Indent = bullet is null ? 0 : -36
        };
        paragraph.Runs.Add(new DisplayRun
        {
            Text = text, FontFamily = "Helvetica Neue", FontSize = size, Bold = bold, Italic = italic,
            Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = colorHex }
        });
        var textBody = new DisplayText
        {
            VerticalAlignment = "center"
        };
        textBody.Paragraphs.Add(paragraph);
        return new DisplayElement
        {
            Id = id,
            SourceId = id,
            Kind = "text",
            Frame = frame, Z = z, Name = text, Text = textBody
        };
    }
}
