using RALVALIA.Core.Done;
using RALVALIA.Core.LearnWords;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Session;
using RALVALIA.Engine;
using RALVALIA.Presentation;
using RALVALIA.Tests.CoreB;
using RALVALIA.Tests.Presentation;

namespace RALVALIA.Tests.Infrastructure;

/// <summary>
/// The talk side's joins below the App: the Done page after a talk on the stand-in, the learn-words
/// banner over the bundled dictionary and the reading logs.
/// </summary>
public sealed class TalkSideJoinsTests
{
    /// <summary>One stand-in engine and a capture the test pushes, and a prompter whose countdown runs out.</summary>
    private sealed class TalkHost : IReadingEngine, IPrompterPresenter
    {
        public readonly MockEngine Engine = new();
        public readonly QuietSource Audio = new();
        public ReadingSession? Opened;

        bool IReadingEngine.UsesStandInEngine => false;
        bool IReadingEngine.ReplaysRecording => false;
        Task<IEngine> IReadingEngine.Engine => Task.FromResult<IEngine>(Engine);
        IAudioSource IReadingEngine.CreateAudioSource(IEngine engine) => Audio;
        void IPrompterPresenter.Open(ReadingSession session, Action closed) => Opened = session;
        void IPrompterPresenter.BringForward() { }
        void IPrompterPresenter.Close() { }
        Task<bool> IPrompterPresenter.CountdownAsync(int seconds) => Task.FromResult(true);
        bool IPrompterPresenter.RequestStop() => false;
        void IPrompterPresenter.ShowStopHint(string line) { }
    }

    /// <summary>The Done window, keeping the page it was asked to show.</summary>
    private sealed class DonePageSurface : IDoneWindowSurface
    {
        public DonePageModel? Shown;
        public event Action<DoneCloseReason>? LeaveRequested { add { } remove { } }
        public bool HomeVisible => true;
        public void Show(DonePageModel page) => Shown = page;
        public void Update(DonePageModel page) => Shown = page;
        public void Close() => Shown = null;
        public void ArmHomeReturn() { }
    }

    [Fact]
    public async Task A_talk_read_to_its_last_word_on_the_stand_in_opens_the_Done_page()
    {
        var home = new Home();
        var talk = new TalkHost();
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            home.Scripts.UpdateContent(home.Library.SelectedId!.Value, "Good evening, everyone.");
            home.Settings.Update(s => s with { CountdownSeconds = 3 });
            using var main = new MainViewModel(home.Settings, home.License, talk, home, talk, home,
                new FreeTimeGate(home.Ledger, home, home, home, TimeProvider.System), home.Ledger, home.Library,
                home.Scripts, home.Text, TimeProvider.System, a => a());
            var surface = new DonePageSurface();
            using var done = new DoneWindowController(surface, new DoneWindowContext());
            IDisposable? watch = null;
            main.TalkStarted += (session, _, _) => watch = new DoneSessionWatch(session, done);
            main.WatchEngine();
            await main.StartCommand.ExecuteAsync(null);
            Assert.Equal(ReadingPhase.Reading, talk.Opened?.Phase);

            // Three words at 0.4 s a word: two seconds of speech reads to the last one.
            talk.Audio.Push(new float[16000 * 2]);

            Assert.Equal(ReadingPhase.Ended, talk.Opened!.Phase);
            Assert.True(talk.Opened.EndedAtLastWord);
            Assert.NotNull(surface.Shown);
            watch?.Dispose();
        }
        finally { home.Remove(); }
    }

    /// <summary>The script editor with its learn-words banner, as App.Launch builds it, over a temp logs folder;
    /// its timers are held, so no timed refresh overtakes the one the test awaits.</summary>
    private static ScriptEditorViewModel Editor(Home home, string logsFolder) =>
        new(home.Scripts, home.Text, new RALVALIA.Tests.PresentationSlides.SlidesStandInLiveJobsTests.HeldTime(), a => a(),
            learnWords: new LearnWordsService(home, new LearnedWordsStore(Path.Combine(home.Folder, "learned-words.json")),
                new LearnWordsScriptStore(Path.Combine(home.Folder, "learn-words"))),
            troubleWords: new TroubleWordHistory(logsFolder),
            proWork: new ProWorkGate(home.License, home.Ledger, home, home));

    private const string Greeting = "Good evening Zorblax and Quenvith welcome";

    [Fact]
    public async Task The_learn_words_banner_lists_the_words_the_bundled_dictionary_lacks()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            var id = home.Library.SelectedId!.Value;
            home.Scripts.UpdateContent(id, Greeting);
            using var editor = Editor(home, Path.Combine(home.Folder, "logs"));
            editor.ShowScript(id);

            await editor.RefreshLearnWordsAsync();

            Assert.True(editor.LearnWordsBannerVisible);
            Assert.Equal(["Zorblax", "Quenvith"], editor.LearnWords!.VisibleRows.Select(row => row.Word.Word));
        }
        finally { home.Remove(); }
    }

    [Fact]
    public async Task A_word_the_reading_log_shows_skipped_leads_the_learn_words_banner()
    {
        var home = new Home();
        try
        {
            await home.Library.LoadAsync();
            home.Library.NewScript();
            var id = home.Library.SelectedId!.Value;
            home.Scripts.UpdateContent(id, Greeting);
            // The log of one talk as ReadingLogs writes it: the cursor passed "Quenvith" (word 4) unheard.
            var logsFolder = Path.Combine(home.Folder, "logs");
            using (var log = new SessionLogWriter(logsFolder))
            {
                log.Begin(ContentHash.Of(Greeting), 6);
                foreach (var cursor in new[] { 1, 2, 3, 4, 6 }) log.CursorApplied(cursor);
            }
            using var editor = Editor(home, logsFolder);
            editor.ShowScript(id);

            await editor.RefreshLearnWordsAsync();

            Assert.Equal(["Quenvith", "Zorblax"], editor.LearnWords!.VisibleRows.Select(row => row.Word.Word));
        }
        finally { home.Remove(); }
    }
}
