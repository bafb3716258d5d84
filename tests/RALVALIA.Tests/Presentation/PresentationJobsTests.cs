/*
 * Tests the presentation view models over Home, a single object that takes every outside role at
 * once. Those roles are prompter window, settings navigator, confirmation dialogs, lock sheet,
 * microphone list, reading engine, audio source, licence store and free-time store. Its interface
 * members record what they were asked in public fields, such as Opened, Closed, Navigated and
 * FreeTimeSheets, so the tests can assert on them. Every test creates a Home, drives a view model
 * built over its scripts, settings, ledger and licence, and calls Remove in a finally block so the
 * temp folder goes even when an assertion fails.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Session;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;
using RALVALIA.Engine.Win32;
using RALVALIA.Infrastructure.Engine;
using RALVALIA.Presentation;

namespace RALVALIA.Tests.Presentation;

/// <summary>
/// Home as the program joins it: the script store in a temp folder, the licence service with a
/// refusing server, the real pro-work gate, the stand-in engine without its licence bypass, and a
/// window host that records what it was asked.
/// </summary>
internal sealed class Home : IPrompterPresenter, ISettingsNavigator, IConfirmation, IProWorkLockPresenter,
    IMicrophoneCatalog, IReadingEngine, IAudioSource, ILicenseStore, IFreeTimeStore
{
    /// <summary>
    /// A GUID in the folder name gives each Home its own scripts and settings, so tests running in
    /// parallel share no files.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "ralvalia-pres-" + Guid.NewGuid().ToString("N"));
    public readonly ScriptLibrary Scripts;
    public readonly SettingsStore Settings;
    public readonly FreeTimeLedger Ledger;
    public readonly LicenseService License;
    public readonly LibraryViewModel Library;
    /// <summary>
    /// Only "title.edited" and "title.committed" get an answer, a JSON object holding null. Any
    /// other text call throws DllNotFoundException naming ralvalia_engine.
    /// </summary>
    public readonly ITextServices Text = new TextServices((fn, _) => fn switch
    {
        "title.edited" => """{"limited":null}""",
        "title.committed" => """{"committed":null}""",
        _ => throw new DllNotFoundException("ralvalia_engine"),
    });
    /// <summary>
    /// These fields are written by the explicit interface members below, so a test can see what the
    /// view models requested.
    /// </summary>
    public ReadingSession? Opened;
    public Action? Closed;
    public SettingsSection? Navigated;
    public int FreeTimeSheets;

    /// <summary>
    /// freeTimeUsed seeds the ledger. Passing FreeTimeLedger.Allowance starts with the whole trial
    /// already used.
    /// </summary>
    public Home(TimeSpan freeTimeUsed = default)
    {
        Directory.CreateDirectory(Folder);
        Scripts = new ScriptLibrary(Folder);
        Settings = new SettingsStore(Path.Combine(Folder, "settings.json"));
        Ledger = new FreeTimeLedger(freeTimeUsed);
        // The client keeps LicenseClient's base address, but the Refusing handler answers every
        // request with 403.
        var http = new HttpClient(new Refusing()) { BaseAddress = LicenseClient.BaseAddress };
        // Home is passed twice, as the licence store and as the free-time store.
        License = new LicenseService(new LicenseClient(http), this, "device", "PC", TimeProvider.System, Ledger, this);
        // The library gets its own ProWorkGate over the same licence and ledger, with Home
        // presenting locks and confirmations.
        Library = new LibraryViewModel(Scripts, Text, TimeProvider.System, a => a(),
            new ScriptTrash(Folder), new ProWorkGate(License, Ledger, this, this));
    }

    /// <summary>
    /// Home fills every window, engine and gate role of a MainViewModel, and the caller disposes
    /// the result.
    /// </summary>
    public MainViewModel Main() => new(Settings, License, this, this, this, this,
        new FreeTimeGate(Ledger, this, this, this, TimeProvider.System), Ledger, Library, Scripts, Text,
        TimeProvider.System, a => a());

    /// <summary>
    /// The library and settings are disposed before their folder is deleted. An IOException from
    /// the delete is swallowed, so cleanup does not fail a test.
    /// </summary>
    public void Remove()
    {
        Library.Dispose();
        Settings.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Open stores the session and its close callback, and Close runs that stored callback.
    /// </summary>
    void IPrompterPresenter.Open(ReadingSession session, Action closed) => (Opened, Closed) = (session, closed);
    void IPrompterPresenter.BringForward() { }
    void IPrompterPresenter.Close() => Closed?.Invoke();
    Task<bool> IPrompterPresenter.CountdownAsync(int seconds) => Task.FromResult(false);
    bool IPrompterPresenter.RequestStop() => false;
    void IPrompterPresenter.ShowStopHint(string line) { }
    void ISettingsNavigator.Open(SettingsSection? section) => Navigated = section;
    Task<bool> IConfirmation.ConfirmDeactivateAsync() => Task.FromResult(false);
    /// <summary>
    /// Each free-time-used sheet is counted and answered with EnterKey. The start test expects that
    /// answer to send the user to the License section.
    /// </summary>
    Task<FreeTimeChoice> IConfirmation.ShowFreeTimeUsedAsync() { FreeTimeSheets++; return Task.FromResult(FreeTimeChoice.EnterKey); }
    void IProWorkLockPresenter.ShowLocked(ProWorkDoor door, ProWorkPlace place, string title, string message) { }
    IReadOnlyList<Microphone> IMicrophoneCatalog.List() => [new("mic", "Microphone")];

    bool IReadingEngine.UsesStandInEngine => false;
    bool IReadingEngine.ReplaysRecording => false;
    /// <summary>
    /// Every read of Engine returns a new MockEngine.
    /// </summary>
    Task<IEngine> IReadingEngine.Engine => Task.FromResult<IEngine>(new MockEngine());
    /// <summary>
    /// The audio source is Home itself. Its events ignore subscribers and Start and Stop do
    /// nothing, so no audio ever reaches a session.
    /// </summary>
    IAudioSource IReadingEngine.CreateAudioSource(IEngine engine) => this;
    event AudioBlockHandler? IAudioSource.BlockReady { add { } remove { } }
    event Action<Exception>? IAudioSource.Failed { add { } remove { } }
    void IAudioSource.Start() { }
    void IAudioSource.Stop() { }
    void IDisposable.Dispose() { }

    /// <summary>
    /// The licence store holds nothing: Load and ReadRecord return empty values, and every write is
    /// dropped.
    /// </summary>
    bool ILicenseStore.BindsNotes => true;
    StoredLicense ILicenseStore.Load() => StoredLicense.Empty;
    void ILicenseStore.Write(string token) { }
    void ILicenseStore.Clear() { }
    LicenseRecord ILicenseStore.ReadRecord() => LicenseRecord.Empty;
    void ILicenseStore.WriteRecord(LicenseRecord record) { }
    /// <summary>
    /// Load reports the ledger's current use in milliseconds, and Save discards what it is given.
    /// </summary>
    FreeTimeRecord IFreeTimeStore.Load() => new((long)Ledger.Used.TotalMilliseconds, false);
    void IFreeTimeStore.Save(long usedMilliseconds) { }

    /// <summary>The licence server stand-in: it always refuses.</summary>
    private sealed class Refusing : HttpMessageHandler
    {
        /// <summary>
        /// Every licence request gets 403 Forbidden with the JSON body {"error":"not_found"}.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("""{"error":"not_found"}""", System.Text.Encoding.UTF8, "application/json"),
            });
    }
}

public sealed class PresentationJobsTests
{
    [Fact]
    public async Task New_script_is_stored_and_selected_for_its_title()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            var focus = 0;
            home.Library.TitleFocusRequested += (_, _) => focus++;
            // NewScript should store one script, select it, raise TitleFocusRequested once and
            // write one file under "scripts".
            home.Library.NewScript();

            var script = Assert.Single(home.Scripts.Scripts);
            Assert.Equal(script.Id, home.Library.SelectedId);
            Assert.Equal(1, focus);
            Assert.Single(Directory.GetFiles(Path.Combine(home.Folder, "scripts")));
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task Editing_the_body_and_title_is_saved_and_the_title_undoes()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            var id = home.Library.SelectedId!.Value;
            var before = home.Scripts.Scripts[0].Title;
            // The editor shares the library's ScriptLibrary and text services, so its edits land
            // in the same store.
            using var editor = new ScriptEditorViewModel(home.Scripts, home.Text, TimeProvider.System, a => a(),
                proWork: new ProWorkGate(home.License, home.Ledger, home, home));
            Action? undo = null;
            // TitleUndoRequested hands over the delegate that restores the title from before the
            // commit.
            editor.TitleUndoRequested += (u, _) => undo = u;
            editor.ShowScript(id);
            editor.ContentEdited("Good evening, everyone.");
            editor.TitleText = "Opening";
            editor.CommitTitle();
            // Flush puts the pending saves on disk, so a fresh ScriptLibrary over the same folder
            // can confirm both the title and the body.
            home.Scripts.Flush();

            var reread = new ScriptLibrary(home.Folder);
            await reread.LoadAsync();
            var saved = Assert.Single(reread.Scripts);
            Assert.Equal(("Opening", "Good evening, everyone."), (saved.Title, saved.Content));
            undo!();
            Assert.Equal(before, home.Scripts.Scripts[0].Title);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_deleted_script_goes_to_trash_and_undo_puts_it_back()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            var id = home.Library.SelectedId!.Value;

            // Delete empties the store and offers an undo keyed by the script id. UndoMoveToTrash
            // returns true, puts the script back, reselects it and clears the offer.
            home.Library.Delete(id);
            Assert.Empty(home.Scripts.Scripts);
            Assert.Equal(id, home.Library.UndoOffer?.Id);

            Assert.True(home.Library.UndoMoveToTrash());
            Assert.Equal(id, Assert.Single(home.Scripts.Scripts).Id);
            Assert.Equal(id, home.Library.SelectedId);
            Assert.Null(home.Library.UndoOffer);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_relaunch_reselects_the_last_script()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            // Both imports are stored, and Select records Alpha as the last script.
            home.Library.AddImported([new("a.txt", "Alpha", "Alpha words."), new("b.txt", "Beta", "Beta words.")]);
            var alpha = home.Scripts.Scripts.Single(s => s.Title == "Alpha").Id;
            home.Library.Select(alpha);

            // A second view model over a fresh ScriptLibrary on the same folder stands for the
            // next launch. It picks Alpha again and asks once to scroll to it.
            using var again = new LibraryViewModel(new ScriptLibrary(home.Folder), home.Text, TimeProvider.System, a => a());
            await again.LoadAsync();
            Assert.Equal(alpha, again.SelectedId);
            Assert.True(again.TakeScrollToSelection());
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task Continuing_a_talk_that_closed_early_clears_the_offer_and_starts()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            home.Library.AddImported([new("a.txt", "Alpha", "Alpha words.")]);
            var id = home.Library.SelectedId!.Value;
            home.Settings.Update(s => s with { CountdownSeconds = 3 });
            using var main = home.Main();
            main.WatchEngine();
            var resolved = 0;
            // The offer's snapshot is at 2, and the callback counts how often the offer is
            // resolved.
            main.PresentResumeOffer(new TalkMarkerRecord(TalkMarkerPhase.Talk, id, DateTimeOffset.UtcNow,
                new TalkMarkerSnapshot(2, "w", "s")), id, true, () => resolved++);
            Assert.Equal(NoticeAction.ResumeOffer, main.Notice?.Action);

            // Continuing resolves the offer exactly once, replaces the resume notice and opens the
            // prompter.
            main.ContinueTalkCommand.Execute(null);

            Assert.Equal(1, resolved);
            Assert.NotEqual(NoticeAction.ResumeOffer, main.Notice?.Action);
            Assert.NotNull(home.Opened);
        }
        finally { home.Remove(); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Start_opens_the_prompter_on_free_time_and_after_the_trial_asks_for_a_licence(bool trialOver)
    {
        // With trialOver, the ledger starts at the full allowance.
        var home = new Home(trialOver ? FreeTimeLedger.Allowance : TimeSpan.Zero);
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            home.Scripts.UpdateContent(home.Library.SelectedId!.Value, "Good evening, everyone.");
            home.Settings.Update(s => s with { CountdownSeconds = 3 });
            using var main = home.Main();
            main.WatchEngine();
            // Start is enabled either way; the free-time check happens only when Start runs.
            Assert.True(main.StartEnabled);

            await main.StartCommand.ExecuteAsync(null);

            // With time left, the prompter opens and no sheet is shown. With the trial over, no
            // talk opens, one sheet appears, and its EnterKey answer leads to
            // SettingsSection.License.
            Assert.Equal(!trialOver, home.Opened is not null);
            Assert.Equal(!trialOver, main.TalkOpen);
            Assert.Equal(trialOver ? 1 : 0, home.FreeTimeSheets);
            Assert.Equal(trialOver ? SettingsSection.License : null, home.Navigated);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_key_the_licence_server_refuses_leaves_the_pc_unlicensed()
    {
        var home = new Home();
        try
        {
            // The refused key gives a warning result and stays in the box, while the PC stays
            // unlicensed and reading is not allowed.
            var page = new LicenseViewModel(home.License, home, home.Ledger, home.Library) { KeyText = "RALVALIA-ABCD-EFGH-JKMN" };
            await page.ActivateCommand.ExecuteAsync(null);

            Assert.Equal(NoticeKind.Warning, page.Result?.Kind);
            Assert.Equal("RALVALIA-ABCD-EFGH-JKMN", page.KeyText);
            Assert.False(page.IsLicensed);
            Assert.False(home.License.Status.AllowsReading);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public void Keys_page_records_a_global_shortcut_into_settings_json()
    {
        var home = new Home();
        try
        {
            var recording = new List<bool>();
            // The view model reads and writes the shortcut set through these delegates.
            // recording.Add receives true when recording starts and false when it ends.
            var keys = new GlobalShortcutsViewModel(() => home.Settings.Current.GlobalShortcuts,
                set => home.Settings.Update(s => s with { GlobalShortcuts = set }), _ => true, _ => false, recording.Add);
            var row = keys.Rows.First(r => r.Action == GlobalShortcutAction.PauseResume);

            keys.BeginRecording(GlobalShortcutAction.PauseResume);
            Assert.True(row.IsRecording);
            // Ctrl+Alt+K is accepted, which ends recording and saves the label.
            Assert.True(keys.Key(GlobalShortcutAction.PauseResume, 'K', Mod.Control | Mod.Alt, "k"));

            Assert.False(row.IsRecording);
            Assert.Equal([true, false], recording);
            // A fresh SettingsStore reads settings.json again, proving the shortcut was written at
            // once.
            var saved = new SettingsStore(Path.Combine(home.Folder, "settings.json")).Current.GlobalShortcuts;
            Assert.Equal(row.Label, saved.LabelOf(GlobalShortcutAction.PauseResume));
            Assert.Contains("K", row.Label);
        }
        finally { home.Remove(); }
    }

    [Fact]
    public void General_settings_page_writes_settings_json()
    {
        var home = new Home();
        try
        {
            // Built as the App builds it: over the speech model service of the engine host.
            using var engine = new EngineHost(home.Folder, home.Settings, home, a => a(), NullLogger<EngineHost>.Instance,
                cacheFolder: Path.Combine(home.Folder, "cache"));
            // The tier service is built over the engine host's light source and its own
            // model-tier.json in the Home folder.
            using var tiers = new ModelTierService(engine, home.Settings, new LightModelStore(home.Folder, engine.LightSource),
                new ModelTierRecordFile(Path.Combine(home.Folder, "model-tier.json")), "2.1.0", new HttpClient(), a => a(),
                NullLogger<ModelTierService>.Instance);
            var page = new GeneralViewModel(home.Settings, tiers);
            // Each setter writes settings.json straight away, so the store created below sees all
            // three values without any flush.
            page.ShowInNotificationArea = false;
            page.ThemeIndex = (int)ThemeChoice.Dark;
            page.SpeechModelIndex = (int)ModelTierPreference.Standard;

            var reread = new SettingsStore(Path.Combine(home.Folder, "settings.json")).Current;
            Assert.False(reread.ShowInNotificationArea);
            Assert.Equal(ThemeChoice.Dark, reread.Theme);
            Assert.Equal(ModelTierPreference.Standard, reread.SpeechModel);
            // Choosing the Standard model means the current tier needs no light model.
            Assert.False(tiers.Current.NeedsLightModel);
        }
        finally { home.Remove(); }
    }
}
