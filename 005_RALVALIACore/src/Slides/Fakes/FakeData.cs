using System.Collections.ObjectModel;

namespace RALVALIA.Core.Slides.Fakes;

internal sealed class FakeSlide
{
    public string Id { get; set; } = NewId();
    public string Title { get; set; } = "Untitled slide";
    /// <summary>The id the title is drawn and looked up under, a GUID as a placed object's.</summary>
    public string TitleId { get; set; } = NewId();
    public string Script { get; set; } = "";
    public FakePoints Points { get; } = new();
    public bool Hidden { get; set; }
    public string? BackgroundHex { get; set; }
    public double? TargetSeconds { get; set; }
    public List<Contracts.CueValue> Cues { get; } = new();
    /// <summary>The live story items placed on this slide: element anchors and effects, by item id.</summary>
    public List<Contracts.LiveStoryChip> Live { get; } = new();
    /// <summary>Frames moved from the layout's own, and the locked elements, by element id.</summary>
    public Dictionary<string, Contracts.RectValue> Frames { get; } = new();
    public HashSet<string> Locked { get; } = new();
    /// <summary>The objects placed on the slide over its title and points, back to front.</summary>
    public List<FakeElement> Elements { get; } = new();
    /// <summary>What the format settings changed on any element of the slide, by element id.</summary>
    public Dictionary<string, FakeFormat> Formats { get; } = new();
    public List<Contracts.BuildValue> Builds { get; } = new();
    /// <summary>The transition into the next slide: "none", "fade", "push", "wipe", "dissolve" or "morph".</summary>
    public string TransitionKind { get; set; } = "none";
    public double TransitionDuration { get; set; }
    public double? AdvanceAfter { get; set; }

    /// <summary>
    /// With newId false the clone keeps the same id, so lookups by id match both copies; points are
    /// copied into a new list.
    /// </summary>
    public FakeSlide Clone(bool newId = false)
    {
        var clone = new FakeSlide
        {
            Id = newId ? NewId() : Id,
            TitleId = newId ? NewId() : TitleId,
            Title = Title,
            Script = Script,
            Hidden = Hidden,
            BackgroundHex = BackgroundHex,
            TargetSeconds = TargetSeconds,
            TransitionKind = TransitionKind,
            TransitionDuration = TransitionDuration,
            AdvanceAfter = AdvanceAfter,
        };
        // A new slide gives its title, points and placed objects new ids too, so an id names one
        // element in the deck.
        clone.Points.AddRange(Points);
        if (!newId) clone.Points.KeepIds(Points.Ids);
        var renamed = Elements.ToDictionary(element => element.Id, element => newId ? NewId() : element.Id);
        renamed[TitleId] = clone.TitleId;
        for (var point = 0; point < Points.Count; point++) renamed[Points.Ids[point]] = clone.Points.Ids[point];
        string Map(string id) => renamed.GetValueOrDefault(id, id);
        clone.Cues.AddRange(Cues.Select(cue => cue with { Choices = cue.Choices.ToList() }));
        clone.Live.AddRange(Live.Select(item => item with { Id = Map(item.Id), ElementId = Map(item.ElementId) }));
        foreach (var (id, frame) in Frames) clone.Frames[Map(id)] = frame with { };
        clone.Locked.UnionWith(Locked.Select(Map));
        clone.Elements.AddRange(Elements.Select(element => element.Clone(renamed[element.Id])));
        foreach (var (id, format) in Formats) clone.Formats[Map(id)] = format with { };
        clone.Builds.AddRange(Builds.Select(build => build with
        {
            Id = newId ? Guid.NewGuid().ToString("D") : build.Id,
            ElementID = Map(build.ElementID),
        }));
        return clone;
    }

    /// <summary>The format of an element, made when it is first changed.</summary>
    public FakeFormat FormatOf(string id) => Formats.TryGetValue(id, out var format) ? format : Formats[id] = new FakeFormat();

    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();
}

/// <summary>A slide's points, each kept with the GUID id it is drawn and looked up under; a point's id moves with it.</summary>
internal sealed class FakePoints : Collection<string>
{
    private readonly List<string> _ids = new();

    public IReadOnlyList<string> Ids => _ids;

    public void AddRange(IEnumerable<string> points)
    {
        foreach (var point in points) Add(point);
    }

    /// <summary>The points take the given ids, one a point in order, as a copy of the same slide keeps them.</summary>
    public void KeepIds(IEnumerable<string> ids)
    {
        _ids.Clear();
        _ids.AddRange(ids);
    }

    protected override void InsertItem(int index, string item)
    {
        _ids.Insert(index, FakeSlide.NewId());
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        _ids.RemoveAt(index);
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        _ids.Clear();
        base.ClearItems();
    }
}

