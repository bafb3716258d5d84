/*
 * Tests for the script library and its trash, each run in its own temp folder. A library is only
 * used after LoadAsync. The tests check what lands on disk by building a second library on the
 * same folder and loading it again. The trash is a separate store in a trash subfolder and is
 * driven by the same ManualClock, so undo and keep periods can be stepped past.
 */
using RALVALIA.Core.Library;

namespace RALVALIA.Tests.CoreA;

public sealed class ScriptStoreTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Created_and_edited_scripts_come_back_from_disk()
    {
        using var data = new TempFolder();
        var library = new ScriptLibrary(data.Path, new ManualClock(T0));
        await library.LoadAsync();
        var changes = 0;
        // Counts Changed events so that the edits below can be shown to notify listeners.
        library.Changed += (_, _) => changes++;
        var created = library.Create("New Script", "");
        library.UpdateContent(created.Id, "Good evening everyone");
        Assert.False(library.SaveFailing); // an edit waiting for its save is no failure
        library.CommitTitle(created.Id, "Keynote", typed: true);
        library.SetPinned(created.Id, true);
        library.LastSelectedId = created.Id;
        // Writes the pending edits now; the second library below can only see them if they reached
        // disk.
        library.SaveWhenLeaving();
        Assert.False(library.SaveFailing);
        // Create, content, title and pin should each raise Changed, so the test expects at least
        // four without fixing the exact number.
        Assert.True(changes >= 4);

        var again = new ScriptLibrary(data.Path, new ManualClock(T0));
        await again.LoadAsync();
        var script = Assert.Single(again.Scripts);
        // "Good evening everyone" gives a word count of 3, and the typed title is kept beside the
        // title.
        Assert.Equal(("Keynote", "Good evening everyone", 3, true, "Keynote"),
            (script.Title, script.Content, script.WordCount, script.IsPinned, script.TypedTitle));
        Assert.Equal(created.Id, again.LastSelectedId);
        // The first call after a load answers true and every later call false.
        Assert.True(again.TakeFirstRestore());
        Assert.False(again.TakeFirstRestore());
    }

    [Fact]
    public async Task Deleted_script_goes_to_the_trash_and_is_put_back()
    {
        using var data = new TempFolder();
        var clock = new ManualClock(T0);
        var library = new ScriptLibrary(data.Path, clock);
        await library.LoadAsync();
        var script = library.Create("Toast", "To the happy couple");
        var trash = new ScriptTrash(Path.Combine(data.Path, "trash"), clock);

        // The script goes into the trash before it leaves the library; undo stays offered for its
        // id until nine seconds have passed.
        trash.Add(TrashedScript.From(script, "Toast", clock.Now));
        library.Delete(script.Id);
        Assert.Empty(library.Scripts);
        Assert.Equal(script.Id, trash.Undoable);
        clock.Now += TimeSpan.FromSeconds(9);
        Assert.Null(trash.Undoable);

        var reloaded = new ScriptLibrary(data.Path, clock);
        await reloaded.LoadAsync();
        Assert.Empty(reloaded.Scripts);
        var entry = Assert.Single(new ScriptTrash(Path.Combine(data.Path, "trash"), clock).Entries);
        // Restoring puts the script back once; the same record a second time gives null instead of
        // a duplicate.
        Assert.NotNull(reloaded.Restore(entry.ToRecord()));
        Assert.Null(reloaded.Restore(entry.ToRecord()));
        // Taking the entry out of the trash removes it from disk, as the fresh trash below shows.
        trash.Take(script.Id);

        var last = new ScriptLibrary(data.Path, clock);
        await last.LoadAsync();
        Assert.Equal("To the happy couple", Assert.Single(last.Scripts).Content);
        Assert.Empty(new ScriptTrash(Path.Combine(data.Path, "trash"), clock).Entries);
        // Once KeepFor has passed, adding an entry dated at T0 leaves the trash empty, so entries
        // that old are dropped.
        clock.Now += ScriptTrash.KeepFor;
        trash.Add(TrashedScript.From(script, "Toast", T0));
        Assert.Empty(trash.Entries);
    }

    [Fact]
    public async Task Untouched_draft_is_dropped_on_leaving_and_a_typed_one_kept()
    {
        using var data = new TempFolder();
        var library = new ScriptLibrary(data.Path, new ManualClock(T0));
        await library.LoadAsync();
        var empty = library.Create("New Script", "");
        var typed = library.Create("New Script 2", "");
        // Both scripts are marked as drafts, but only the typed one gets content; on leaving, the
        // untouched draft is removed (true) and the typed one stays (false).
        library.NoteDraft(empty.Id);
        library.NoteDraft(typed.Id);
        library.UpdateContent(typed.Id, "Hello");

        Assert.True(library.LeaveDraft(empty.Id));
        Assert.False(library.LeaveDraft(typed.Id));
        Assert.Equal(typed.Id, Assert.Single(library.Scripts).Id);
    }

    [Fact]
    public async Task A_save_that_keeps_failing_is_reported_until_it_lands()
    {
        using var data = new TempFolder();
        var library = new ScriptLibrary(data.Path, new ManualClock(T0));
        await library.LoadAsync();
        // A file where the scripts folder should be makes every write fail.
        File.WriteAllText(Path.Combine(data.Path, "scripts"), "");
        var script = library.Create("Pitch", "Numbers first");
        // Create already tries to save, so the failure shows at once, and Flush retries without
        // clearing it.
        Assert.True(library.SaveFailing);
        library.Flush();
        Assert.True(library.SaveFailing);

        File.Delete(Path.Combine(data.Path, "scripts"));
        // With the blocking file gone, the save on leaving lands and clears the failure, and a
        // reload finds the script.
        library.SaveWhenLeaving();
        Assert.False(library.SaveFailing);
        var again = new ScriptLibrary(data.Path, new ManualClock(T0));
        await again.LoadAsync();
        Assert.Equal(script.Id, Assert.Single(again.Scripts).Id);
    }
}
