/*
 * Hosts the Slides window and everything it needs. The constructor builds the renderer, native
 * core and services once, and many of them read the deck through callbacks that return _document,
 * so they follow each deck change without being rebuilt. Pages are swapped into one frame through
 * Show, and SetDocument is the only place a deck becomes current; it disposes the previous editor
 * and deck and retires that deck from recovery. Before a deck is dropped, MayReplaceDeckAsync runs
 * the editor's close guard and may ask to save. Closing the window only hides it, so the window,
 * its layers and the services outlive each deck until Dispose.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Composer;
using RALVALIA.App.Slides.Editor;
using RALVALIA.App.Slides.Home;
using RALVALIA.App.Slides.Looks;
using RALVALIA.App.Slides.Making;
using RALVALIA.App.Slides.Present;
using RALVALIA.App.Slides.Prompts;
using RALVALIA.App.Slides.Record;
using RALVALIA.App.Slides.Review;
using RALVALIA.App.Slides.Share;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Recovery;
using RALVALIA.Presentation.Slides.Services;
using RALVALIA.Presentation.Slides.Share.Camera;
using RALVALIA.Slides.Rendering;
using Windows.Graphics;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// The Slides workspace: its window, the native core and the services around it (platform,
/// PDF import, recents, recovery, file picker, display source, surfaces), the navigation between
/// its pages, presenting and recording, and Quick Deck's way into the same window.
/// </summary>
internal sealed class SlidesWorkspace : ISlidesNavigator, IDisposable
{
    private readonly DispatcherQueue _queue;
    private readonly SmartSlidesPreferences _smartPreferences;
    private readonly SmartSlidesService _smart;
    private readonly Action<bool> _setPresenting;
    private readonly Action _showMainWindow;
    private readonly IProWorkGate _proGate;
    private readonly SlidesAssetSource _assets;
    private readonly SlideRenderer _renderer;
    private readonly NativeSlidesCore _core;
    private readonly ThumbnailingRecentDecks _recents;
    private readonly SlidesRecoveryStore _recoveryStore;
    private readonly SlidesRecoveryLifecycle _recovery;
    private readonly SlidesFilePicker _picker;
    private readonly DocumentDisplaySource _displays;
    private readonly RendererSlideSurfaceFactory _surfaces;
    private readonly PdfExport _pdf;
    private readonly SlidesShell _shell;
    private readonly PresentShell _present;
    private readonly RecordWorkspaceSession _record;
    /// <summary>
    /// The frame shows the current page inside _layers, which becomes the window content; both are
    /// handed to the record session when the window is first built.
    /// </summary>
    private readonly ContentControl _frame = new();
    private readonly Grid _layers = new();
    /// <summary>
    /// Remembers which deck came untouched from the gallery, and in which design, for the design
    /// change flow.
    /// </summary>
    private readonly SlidesGalleryOrigin _galleryOrigin = new();
    private RalvaliaCameraFeed? _cameraFeed;
    private Window? _window;
    private ISlidesDocument? _document;
    private SlidesEditorViewModel? _editor;
    /// <summary>
    /// The current page's view model; Show disposes it when another page replaces it, unless it is
    /// an editor.
    /// </summary>
    private object? _page;
    /// <summary>
    /// _looks and _review hold the open look picker and import review dialogs so they can be hidden
    /// from outside; _looks also keeps a second picker from opening.
    /// </summary>
    private ContentDialog? _looks;
    private ContentDialog? _review;
    /// <summary>
    /// The presenting state last passed to _setPresenting, so OnPresentState reacts only to
    /// changes.
    /// </summary>
    private bool _presenting;

    /// <summary>The slides engine library stands beside the app, where NativeSlidesCore loads it from.</summary>
    public static bool EngineBesideApp => File.Exists(Path.Combine(AppContext.BaseDirectory, "ralvalia_engine.dll"));

    public SlidesWorkspace(
        DispatcherQueue queue,
        ISlideSyncHost? sync,
        SmartSlidesPreferences smartPreferences,
        SmartSlidesService smart,
        Action<bool> setPresenting,
        SettingsStore settings,
        RalvaliaCameraViewModel cameraVm,
        Action showMainWindow,
        IProWorkGate withProGate)
    {
        _queue = queue;
        _smartPreferences = smartPreferences;
        _smart = smart;
        _setPresenting = setPresenting;
        _showMainWindow = showMainWindow;
        _proGate = withProGate;
        Settings = settings;
        Camera = cameraVm;
        // The asset source reads _document through a callback, so it always serves the deck that
        // is current when it is called; _recents, _displays and the live session host below work
        // the same way.
        _assets = new SlidesAssetSource(() => _document);
        _renderer = new SlideRenderer(_assets, new WindowsPdfPageSource(_assets));
        // The core gets a platform built over the renderer and a PDF importer, and it lives until
        // Dispose.
        _core = new NativeSlidesCore(new SlidesPlatform(_renderer), new PdfImport());
        _recents = new ThumbnailingRecentDecks(new RecentDecks(RecentDecks.DefaultFolder), () => _document, _renderer, _assets);
        _recoveryStore = new SlidesRecoveryStore(SlidesRecoveryStore.DefaultFolder);
        // The recovery lifecycle asks RecoveryTarget for its current target and posts its work
        // back onto the UI queue.
        _recovery = new SlidesRecoveryLifecycle(_recoveryStore, RecoveryTarget, post: action => UiDispatch.Post(queue, action));
        _picker = new SlidesFilePicker(() => _window);
        _displays = new DocumentDisplaySource(() => _document, _assets);
        _surfaces = new RendererSlideSurfaceFactory(_renderer);
        _pdf = new PdfExport((canvas, list, scale) => _renderer.DrawForDocument(canvas, list, scale));
        // The present shell reads the window id lazily, because the window does not exist until
        // Open; the annotation callback assumes a deck is open.
        _present = new PresentShell(queue, () => _window?.AppWindow.Id, _surfaces, _displays, sync,
            liveSession: new DocumentLiveSessionHost(() => _document), annotationDocument: () => _document!);
        // Presenter state changes drive OnPresentState, which tracks presenting, attaches the
        // camera and brings the main window back.
        _present.Presenter.StateChanged += OnPresentState;
        // A missing microphone id is passed on as an empty string.
        _record = new RecordWorkspaceSession(queue, _present, _renderer, _surfaces, _displays, () => settings.Current.MicrophoneId ?? "");
        // Recording from the present shell starts a take on the current deck, or completes at once
        // when no deck is open.
        _present.OpenRecording = () => _document is { } document ? _record.StartAsync(document) : Task.CompletedTask;
        // The shell's actions all route back into this workspace. Present and Rehearse pass -1 as
        // the start index, while PresentFrom passes the chosen one. Prompt and PromptReview do
        // nothing while no editor is open, whereas PromptPreview needs only the document.
        _shell = new SlidesShell(queue)
        {
            Open = OpenFileAsync,
            Present = document => PresentAsync(document, -1, rehearse: false),
            PresentFrom = (document, index) => PresentAsync(document, index, rehearse: false),
            Rehearse = document => PresentAsync(document, -1, rehearse: true),
            Record = document => _record.StartAsync(document),
            Share = ShowShareAsync,
            Pane = ShowShellPaneAsync,
            Prompt = (document, slideId, caret) => _editor is { } editor
                ? ShowDialogAsync(new PromptReviewDialog { DataContext = new SlidesPromptViewModel(editor, document, slideId, caret) })
                : Task.CompletedTask,
            PromptReview = (document, slideId, cueId) => _editor is { } editor
                ? ShowDialogAsync(new PromptReviewDialog { DataContext = new SlidesPromptViewModel(editor, document, slideId, cueId: cueId) })
                : Task.CompletedTask,
            PromptPreview = (document, slideId, cueId) =>
                ShowDialogAsync(new PromptPreviewDialog { DataContext = new SlidesPromptPreviewViewModel(document, slideId, cueId) }),
        };
    }

    public SettingsStore Settings { get; }
    public RalvaliaCameraViewModel Camera { get; }

    /// <summary>Opens the licence settings of the main window.</summary>
    public Action? OpenLicenseSettings { get; set; }

    /// <summary>Whether the start page offers the prompter.</summary>
    public Func<bool>? ShowsPrompterOffer
    {
        get => _present.ShowsPrompterOffer;
        set => _present.ShowsPrompterOffer = value;
    }

    /// <summary>
    /// These properties forward to the present shell; the workspace keeps no copy of them.
    /// </summary>
    public WindowHub? AppWindows
    {
        get => _present.AppWindows;
        set => _present.AppWindows = value;
    }

    /// <summary>The bounds of the visible prompter strip; null while it is hidden.</summary>
    public Func<RectInt32?>? PrompterBounds
    {
        get => _present.StripBounds;
        set => _present.StripBounds = value;
    }

    /// <summary>The slides window, once it has been opened.</summary>
    public Window? HostWindow => _window;

    public void FitPresenter() => _present.FitPresenter();

    // Quick Deck works on this workspace's core, renderer and window.
    public ISlidesCore QuickDeckCore => _core;
    public SlideRenderer QuickDeckRenderer => _renderer;
    public ISlidesDocument? QuickDeckCurrentDocument => _document;

    /// <summary>No show, take or share holds the workspace.</summary>
    public bool CanMakeQuickDeck => !_present.Presenter.State.IsPresenting && !_record.IsBusy && !_record.HasActiveOutput;

    /// <summary>A quit asked for while a show or a take ran may now complete.</summary>
    public bool CanCompleteDeferredQuit => !_present.Presenter.State.IsPresenting && !_record.CloseState.Holds;

    /// <summary>Asks to replace the open deck; false when the person keeps it or the source moved.</summary>
    public async Task<bool> PrepareQuickDeckSourceAsync(Func<bool> sourceUnchanged) =>
        sourceUnchanged() && await MayReplaceDeckAsync() && sourceUnchanged();

    /// <summary>Shows a deck Quick Deck made in the editor; the workspace owns it from then on.</summary>
    public async Task<bool> OpenQuickDeckAsync(ISlidesDocument document, Func<bool> sourceUnchanged, CancellationToken cancellationToken)
    {
        // Stops before the window opens when the call was cancelled or the source changed
        // meanwhile.
        if (cancellationToken.IsCancellationRequested || !sourceUnchanged()) return false;
        // Open may post StartAsync, whose recovery offer runs later on the UI queue; the result is
        // therefore true only while this deck is still the current one when showing ends.
        Open();
        await ShowEditorAsync(document);
        return ReferenceEquals(_document, document);
    }

    /// <summary>Opens (or brings forward) the slides window on its start page, offering a recovery first.</summary>
    public void Open()
    {
        // An existing window was only hidden by closing. It is shown again, and if closing had
        // emptied its frame, the start sequence runs again.
        if (_window is not null)
        {
            _window.AppWindow.Show();
            _window.Activate();
            if (_frame.Content is null) UiDispatch.Post(_queue, () => _ = StartAsync());
            return;
        }
        // The first open builds the window once: the frame goes into the layers grid, which
        // becomes the window content.
        _layers.Children.Add(_frame);
        _window = new Window { Title = "RALVALIA Slides", Content = _layers };
        WindowIcon.Apply(_window);
        _window.AppWindow.Resize(new SizeInt32(1280, 800));
        // Losing activation is reported to the recovery lifecycle.
        _window.Activated += (_, args) =>
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated) _recovery.OnDeactivated();
        };
        // OnClosing intercepts every close, cancels it and hides the window instead.
        _window.AppWindow.Closing += OnClosing;
        // If the window really closes, the field is cleared so the next Open builds a new one.
        _window.Closed += (_, _) => _window = null;
        _record.Attach(_window, _layers, _frame);
        _window.Activate();
        // Recovery starts before the start sequence is posted, so that sequence runs after Open
        // returns rather than inside it.
        _recovery.Start();
        UiDispatch.Post(_queue, () => _ = StartAsync());
    }

    private async Task StartAsync()
    {
        // Runs the recovery offer against the store. It can ask the person through
        // AskRecoveryAsync, checks MayReplaceDeckAsync before replacing a deck, and opens a
        // restored deck through ShowRecoveredAsync.
        var offer = await SlidesRecoveryOffer.RunAsync(_recoveryStore, _core, AskRecoveryAsync, MayReplaceDeckAsync,
            restore => ShowRecoveredAsync(restore));
        if (offer.Notice is { } notice) await SlidesNote.ShowAsync("Recovery", notice);
        // The home page appears only when no deck became current during the offer.
        if (_document is null) await ShowHomeAsync();
    }

    private async Task ShowRecoveredAsync(SlidesRecoveryRestore restore)
    {
        // The editor is shown first, which makes the restored deck current through SetDocument;
        // only then does recovery adopt it under the copy's id and revision.
        var document = restore.Opened.Document!;
        await ShowEditorAsync(document, restore.Opened.Report);
        _recovery.Adopt(document, restore.Copy.Id, restore.Revision);
    }

    private async Task<SlidesRecoveryChoice> AskRecoveryAsync(SlidesRecoveryQuestion question)
    {
        // Without a XamlRoot no dialog can be shown, so the question is put off as Later.
        if (_layers.XamlRoot is null) return SlidesRecoveryChoice.Later;
        var dialog = new ContentDialog
        {
            XamlRoot = _layers.XamlRoot,
            Title = question.Title,
            Content = new TextBlock { Text = question.Detail, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = question.RecoverText,
            SecondaryButtonText = question.DiscardText,
            CloseButtonText = question.LaterText,
            DefaultButton = ContentDialogButton.Primary,
        };
        // Primary recovers and Secondary discards; closing the dialog in any other way counts as
        // Later.
        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => SlidesRecoveryChoice.Recover,
            ContentDialogResult.Secondary => SlidesRecoveryChoice.Discard,
            _ => SlidesRecoveryChoice.Later,
        };
    }

    /// <summary>
    /// Recovery has a target only while a deck that is not disposed and its editor are both
    /// present; otherwise it gets null.
    /// </summary>
    private SlidesRecoveryTarget? RecoveryTarget() =>
        _document is { IsDisposed: false } document && _editor is { } editor ? new SlidesRecoveryTarget(editor, document) : null;

    /// <summary>Closing hides the window once the deck may go; the window and its layers are kept for the next open.</summary>
    private async void OnClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        // The close is always cancelled, so this handler hides the window and never destroys it.
        args.Cancel = true;
        // A held take or share, or a deck the person chose to keep, leaves the window open.
        if (_record.CloseState.Holds || !await MayReplaceDeckAsync()) return;
        // Stops any show, disposes the page model through Show, closes the deck through
        // SetDocument, then hides the window; the empty frame makes the next Open run the start
        // sequence again.
        _present.Stop();
        Show(null, null);
        SetDocument(null);
        sender.Hide();
    }

    // Navigation

    public bool CanGoBack => _page is not SlidesHomeViewModel;

    /// <summary>
    /// Back from the import review goes to the editor on the same deck; from anywhere else it goes
    /// home, which may ask to save first.
    /// </summary>
    public Task BackAsync() => _page is ImportReviewViewModel && _document is { } document
        ? CloseReviewAsync(document)
        : ShowHomeAsync();

    public async Task ShowHomeAsync()
    {
        // Leaving a deck asks first, and a kept deck cancels the move.
        if (!await MayReplaceDeckAsync()) return;
        var home = new SlidesHomeViewModel(_core, _recents, this, _picker, _shell);
        // The home page replaces the old page before the deck is closed: Show disposes the old
        // page model, then SetDocument disposes the editor and the deck.
        Show(new SlidesHomePage { DataContext = home, Renderer = _renderer }, home);
        SetDocument(null);
    }

    public Task ShowComposerAsync(string talk, string look)
    {
        // The composer leaves the current deck and editor as they are.
        var composer = new TalkComposerViewModel(_core, this, talk, look, _smartPreferences);
        Show(new TalkComposerPage { DataContext = composer, Renderer = _renderer }, composer);
        return Task.CompletedTask;
    }

    public Task ShowMakingAsync(string talk, string look)
    {
        // Smart Slides is passed only when the preferences offer it; with null, ShowSmartFallback
        // finds no reason and shows nothing.
        var smart = _smartPreferences.IsOffered ? _smart : null;
        var making = new MakingSlidesViewModel(_core, this, talk, look, accepted: () => ShowSmartFallback(smart), smart: smart);
        Show(new MakingSlidesPage { DataContext = making, Renderer = _renderer }, making);
        return Task.CompletedTask;
    }

    /// <summary>Puts why Smart Slides gave way to the local writer above the deck just made, when there is a reason to tell.</summary>
    private void ShowSmartFallback(SmartSlidesService? smart)
    {
        // Nothing changes without a fallback reason, or when the editor page is not the one
        // showing.
        var reason = smart?.FirstNoteFallback ?? SmartSlidesFallback.None;
        if (reason == SmartSlidesFallback.None || _frame.Content is not SlidesEditorPage page) return;
        // The page is detached from the frame before it goes into the new grid, because a XAML
        // element can have only one parent.
        _frame.Content = null;
        // Row 0 is sized to the notice, and row 1 takes the rest for the page.
        Grid.SetRow(page, 1);
        _frame.Content = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() },
            Children = { new SmartSlidesFallbackNotice(SmartSlidesCopy.Fallback(reason)), page },
        };
    }

    public async Task ShowEditorAsync(ISlidesDocument document, ImportReport? report = null)
    {
        // The old editor is disposed here as well, because SetDocument returns early when the same
        // deck is shown again and would leave that editor alive.
        _editor?.Dispose();
        _editor = null;
        SetDocument(document);
        // A new editor is built on every call, even for the same deck.
        var editor = new SlidesEditorViewModel(document, _core, this, _picker, _shell, _pdf, _recents) { ResultFiles = new ResultFileLauncher() };
        _editor = editor;
        Show(new SlidesEditorPage { DataContext = editor, Renderer = _renderer, BackRequested = ShowHomeAsync }, editor);
        // The import report, when one is given, appears after the editor page is up.
        if (report is not null) await _shell.ShowImportReportAsync(report);
    }

    /// <summary>A deck opened from the gallery is its sample: untouched, a design change opens a fresh copy of it.</summary>
    public async Task ShowDesignEditorAsync(ISlidesDocument document, string designId)
    {
        // The gallery origin is recorded once the editor shows this deck, so a later design change
        // can treat it as the untouched sample.
        await ShowEditorAsync(document);
        _galleryOrigin.Set(document, [designId]);
    }

    public async Task ShowImportReviewAsync(ISlidesDocument document, ImportReport report)
    {
        // The reviewed deck becomes current, but the page behind the dialog stays; only the page
        // model becomes the review, which is how BackAsync knows to close it.
        SetDocument(document);
        var review = new ImportReviewViewModel(document, _core, this, _shell, report);
        _page = review;
        // Without a XamlRoot the dialog is not shown, and the review stays the page model.
        if (_layers.XamlRoot is not { } root) return;
        _review = new ImportReviewDialog { DataContext = review, XamlRoot = root, Renderer = _renderer };
        // The field lets CloseReviewAsync hide the dialog, and it is cleared however the dialog
        // ends.
        try { await _review.ShowAsync(); }
        finally { _review = null; }
    }

    public Task CloseReviewAsync(ISlidesDocument document, string? focusSlideId = null)
    {
        // Hiding the dialog ends the await in ShowImportReviewAsync; the editor then opens on the
        // same deck.
        _review?.Hide();
        return ShowEditorAsync(document);
    }

    public async Task ShowLooksAsync(ISlidesDocument document)
    {
        // Only one look picker opens at a time, and none opens without a XamlRoot.
        if (_layers.XamlRoot is not { } root || _looks is not null) return;
        // The view model is disposed when this method ends, after the follow-up below.
        using var looks = new LookPickerViewModel(document, this);
        var dialog = new LookPickerDialog { XamlRoot = root, Renderer = _renderer, DataContext = looks };
        _looks = dialog;
        // The looks load before the dialog appears.
        await looks.InitializeAsync();
        try { await dialog.ShowAsync(); }
        finally { _looks = null; }
        // The picker's "Choose Another Design…" hands over to the design flow once it has closed.
        if (dialog.ChoseAnotherDesign) await ChooseDesignAsync(document);
        else if (_editor is { } editor) await editor.RefreshAsync();
    }

    public Task CloseLooksAsync()
    {
        // Hides the open picker; ShowLooksAsync then carries on after its ShowAsync.
        _looks?.Hide();
        return Task.CompletedTask;
    }

    public async Task<bool> MayReplaceDeckAsync()
    {
        // The editor's close guard runs first; when it fails, the deck stays.
        if (!await SlidesEditorCloseGuard.PrepareAsync(() => _editor)) return false;
        // No question is needed without an editor, a deck or a XamlRoot, or when the drop policy
        // finds nothing to ask about for this summary and path.
        if (_editor is not { } editor || _document is not { } document
            || !SlidesDeckDropPolicy.NeedsQuestion(editor.Summary, document.FilePath) || _layers.XamlRoot is not { } root)
            return true;
        // An empty title reads as this deck in the question.
        var title = editor.Summary.Title.Length > 0 ? editor.Summary.Title : "this deck";
        var keep = new SlidesKeepDeckDialog(root, new SlidesDeckDropQuestion(
            $"Save “{title}” first?", "Save", "Don’t Save", "Changes you don’t save are lost."));
        await keep.Dialog.ShowAsync();
        switch (keep.Choice)
        {
            case SlidesDeckDropChoice.SaveAndProceed:
                // After saving, the deck may go only if the save left it clean; a save that did
                // not finish keeps it.
                await editor.SaveCommand.ExecuteAsync(null);
                return !editor.Summary.Dirty;
            case SlidesDeckDropChoice.DiscardAndProceed:
                return true;
            // Any other outcome, such as dismissing the dialog, keeps the deck.
            default:
                return false;
        }
    }

    /// <summary>
    /// Asks the licence gate about the given door in the Slides place.
    /// </summary>
    public bool AdmitsProWork(ProWorkDoor door) => _proGate.Admits(door, ProWorkPlace.Slides);

    // Shell actions

    private async Task OpenFileAsync(ISlidesDocument current)
    {
        // A cancelled pick does nothing; otherwise a temporary home view model opens the path and
        // is disposed afterwards.
        if (await _picker.OpenAsync() is not { } path) return;
        using var home = new SlidesHomeViewModel(_core, _recents, this, _picker, _shell);
        await home.OpenPathAsync(path);
    }

    private async Task PresentAsync(ISlidesDocument document, int slideIndex, bool rehearse)
    {
        // The plan and deck title are read from the deck before the show starts; the request also
        // tells the present shell whether recording has an active output.
        var plan = await document.PresentPlanAsync();
        var summary = await document.DeckSummaryAsync();
        await _present.StartAsync(new PresentRequest
        {
            Plan = plan,
            DeckTitle = summary.Title,
            StartSlideIndex = slideIndex,
            Rehearse = rehearse,
            HasActiveOutput = _record.HasActiveOutput,
        });
    }

    /// <summary>Binds RALVALIA Camera to the show that started; it publishes the audience's picture only while the show is live.</summary>
    private void AttachCamera()
    {
        if (!Camera.IsSupported) return;
        // The feed is made once and reused across shows, then rebound to the current share and
        // recorder each time.
        _cameraFeed ??= new RalvaliaCameraFeed(_present.Presenter, _displays, new RecordSlideRasterizer(_renderer));
        _cameraFeed.BindShare(_record.Share, _record.Recorder);
        Camera.Attach(_present.Presenter, _cameraFeed);
    }

    private async Task ShowShareAsync(ISlidesDocument document)
    {
        // The share is bound to the deck before the XamlRoot check, so it stays bound even when no
        // panel can be shown.
        await _record.BindShareAsync(document);
        if (_layers.XamlRoot is not { } root) return;
        // The panel's present action starts the same show as the shell's Present, and its record
        // entry asks the licence gate.
        var panel = new ShareRecordPanel(_record.Share, _record.Recorder, () => PresentAsync(document, -1, rehearse: false),
            _present.Keyboard, () => AdmitsProWork(ProWorkDoor.Record), Camera);
        await new ContentDialog { XamlRoot = root, Title = "Share & Record", Content = panel, CloseButtonText = "Close" }.ShowAsync();
    }

    private async Task ShowDialogAsync(ContentDialog dialog)
    {
        // Without a XamlRoot the dialog is dropped unshown.
        if (_layers.XamlRoot is not { } root) return;
        dialog.XamlRoot = root;
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Only the Design pane is handled; any other pane shows a note that names it.
    /// </summary>
    private Task ShowShellPaneAsync(ISlidesDocument document, SlidesShellPane pane) =>
        pane == SlidesShellPane.Design
            ? ShowLooksAsync(document)
            : SlidesNote.ShowAsync(pane.ToString(), $"{pane} is not in this build of RALVALIA Slides yet.");

    /// <summary>
    /// Changes the open deck to a design picked from the core's: an untouched gallery sample is
    /// replaced by a fresh copy in that design, any other deck is restyled in place.
    /// </summary>
    private async Task ChooseDesignAsync(ISlidesDocument document)
    {
        // The gallery leaves its licence check to the open callback it is given; this one asks first.
        if (_editor is not { } editor || !AdmitsProWork(ProWorkDoor.SlidesEdit)) return;
        // Ready requires this editor to still be current and not opening a deck, so the flow can
        // tell whether the editor it started from is still usable.
        var host = new SlidesDesignChangeHost
        {
            Ready = () => ReferenceEquals(_editor, editor) && !editor.IsOpeningDeck,
            PrepareAsync = () => SlidesEditorCloseGuard.PrepareAsync(() => _editor),
            HasPendingEdits = () => editor.HasPendingEditorEdits,
            CreateAsync = designId => _core.NewAsync(SlidesHomeViewModel.DeckOptionsFor(designId)),
            RestyleAsync = async designId =>
            {
                // Restyling applies the design id as the deck's look and reports success once that
                // returns.
                await document.LooksApplyAsync(new LooksApplyRequest { Look = designId });
                return true;
            },
            ShowAsync = next => ShowEditorAsync(next),
            // Showing the copy already closed the old deck (SetDocument); its recovery goes with it.
            Retire = _recovery.Retire,
            ShowGalleryAsync = ShowHomeAsync,
        };
        // The flow chooses between a copy and a restyle using the gallery origin, and asks
        // PickDesignAsync for the design; a note appears only when the result has one.
        var result = await SlidesDesignChangeFlow.ChooseAsync(_galleryOrigin, document, host, PickDesignAsync);
        if (SlidesDesignChangeFlow.NoteFor(result) is { } note) await SlidesNote.ShowAsync("Design", note);
    }

    /// <summary>The design flow's pick: the core's designs, the deck's own marked; the chosen id, or null on cancel.</summary>
    private async Task<string?> PickDesignAsync(string look)
    {
        // Without a XamlRoot there is no pick, which the flow sees the same as a cancel.
        if (_layers.XamlRoot is not { } root) return null;
        var dialog = new DesignChooserDialog { XamlRoot = root, Renderer = _renderer };
        // A home view model supplies the core's designs, and its open callback becomes a choice
        // that closes the dialog with the design id instead of opening a deck; it is disposed when
        // the pick returns.
        using var designs = new SlidesHomeViewModel(_core, _recents, this, _picker, _shell, (designId, _) =>
        {
            dialog.Choose(designId);
            return Task.CompletedTask;
        });
        // The deck's current look is marked in the list.
        designs.MarkCurrent(look);
        dialog.DataContext = designs;
        return await dialog.PickAsync();
    }

    /// <summary>Tells Smart Slides whether a talk runs, gives a starting show the camera, and brings the main window back when a show ends.</summary>
    private void OnPresentState(PresentState state)
    {
        // Only changes of IsPresenting get past this line; a state with the same flag returns
        // here, its rehearsal summary included.
        if (state.IsPresenting == _presenting) return;
        _presenting = state.IsPresenting;
        // Presenting is reported outward first; then a starting show gets the camera, and an
        // ending one brings the main window back.
        _setPresenting(_presenting);
        if (_presenting) AttachCamera();
        if (!_presenting) _showMainWindow();
        // The rehearsal results go to the editor without being awaited.
        if (state.ShowRehearsalSummary && _editor is { } editor) _ = editor.KeepRehearsalAsync(_present.Presenter.RehearsalResults);
    }

    /// <summary>
    /// Replaces the page in the frame; a null view and model leave the frame empty, as closing
    /// does.
    /// </summary>
    private void Show(FrameworkElement? view, object? model)
    {
        // Editors are disposed with their document (SetDocument), not with their page.
        if (_page is IDisposable old and not SlidesEditorViewModel && !ReferenceEquals(old, model)) old.Dispose();
        _page = model;
        _frame.Content = view;
    }

    /// <summary>Makes a document the current one: the old one is retired from recovery and closed.</summary>
    private void SetDocument(ISlidesDocument? document)
    {
        // Setting the same deck again changes nothing, and that includes the editor.
        if (ReferenceEquals(_document, document)) return;
        var old = _document;
        var oldEditor = _editor;
        // The fields are switched before anything is disposed, so callbacks that read _document or
        // _editor during disposal already see the new state.
        _document = document;
        _editor = null;
        // Recording is told of the change before the old editor and deck go.
        _record.DeckDidChange();
        oldEditor?.Dispose();
        if (old is not null)
        {
            // The old deck is retired from recovery before it is disposed.
            _recovery.Retire(old);
            old.Dispose();
        }
    }

    public void Dispose()
    {
        // The deck goes first, so its editor and recovery entry are released while the services
        // still exist; the core is disposed last, after the renderer and recovery.
        SetDocument(null);
        Camera.Detach();
        _cameraFeed?.Dispose();
        _record.Dispose();
        _present.Dispose();
        _recovery.Dispose();
        _recoveryStore.Dispose();
        _renderer.Dispose();
        _core.Dispose();
    }
}
