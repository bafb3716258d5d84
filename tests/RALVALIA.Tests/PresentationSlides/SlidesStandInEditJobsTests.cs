/*
 * Drives the editor's object jobs over FakeSlidesCore: inserting shapes, pictures, tables, charts
 * and equations, then grouping, restacking, formatting, transitions, builds, .pptx export and
 * auto-style. Each test reads its result back from the document's display list or from the
 * editor's snapshots. OpenEditorAsync returns the first slide's id and accepts a Picker that
 * supplies picture assets and the export path. InsertAsync runs an insert and returns the new
 * selection's primary id, which is how tests learn the inserted element's id. InspectorTags reads
 * Tag values from the app's inspector XAML, so the tests send the same values that UI sends.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Tests.PresentationSlides;

/// <summary>The editing jobs over the stand-in core: inserting, formatting, tables, charts, equations, builds, export and auto-style.</summary>
public sealed class SlidesStandInEditJobsTests
{
    /// <summary>
    /// The Picker takes the file picker slot in the constructor, and the test host fills the other
    /// slots. A caller's picker is kept so the test can change its asset or export path later.
    /// </summary>
    private static async Task<(FakeSlidesCore Core, ISlidesDocument Document, SlidesEditorViewModel Editor, string SlideId)> OpenEditorAsync(Picker? picker = null)
    {
        var core = new FakeSlidesCore();
        var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var host = new SlidesTestHost();
        var editor = new SlidesEditorViewModel(document, core, host, picker ?? new Picker(), host, host);
        await editor.InitializeAsync();
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        return (core, document, editor, editor.Summary.Slides[0].Id);
    }

    private static async Task<string> InsertAsync(SlidesEditorViewModel editor, Func<Task> insert)
    {
        await insert();
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        // This relies on the insert selecting the new element; the ! assumes PrimaryId is set
        // whenever the insert left no recovery error.
        return editor.Summary.Selection.PrimaryId!;
    }

    /// <summary>
    /// Single throws when the id is missing or repeated, so each lookup also checks that exactly
    /// one drawn element has the id.
    /// </summary>
    private static async Task<DisplayElement> DrawnAsync(ISlidesDocument document, string slideId, string id) =>
        (await document.SlideDisplayListAsync(slideId)).Elements.Single(element => element.Id == id);

    /// <summary>The id the new deck's slide draws its title under.</summary>
    private static async Task<string> TitleAsync(ISlidesDocument document, string slideId) =>
        (await document.SlideDisplayListAsync(slideId)).Elements.Single(element => element.Kind == "text" && element.Name == "Welcome").Id;

    /// <summary>The Tags the App's slide settings inspector sends, from the items of one of its controls.</summary>
    private static List<string> InspectorTags(string control)
    {
        // Walks up from the test output folder until it finds one that contains 001_RALVALIAApp.
        // If there is no such folder, the walk reaches the root, GetDirectoryName returns null and
        // the next Path.Combine throws.
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "001_RALVALIAApp"))) folder = Path.GetDirectoryName(folder)!;
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Exactly one element may carry the matching x:Name. All its descendants' Tag attributes
        // are collected in document order, and elements without a Tag are skipped.
        return XDocument.Load(Path.Combine(folder, "001_RALVALIAApp/src/Slides/Editor/SlidesSlideAppearanceInspector.xaml")).Descendants()
            .Single(element => (string?)element.Attribute(x + "Name") == control).Descendants().Select(element => (string?)element.Attribute("Tag")).OfType<string>().ToList();
    }

    [Fact]
    public async Task Inserted_objects_are_drawn_grouped_restacked_and_their_picture_replaced()
    {
        var picker = new Picker { Asset = Picture("first") };
        var (core, document, editor, slide) = await OpenEditorAsync(picker);
        using var _core = core;
        var shape = await InsertAsync(editor, () => editor.InsertShapeCommand.ExecuteAsync("ellipse"));
        var picture = await InsertAsync(editor, () => editor.InsertImageCommand.ExecuteAsync(null));
        // The first asset id is recorded so the replace can later be shown to change it.
        var first = (await DrawnAsync(document, slide, picture)).Image!.AssetId;

        Assert.True(await editor.ApplyCanvasEditAsync(slide, new EditCommand { Op = "element.select", Ids = [shape, picture] }), editor.RecoveryError);
        Assert.True(await editor.ApplyObjectCommandAsync("group"), editor.RecoveryError);
        // After grouping, the shape and the picture must report the same GroupId.
        Assert.Equal((await DrawnAsync(document, slide, shape)).GroupId, (await DrawnAsync(document, slide, picture)).GroupId);
        Assert.True(await editor.ApplyCanvasEditAsync(slide, new EditCommand { Op = "element.select", Ids = [picture] }), editor.RecoveryError);
        // After "order:back" the picture must come before the shape in the display list, so
        // earlier entries are further back in the stacking order.
        Assert.True(await editor.ApplyObjectCommandAsync("order:back"), editor.RecoveryError);
        var ids = (await document.SlideDisplayListAsync(slide)).Elements.Select(element => element.Id).ToList();
        Assert.True(ids.IndexOf(picture) < ids.IndexOf(shape));

        picker.Asset = Picture("second");
        // ReplaceAsync asks the picker again, which now returns the "second" picture, and the
        // drawn image's asset id must change.
        Assert.True(await editor.Inspector.ReplaceAsync(false), editor.RecoveryError);
        Assert.NotEqual(first, (await DrawnAsync(document, slide, picture)).Image!.AssetId);
    }

    [Fact]
    public async Task A_duplicated_slide_keeps_its_placed_object_and_a_delete_takes_only_the_copy()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var shape = await InsertAsync(editor, () => editor.InsertShapeCommand.ExecuteAsync("triangle"));

        Assert.True(await editor.Filmstrip.ApplyContextAsync(slide, SlideContextAction.Duplicate), editor.RecoveryError);
        var copy = editor.Summary.Slides.Single(item => item.Id != slide).Id;
        // On the copy, the single editable element with paths is the duplicated triangle. Its id
        // must differ from the original shape's id.
        var copied = (await document.SlideDisplayListAsync(copy)).Elements.Single(element => element.Paths is not null && element.Editable).Id;
        Assert.NotEqual(shape, copied);
        Assert.True(await editor.ApplyCanvasEditAsync(copy, new EditCommand { Op = "element.select", Ids = [copied] }), editor.RecoveryError);
        Assert.True(await editor.ApplyObjectCommandAsync("delete"), editor.RecoveryError);

        Assert.DoesNotContain((await document.SlideDisplayListAsync(copy)).Elements, element => element.Id == copied);
        // Deleting the copied element leaves the original shape on the first slide untouched.
        Assert.Contains((await document.SlideDisplayListAsync(slide)).Elements, element => element.Id == shape);
    }

    [Fact]
    public async Task Centre_alignment_and_a_fill_on_the_title_read_back()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var title = await TitleAsync(document, slide);
        Assert.True(await editor.ApplyCanvasEditAsync(slide, new EditCommand { Op = "element.select", Ids = [title] }), editor.RecoveryError);

        Assert.True(await editor.ApplyFormatAsync((await editor.ReadFormatSnapshotAsync())!, SlidesFormatProperty.Alignment, "center"), editor.RecoveryError);
        // The fill is sent as a JSON colour object with a hex string and an opacity.
        Assert.True(await editor.ApplyAppearanceAsync((await editor.ReadAppearanceSnapshotAsync())!, SlidesAppearanceProperty.Fill,
            """{"hex":"FFD23F","opacity":1}"""), editor.RecoveryError);

        Assert.Equal("center", (await editor.ReadFormatSnapshotAsync())!.Alignment);
        Assert.Equal("FFD23F", (await editor.ReadAppearanceSnapshotAsync())!.Fill!.Hex);
        // The title is drawn as several elements that share its SourceId. The one with paths
        // carries the fill, and the one with text carries the paragraph alignment.
        var drawn = (await document.SlideDisplayListAsync(slide)).Elements.Where(element => element.SourceId == title).ToList();
        Assert.Equal("FFD23F", drawn.Single(element => element.Paths is not null).Paths![0].Fill!.Color!.Hex);
        Assert.Equal("center", drawn.Single(element => element.Text is not null).Text!.Paragraphs[0].Alignment);
    }

    [Fact]
    public async Task A_fill_colour_whose_write_failed_is_written_when_the_colour_picker_closes()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var title = await TitleAsync(document, slide);
        Assert.True(await editor.ApplyCanvasEditAsync(slide, new EditCommand { Op = "element.select", Ids = [title] }), editor.RecoveryError);
        var writes = 0;
        // As the inspector's colour flyout commits a fill; the first write reports failure.
        var gesture = new SlidesGestureCommit<ColorValue>(async color => ++writes > 1 &&
            await editor.ApplyAppearanceAsync((await editor.ReadAppearanceSnapshotAsync())!, SlidesAppearanceProperty.Fill,
                JsonSerializer.Serialize(new { hex = color.Hex, opacity = color.Opacity })), SlidesColorComparer.Instance);

        gesture.Begin((await editor.ReadAppearanceSnapshotAsync())!.Fill ?? new ColorValue());
        gesture.Stage(new ColorValue { Hex = "FFD23F", Opacity = 1 });
        // The first commit hits the refusing write and returns false. EndAsync then writes the
        // staged colour and returns true.
        Assert.False(await gesture.CommitAsync());
        Assert.True(await gesture.EndAsync(), editor.RecoveryError);

        Assert.Equal("FFD23F", (await editor.ReadAppearanceSnapshotAsync())!.Fill!.Hex);
    }

    [Fact]
    public async Task A_table_cell_typed_in_the_table_editor_reads_back()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var table = await InsertAsync(editor, () => editor.InsertTableCommand.ExecuteAsync(null));
        var snapshot = await editor.ReadTableSnapshotAsync();
        Assert.NotNull(snapshot);

        // The address is row 0, column 1, matching the (Row, Column) lookup below. StageTableCell
        // only holds the text; CommitTableDraftAsync writes it.
        Assert.True(editor.StageTableCell(snapshot, new SlidesTableAddress(0, 1), new TableTextValue { Runs = [new EditTextRun { Text = "Cost" }] }));
        Assert.True(await editor.CommitTableDraftAsync(), editor.RecoveryError);

        var cell = (await DrawnAsync(document, slide, table)).Table!.Cells.Single(item => (item.Row, item.Column) == (0, 1));
        Assert.Equal("Cost", cell.Text.Paragraphs[0].Runs[0].Text);
        Assert.Equal("Cost", (await editor.ReadTableSnapshotAsync())!.Cell(new SlidesTableAddress(0, 1)).Runs[0].Text);
    }

    [Fact]
    public async Task A_row_inserted_and_cells_merged_in_a_table_read_back_and_are_drawn()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var table = await InsertAsync(editor, () => editor.InsertTableCommand.ExecuteAsync(null));

        // As the inspector's Insert row below and the canvas menu's Merge Cells send them.
        Assert.True(await editor.ApplyTableAsync((await editor.ReadTableSnapshotAsync())!,
            new TableApplyRequest { Operation = "insert_rows", Index = 1, Count = 1 }), editor.RecoveryError);
        Assert.True(await editor.ApplyTableAsync((await editor.ReadTableSnapshotAsync())!,
            new TableApplyRequest { Operation = "merge", Range = new TableRangeValue { EndColumn = 1 } }), editor.RecoveryError);

        var snapshot = (await editor.ReadTableSnapshotAsync())!;
        Assert.Equal((4, 3), (snapshot.RowCount, snapshot.ColumnCount));
        Assert.Equal(2, snapshot.Display.Cells.Single(cell => (cell.Row, cell.Column) == (0, 0)).ColumnSpan);
        Assert.Equal(4, (await DrawnAsync(document, slide, table)).Table!.RowHeights.Count);
    }

    [Fact]
    public async Task A_chart_value_edited_in_the_chart_editor_is_drawn()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var chart = await InsertAsync(editor, () => editor.InsertChartCommand.ExecuteAsync(null));

        // The value "12" at category 1 of series 0 must be drawn as Series[0].Values[1].
        Assert.True(await editor.ApplyChartAsync((await editor.ReadChartSnapshotAsync())!, SlidesChartProperty.CellValue, "12", categoryIndex: 1, seriesIndex: 0),
            editor.RecoveryError);

        Assert.Equal(12, (await DrawnAsync(document, slide, chart)).Chart!.Series[0].Values[1]);
    }

    [Fact]
    public async Task An_equation_source_written_in_the_equation_editor_is_drawn()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var equation = await InsertAsync(editor, () => editor.InsertEquationCommand.ExecuteAsync(null));

        Assert.True(await editor.ApplyEquationAsync((await editor.ReadEquationSnapshotAsync())!, SlidesEquationProperty.Source, @"\frac{a}{b}"),
            editor.RecoveryError);

        Assert.Equal(@"\frac{a}{b}", (await DrawnAsync(document, slide, equation)).Math!.Latex);
    }

    [Fact]
    public async Task Transitions_and_builds_on_the_title_chosen_with_the_inspectors_values_are_kept_and_read_back()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var title = await TitleAsync(document, slide);
        // The title must appear among the slide's targets so builds can point at it.
        Assert.Contains((await editor.ReadSlideAppearanceSnapshotAsync())!.Targets, target => target.Id == title);

        // Each kind as the inspector's combo box and tiles send it, read back as it selects them.
        foreach (var kind in InspectorTags("TransitionKindField").Concat(InspectorTags("TransitionTiles")))
        {
            Assert.True(await editor.ApplySlideAppearanceAsync((await editor.ReadSlideAppearanceSnapshotAsync())!, SlidesSlideAppearanceProperty.Transition,
                $$"""{"transitionKind":"{{kind}}","transitionDuration":1.5}"""), editor.RecoveryError);
            Assert.Equal(kind, (await editor.ReadSlideAppearanceSnapshotAsync())!.TransitionKind, ignoreCase: true);
        }
        var effects = InspectorTags("BuildEffectField");
        // One build is made per effect tag, each with a fresh GUID id and the title as its
        // ElementID.
        var builds = effects.Select(effect => new BuildValue { Id = Guid.NewGuid().ToString("D"), ElementID = title, Effect = effect }).ToList();
        Assert.True(await editor.ApplySlideAppearanceAsync((await editor.ReadSlideAppearanceSnapshotAsync())!, SlidesSlideAppearanceProperty.Builds,
            JsonSerializer.Serialize(new EditCommand { Builds = builds }, SlidesJsonContext.Default.EditCommand)), editor.RecoveryError);

        // The editor's builds must list the effects in the same order as the inspector's tags.
        Assert.Equal(effects, editor.Builds.Builds.Select(build => build.Effect));
        Assert.All((await document.PresentPlanAsync()).Builds, build => Assert.Equal(title, build.ElementId));
    }

    [Fact]
    public async Task Export_writes_a_PowerPoint_package_with_each_slide_and_its_title()
    {
        // The picker hands this temp path to the export, and the finally block deletes the
        // package.
        var picker = new Picker { ExportPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx") };
        var (core, document, editor, _) = await OpenEditorAsync(picker);
        using var _core = core;
        await editor.Filmstrip.AddSlideCommand.ExecuteAsync(null);
        try
        {
            await editor.ExportPowerPointCommand.ExecuteAsync(null);
            Assert.False(editor.HasRecoveryError, editor.RecoveryError);

            using var package = ZipFile.OpenRead(picker.ExportPath);
            XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main", a = "http://schemas.openxmlformats.org/drawingml/2006/main";
            XDocument Part(string name) => XDocument.Load(package.GetEntry(name)!.Open());
            // Each p:sldId in presentation.xml is one slide, so the count must match the deck
            // summary.
            var slides = Part("ppt/presentation.xml").Descendants(p + "sldId").ToList();
            var titles = (await document.DeckSummaryAsync()).Slides.Select(slide => slide.Title).ToList();
            Assert.Equal(titles.Count, slides.Count);
            // Slide parts are numbered from 1. The first a:t text in slide{n}.xml must equal the
            // title of the slide at index n-1.
            Assert.Equal(titles, titles.Select((_, index) => Part($"ppt/slides/slide{index + 1}.xml").Descendants(a + "t").First().Value));
        }
        finally { File.Delete(picker.ExportPath); }
    }

    [Fact]
    public async Task Auto_style_gives_a_second_shape_the_muted_colour_once_the_accent_is_spent()
    {
        var (core, document, editor, slide) = await OpenEditorAsync();
        using var _core = core;
        var first = await InsertAsync(editor, () => editor.InsertShapeCommand.ExecuteAsync("rect"));
        // The first look supplies the palette's id, accent, background and foreground.
        var look = (await document.LooksListAsync()).Looks[0];
        // The objects the author placed; the look's own accent bar is decoration.
        var neighbours = (await document.SlideDisplayListAsync(slide)).Elements
            .Where(element => element.Editable && element.Paths?.FirstOrDefault()?.Fill?.Color is not null)
            .Select(element => new AutoStyleNeighbor
            {
                Kind = "shape", ElementId = element.Id, Frame = element.Frame,
                Properties = new() { ["fill"] = AutoStyleValue.FromColor(Color(element.Paths![0].Fill!.Color!.Hex)) },
            }).ToList();

        var decided = await new SlidesAutoStyleService(core).DecideAsync(new AutoStyleRequest
        {
            Context = new AutoStyleContext
            {
                Kind = "shape", Neighbors = neighbours,
                Palette = new AutoStylePalette { Id = look.Id, Accent = Color(look.Accent.Hex), Background = Color(look.Background.Hex), Foreground = Color(look.Foreground.Hex) },
            },
        });

        Assert.Contains(neighbours, neighbour => neighbour.ElementId == first);
        // The accent.budget rule must fire, the decided fill must differ from the accent, and
        // ownership must record the look's id.
        Assert.Contains("accent.budget", decided.RuleIds);
        Assert.NotEqual(AutoStyleValue.FromColor(Color(look.Accent.Hex)).Value.GetRawText(), decided.Values["fill"].Value.GetRawText());
        Assert.Equal(look.Id, decided.Ownership.PaletteId);
    }

    /// <summary>
    /// Splits a six-character hex string with no "#" into pairs, parses each as base 16 and scales
    /// it to 0–1. For "FFD23F" the red is 255/255 = 1.0, the green 210/255 ≈ 0.824 and the blue
    /// 63/255 ≈ 0.247.
    /// </summary>
    private static AutoStyleColor Color(string hex) => new()
    {
        Red = Convert.ToInt32(hex[..2], 16) / 255.0, Green = Convert.ToInt32(hex[2..4], 16) / 255.0, Blue = Convert.ToInt32(hex[4..6], 16) / 255.0,
    };

    /// <summary>
    /// The bytes are the UTF-8 of the name, base64 encoded, so "first" and "second" carry different
    /// content.
    /// </summary>
    private static AssetAddRequest Picture(string name) => new()
    {
        Name = name + ".png", MimeType = "image/png", Bytes = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)),
    };

    /// <summary>A file picker that hands out the picture and the export path a test sets.</summary>
    private sealed class Picker : ISlidesFilePicker
    {
        /// <summary>
        /// Asset and ExportPath can be changed in the middle of a test. OpenAsync and SaveAsync
        /// always return null.
        /// </summary>
        public AssetAddRequest? Asset { get; set; }
        public string ExportPath { get; set; } = "";
        public Task<string?> OpenAsync() => Task.FromResult<string?>(null);
        public Task<string?> SaveAsync(string title) => Task.FromResult<string?>(null);
        public Task<string?> ExportAsync(string title, SlidesExportFormat format) => Task.FromResult<string?>(ExportPath);
        public Task<AssetAddRequest?> PickAssetAsync(bool media) => Task.FromResult(Asset);
    }
}