/// <summary>
/// One object placed on a slide: its kind, its frame as placed, and the data of its kind. A new kind
/// adds its own data here, its drawing to <see cref="FakeDisplay"/> and its authored form to the
/// clipboard writer of <see cref="FakeSlidesDocument"/>.
/// </summary>
internal sealed class FakeElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D").ToUpperInvariant();
    /// <summary>"shape", "image", "media", "table", "chart", "equation" or "ink".</summary>
    public string Kind { get; set; } = "shape";
    /// <summary>The frame as inserted; a move is kept in the slide's <see cref="FakeSlide.Frames"/>.</summary>
    public Contracts.RectValue Frame { get; set; } = new();
    /// <summary>Picture or clip: the asset shown, and a clip's playback settings.</summary>
    public string? AssetId { get; set; }
    public string MimeType { get; set; } = "";
    public Contracts.MediaEditingValue? Media { get; set; }
    /// <summary>Table: its cells, sizes, merges and style.</summary>
    public FakeTable? Table { get; set; }
    public Contracts.ChartDataValue? Chart { get; set; }
    /// <summary>Equation: its LaTeX source, size and colour.</summary>
    public string? Equation { get; set; }
    public double EquationSize { get; set; } = 42;
    public Contracts.ColorValue? EquationColor { get; set; }
    /// <summary>Saved ink: its strokes in the element's own coordinates.</summary>
    public List<Contracts.DisplayPath>? Ink { get; set; }

    public FakeElement Clone(string id) => new()
    {
        Id = id,
        Kind = Kind,
        Frame = Frame with { },
        AssetId = AssetId,
        MimeType = MimeType,
        Media = Media is null ? null : Media with { },
        Table = Table?.Clone(),
        Chart = Chart is null ? null : Chart with
        {
            Categories = Chart.Categories.ToList(),
            Series = Chart.Series.Select(series => series with { Values = series.Values.ToList() }).ToList(),
        },
        Equation = Equation,
        EquationSize = EquationSize,
        EquationColor = EquationColor,
        Ink = Ink?.Select(path => path with { }).ToList(),
    };
}

/// <summary>
/// The settings the inspectors change on an element, title, point or placed object alike; null
/// leaves the drawn default.
/// </summary>
internal sealed record FakeFormat
{
    public string? Name { get; set; }
    public string? AltText { get; set; }
    public string? Hyperlink { get; set; }
    public double Rotation { get; set; }
    public string? GroupId { get; set; }
    public string? Alignment { get; set; }
    public string? VerticalAlignment { get; set; }
    public string? ListStyle { get; set; }
    public string? Preset { get; set; }
    public Contracts.ColorValue? Fill { get; set; }
    public Contracts.ColorValue? Stroke { get; set; }
    public double StrokeWidth { get; set; }
}

internal sealed class FakeDeckState
{
    public string Title { get; set; } = "Untitled lecture";
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 720;
    public string? Look { get; set; }
    public double? TargetMinutes { get; set; }
    public int SelectedIndex { get; set; }
    public Contracts.LiveStorySettings LiveSettings { get; set; } = new();
    /// <summary>The script a Quick Deck made this deck from, while the deck stays linked to it.</summary>
    public Guid? ScriptId { get; set; }
    public List<FakeSlide> Slides { get; } = new();

    public FakeDeckState Clone()
    {
        var clone = new FakeDeckState
        {
            Title = Title,
            Width = Width,
            Height = Height,
            Look = Look,
            TargetMinutes = TargetMinutes,
            SelectedIndex = SelectedIndex,
            LiveSettings = LiveSettings with { },
            ScriptId = ScriptId,
        };
        // Slides are cloned individually so edits to the copy do not reach this state.
        clone.Slides.AddRange(Slides.Select(slide => slide.Clone()));
        return clone;
    }

    public static FakeDeckState Welcome(Contracts.NewDeckOptions? options) => new()
    {
        Title = options?.Title ?? "Untitled lecture",
        Width = options?.Width ?? 1280,
        Height = options?.Height ?? 720,
        Look = options?.Look,
        Slides = { new FakeSlide { Title = "Welcome" } },
    };

    public static FakeDeckState FromTitles(string title, IEnumerable<(string Title, string Script)> slides)
    {
        var state = new FakeDeckState { Title = title };
        foreach (var (slideTitle, script) in slides)
            state.Slides.Add(new FakeSlide { Title = slideTitle, Script = script });
        // A deck always has at least one slide; an empty sequence yields a single welcome slide.
        if (state.Slides.Count == 0)
            state.Slides.Add(new FakeSlide { Title = "Welcome" });
        return state;
    }

    /// <summary>
    /// Ids are compared ignoring case because they are generated in upper case but may arrive in
    /// any case; a null id gives -1.
    /// </summary>
    public int IndexOf(string? slideId) => slideId is null
        ? -1
        : Slides.FindIndex(slide => string.Equals(slide.Id, slideId, StringComparison.OrdinalIgnoreCase));
}

internal static class FakeLooks
{
    public static readonly (string Id, string Name, string Background, string Foreground, string Accent, int Fields)[] All =
    {
        ("lectureLight", "Lecture Light", "FFFFFF", "202124", "C9A45C", 1),
        ("lectureDark", "Lecture Dark", "1B1C1F", "F2F2F2", "E0BD78", 1),
        ("ralvaliaGold", "RALVALIA Gold", "14120E", "F5E6C4", "E0BD78", 1),
        ("minimal", "Minimal", "FAFAFA", "111111", "555555", 1),
        ("academicSerif", "Academic Serif", "FBF8F1", "2B2118", "7A3E2E", 1),
        ("boldColour", "Bold Colour", "2E5BFF", "FFFFFF", "FFD23F", 3),
    };

    public static (string Id, string Name, string Background, string Foreground, string Accent, int Fields) Find(string? id)
    {
        var found = Array.Find(All, look => string.Equals(look.Id, id, StringComparison.OrdinalIgnoreCase));
        // An unknown or null id falls back to the first look, since a missing match yields a
        // default tuple whose id is null.
        return found.Id is null ? All[0] : found;
    }

    /// <summary>
    /// A template set id is returned as given; anything else is mapped to a known look id, so the
    /// result is never null.
    /// </summary>
    public static string Resolve(string? id) => FakeTemplateSets.Contains(id) ? id! : Find(id).Id;
}
