/*
 * Tests the library, editor and import jobs with MockTextServices.Call answering every text call,
 * while Home supplies the script store, licence and ledger. Each test builds its own
 * LibraryViewModel and ScriptEditorViewModel over Home's scripts and disposes them before
 * Home.Remove deletes the folder.
 */
using System.IO.Compression;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Presentation;
using RALVALIA.TextStandIn;

namespace RALVALIA.Tests.Presentation;

/// <summary>
/// The library, editor and import jobs on a PC without the native engine: the text stand-in's call handed
/// to TextServices and FileImport as App.Launch hands the engine host's text call, the view models behind
/// the real pro-work gate in free time.
/// </summary>
public sealed class TextJobsTests
{
    /// <summary>
    /// One TextServices is shared by all tests here. Unlike Home.Text, it answers every call.
    /// </summary>
    private static readonly TextServices Text = new(MockTextServices.Call);

    /// <summary>
    /// The library and editor get their own ProWorkGate over Home's licence and ledger, as in free
    /// time.
    /// </summary>
    private static LibraryViewModel Library(Home home) => new(home.Scripts, Text, TimeProvider.System, a => a(),
        new ScriptTrash(home.Folder), new ProWorkGate(home.License, home.Ledger, home, home));

    private static ScriptEditorViewModel Editor(Home home) => new(home.Scripts, Text, TimeProvider.System, a => a(),
        proWork: new ProWorkGate(home.License, home.Ledger, home, home));

    [Fact]
    public async Task Search_finds_a_script_and_duplicate_makes_its_copy()
    {
        var home = new Home();
        try
        {
            using var library = Library(home);
            await library.LoadAsync();
            library.AddImported([new("a.txt", "Budget Review", "We spent less than planned."),
                new("b.txt", "Team Offsite", "We meet at the Lake House.")]);
            var budget = home.Scripts.Scripts.Single(script => script.Title == "Budget Review").Id;

            // The search ignores case and matches body text. Ordered by title, Budget Review is
            // hidden and Team Offsite is shown.
            library.SearchText = "lake house";
            Assert.Equal([false, true], home.Scripts.Scripts.OrderBy(script => script.Title).Select(script => library.IsRowVisible(script.Id)));

            // Duplicate appends " copy" to the title, keeps the content and selects the new
            // script.
            library.Duplicate(budget);
            Assert.Equal(("Budget Review copy", "We spent less than planned."), (library.Selected?.Title, library.Selected?.Content));
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_typed_title_commits_trimmed_and_try_sample_adds_and_selects_a_script()
    {
        var home = new Home();
        try
        {
            using var library = Library(home);
            await library.LoadAsync();
            library.NewScript();
            using var editor = Editor(home);
            editor.ShowScript(library.SelectedId);
            // The commit trims both ends and collapses the inner run of spaces into one.
            editor.TitleText = "  Quarterly   update ";
            editor.CommitTitle();
            Assert.Equal("Quarterly update", Assert.Single(home.Scripts.Scripts).Title);

            // TrySample adds a second script with content and selects it in place of the titled
            // one.
            library.TrySample();
            Assert.Equal(2, home.Scripts.Scripts.Count);
            Assert.NotEmpty(library.Selected!.Content);
            Assert.NotEqual("Quarterly update", library.Selected.Title);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_text_file_and_a_word_document_import_as_scripts()
    {
        var home = new Home();
        try
        {
            using var library = Library(home);
            await library.LoadAsync();
            var text = Path.Combine(home.Folder, "Welcome.txt");
            // The CRLF line endings become \n, the blank line stays as a paragraph break and the
            // trailing newline is dropped.
            File.WriteAllText(text, "Hello, everyone.\r\n\r\nThank you for coming.\r\n");
            var word = Path.Combine(home.Folder, "Plan.docx");
            using (var package = ZipFile.Open(word, ZipArchiveMode.Create))
            using (var part = new StreamWriter(package.CreateEntry("word/document.xml").Open()))
                part.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>First,</w:t></w:r><w:r><w:t xml:space="preserve"> the plan.</w:t></w:r></w:p><w:p/><w:p><w:r><w:t>Then the budget.</w:t></w:r></w:p></w:body></w:document>""");

            // Import is admitted in free time.
            Assert.True(library.AdmitsImport());
            var batch = await new FileImport(MockTextServices.Call, new PdfPigLineSource()).ImportManyAsync([text, word]);
            library.AddImported(batch.Imported);

            Assert.Empty(batch.Problems);
            // Each title is the file name without its extension, and the scripts are ordered by
            // title to compare.
            Assert.Equal(new[] { ("Plan", "First, the plan.\n\nThen the budget."), ("Welcome", "Hello, everyone.\n\nThank you for coming.") },
                home.Scripts.Scripts.OrderBy(script => script.Title).Select(script => (script.Title, script.Content)));
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task Emphasis_wraps_the_selection_and_split_makes_two_parts()
    {
        var home = new Home();
        try
        {
            using var library = Library(home);
            await library.LoadAsync();
            library.NewScript();
            using var editor = Editor(home);
            editor.ShowScript(library.SelectedId);

            // Ctrl+B over "speak": the edit the editor box applies, the text it hands on and the bold it styles.
            var edit = Text.Emphasis("Please speak slowly.", 7, 5)!;
            Assert.Equal((new Utf16Range(7, 5), "**speak**", new Utf16Range(9, 5)), (edit.Range, edit.Replacement, edit.SelectionAfter));
            const string marked = "Please **speak** slowly.";
            editor.ContentEdited(marked);
            Assert.Equal(marked, home.Scripts.Scripts.Single().Content);
            // In the stored text, the bold range reported is the inner word at 9, length 5.
            Assert.Equal(new Utf16Range(9, 5), Assert.Single(Text.Ranges(marked).BoldInner));

            // 160 paragraphs of 100 words give 16,000 words. The planned split has two parts, and
            // applying it leaves three scripts with the first part selected.
            var paragraph = string.Join(' ', Enumerable.Repeat("word", 100));
            editor.ContentEdited(string.Join("\n\n", Enumerable.Repeat(paragraph, 160)));
            Guid? first = null;
            editor.SelectRequested += id => first = id;
            var parts = await editor.PlanSplitAsync();
            editor.ApplySplit(parts);

            Assert.Equal(2, parts.Count);
            Assert.Equal(3, home.Scripts.Scripts.Count);
            Assert.Equal(parts[0].Title, home.Scripts.Scripts.Single(script => script.Id == first).Title);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_short_aside_is_silent_and_a_long_parenthesis_is_read()
    {
        var home = new Home();
        try
        {
            using var library = Library(home);
            await library.LoadAsync();
            library.NewScript();
            using var editor = Editor(home);
            editor.ShowScript(library.SelectedId);
            editor.ContentEdited("Thank you (smile) for coming. (We began this project three years ago with two people.)");
            var measured = new TaskCompletionSource();
            // DurationText is set once the asynchronous measurement finishes, and the wait gives
            // up after 10 seconds.
            editor.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(editor.DurationText)) measured.TrySetResult(); };
            await measured.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // "(smile)" is left out of the count and "We began ... people." is counted, so 4 words
            // plus 10 give 14.
            Assert.Equal(EditorMeta.WordsText(14, System.Globalization.CultureInfo.CurrentCulture), editor.WordsText);
            var script = home.Scripts.Scripts.Single();
            // The stage text drops the short aside but keeps the long parenthesis, brackets and
            // all.
            Assert.Equal("Thank you for coming. (We began this project three years ago with two people.)", Text.StageText(script.Content, script.TitleForStage));
        }
        finally { home.Remove(); }
    }
}
