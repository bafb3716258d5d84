using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>Builds hand-authored display lists for sample slides.</summary>
internal static class FakeDisplay
{
    /// <summary>Display list for one sample slide, themed by <paramref name="lookId"/>.</summary>
    /// <param name="buildStep">Optional build step, shown as a label at the bottom of the slide.</param>
    public static global::RALVALIA.Core.Slides.Contracts.DisplayList Slide(FakeSlide slide, double width, double height, string lookId, long revision, double scale, int? buildStep = null)
    {
        // The explicit slide background wins over the look's background; text and accent always
        // follow the look.
        var look = FakeLooks.Find(lookId);
        var list = Canvas(slide.Id, width, height, slide.BackgroundHex ?? look.Background, revision, scale);
        var z = 0;
        // Z increases in insertion order, so the accent sits under the title and the title under
        // the points.
        list.Elements.Add(Accent(slide.Id, look.Accent, z++));
        list.Elements.Add(Text(slide.Id + "#title", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 96, Width = width - 192, Height = 120 },
            slide.Title, 56, bold: true, italic: false, look.Foreground, bullet: null, z++));
        for (var point = 0; point < slide.Points.Count; point++)
            list.Elements.Add(Text($"{slide.Id}#point{point}", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 250 + point * 76, Width = width - 192, Height = 64 },
                slide.Points[point], 32, bold: false, italic: false, look.Foreground, bullet: "•", z++));
        foreach (var ink in FakeSavedInk.Of(slide.Id)) list.Elements.Add(ink with { Z = z++ });
        foreach (var element in list.Elements)
        {
            if (slide.Frames.TryGetValue(element.Id, out var moved)) element.Frame = moved with { };
            element.Locked = slide.Locked.Contains(element.Id);
        }
        // The build label reuses the last z without incrementing, because nothing is added after
        // it.
        if (buildStep is { } shown)
            list.Elements.Add(Text(slide.Id + "#build", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = height - 80, Width = 400, Height = 40 },
                FakeText.Invariant($"build {shown}"), 20, bold: false, italic: false, look.Foreground, bullet: null, z));
        return list;
    }

    /// <summary>Four reference tiles: the selected slide, a number, a quote and a chart.</summary>
    public static List<global::RALVALIA.Core.Slides.Contracts.DisplayList> Tiles(FakeSlide selected, double width, double height, string lookId)
    {
        var look = FakeLooks.Find(lookId);
        var tiles = new List<global::RALVALIA.Core.Slides.Contracts.DisplayList>
        {
            // Selected slide
            Slide(selected, width, height, look.Id, revision: 0, scale: 1)
        };

        // Numeric slide
        var numbers = Canvas("tile-number", width, height, look.Background, revision: 0, scale: 1);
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
        DisplayChartSeries series = new DisplayChartSeries
        {
            Name = "Results",
            Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = look.Accent }
        };
        series.Values.AddRange(new double?[] { 3, 5, 8, 6 });
        var chart = new DisplayChart { Kind = "bar", Title = "Results" };
        chart.Categories.AddRange(new[] { "Q1", "Q2", "Q3", "Q4" });
        chart.Series.Add(series);
        chartSlide.Elements.Add(new DisplayElement
        {
            Id = "tile-chart#c", SourceId = "tile-chart#c", Kind = "chart",
            Frame = new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 96, Width = width - 192, Height = height - 192 },
            Chart = chart
        });
        tiles.Add(chartSlide);

        return tiles;
    }

    /// <summary>Deck title slide: large title, optional kicker and subtitle.</summary>
    public static global::RALVALIA.Core.Slides.Contracts.DisplayList TitleSlide(string title, string? kicker, string? subtitle, double width, double height, string lookId)
    {
        var look = FakeLooks.Find(lookId);
        // The canvas id depends on the look, so title slides in different looks get distinct ids.
        var list = Canvas("title-" + look.Id, width, height, look.Background, revision: 0, scale: 1);
        var z = 0;
        if (kicker is not null)
            list.Elements.Add(Text("kicker", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 150, Width = width - 192, Height = 40 },
                kicker, 28, bold: false, italic: false, look.Accent, bullet: null, z++));
        list.Elements.Add(Text("title", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 220, Width = width - 192, Height = 200 },
            title, 72, bold: true, italic: false, look.Foreground, bullet: null, z++));
        if (subtitle is not null)
            list.Elements.Add(Text("subtitle", new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 440, Width = width - 192, Height = 60 },
                subtitle, 32, bold: false, italic: false, look.Foreground, bullet: null, z));
        return list;
    }

    private static global::RALVALIA.Core.Slides.Contracts.DisplayList Canvas(string id, double width, double height, string backgroundHex, long revision, double scale) => new()
    {
        Revision = revision, SlideId = id, Width = width, Height = height, Scale = scale,
        Background = new DisplayFill { Kind = "solid", Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = backgroundHex } }
    };

    private static DisplayElement Accent(string slideId, string accentHex, int z) => new()
    {
        Id = slideId + "#accent", SourceId = slideId + "#accent", Kind = "path",
        Frame = new global::RALVALIA.Core.Slides.Contracts.RectValue { X = 96, Y = 64, Width = 96, Height = 8 },
        Z = z, Editable = false,
        Paths = new List<DisplayPath> { new() { D = "M 0 0 L 96 0 L 96 8 L 0 8 Z", Fill = new DisplayFill { Kind = "solid", Color = new global::RALVALIA.Core.Slides.Contracts.ColorValue { Hex = accentHex } }, Stroked = false } }
    };

    private static DisplayElement Text(string id, RectValue frame, string text, double size, bool bold, bool italic, string colorHex, string? bullet, int z)
    {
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
