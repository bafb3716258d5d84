using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Library;
using RALVALIA.Core.Library;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Presentation;

using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace RALVALIA.App.Shell;

/// <summary>The one Home window body: the live Library with Start/Stop, New/Import, Search, status bar,
/// the pre-use notices, the render-error line, the Safe-Mode banner, the update-consent block above the footer, and
/// the device-tier notice. The workspace region is plain — no card, no padding, no header band.</summary>
public sealed partial class HomeShell : UserControl
{
    public MainViewModel Main { get; private set; } = null!;
    public LibraryViewModel Library { get; private set; } = null!;

    /// <summary>
    /// This is the default until the first FitTitleBar computes the real minimum from the actions.
    /// </summary>
    public double MinimumWidth { get; private set; } = 640;

    private const int NoticeCap = 2;

    /// <summary>The titlebar's dragging strip — the Library region left of the actions, where the window is dragged
    /// and where app chrome is painted whole.</summary>
    public UIElement TitleBarElement => TitleBarRegion;

    private SettingsStore? _settings;
    private IFileImport? _import;
    private Window? _owner;
    private HomeStatusBar? _statusBar;
    private bool _noticesExpanded;
    private bool _syncingSearch;
    private bool _dialogOpen;

    public HomeShell()
    {
        InitializeComponent();
        Layout.SizeChanged += (_, _) => FitTitleBar();
        TitleActions.SizeChanged += (_, _) => FitTitleBar();
    }

    /// <summary>Wire the shell to the Home view-model, the Library root, and the status-bar view.</summary>
    public void Attach(MainViewModel main, LibraryViewModel library, SettingsStore settings, IFileImport import, Window owner, HomeStatusBar statusBar)
    {
        Main = main;
        Library = library;
        _settings = settings;
        _import = import;
        _owner = owner;
        _statusBar = statusBar;

        // Main and Library are assigned before Bindings.Update, because the x:Bind expressions
        // read them and hold null until now.
        SetSidebarWidth(settings.Current.SidebarWidth);
        Bindings.Update();

        Sidebar.Attach(library);
        Splitter.Attach(() => SidebarColumn.Width.Value, SetSidebarWidth, CommitSidebarWidth);
        Empty.FormatList = import.FormatList;
        StatusHost.Content = statusBar;

        // Subscribing before the first ApplyStartStyle means a CountingDown change from here on
        // restyles the button.
        main.PropertyChanged += OnMainChanged;
        ApplyStartStyle();
        library.PropertyChanged += OnLibraryChanged;

        // The first render runs once the view-models are attached, since the shell may already
        // have a notice, a phase or a selection to show.
        RenderNotices();
        SyncStatusBar();
        UpdateDetail();
    }

    /// <summary>The deferred update-consent block (undated/beta builds asking to check automatically) — shown above
    /// the footer and never collides with a licensing prompt.</summary>
    public void SetUpdateConsent(UIElement content) => UpdateConsentHost.Content = content;

    /// <summary>Host the editor view in the detail region.</summary>
    public void SetEditor(UIElement editor)
    {
        EditorHost.Content = editor;
        UpdateDetail();
    }

    /// <summary>The titlebar Slides entry — a button with a word, never an icon alone.</summary>
    public event EventHandler? SlidesRequested;

    /// <summary>
    /// Changing Slides visibility alters the actions' width, so the title bar is fitted again at
    /// once.
    /// </summary>
    public void SetSlidesAvailable(bool available)
    {
        SlidesButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        FitTitleBar();
    }

    private void OnSlidesClick(object sender, RoutedEventArgs e) => SlidesRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Keyboard focus into the list (Home handoff) — the search box never steals it.</summary>
    public void FocusLibrary() => Sidebar.FocusList();

    /// <summary>Keep the controls clear of a right caption-button region (Island mode, which beta builds have)
    /// — the grid is never clipped, the actions step inside.</summary>
    public void SetCaptionInset(double rightInset)
    {
        // The caption inset is added only to the right margins, so these rows stay clear of the
        // caption buttons without clipping the grid.
        TitleActions.Margin = new Thickness(0, 0, 16 + rightInset, 0);
        FirstUseLine.Margin = new Thickness(24, 8, 16 + rightInset, 0);
        DeviceTierRow.Margin = new Thickness(24, 8, 16 + rightInset, 0);
    }

    /// <summary>
    /// This matches the XAML column width of 264 until settings are applied.
    /// </summary>
    private double _preferredSidebar = AppSettings.DefaultSidebarWidth;

    private void SetSidebarWidth(double width)
    {
        // The requested width is held to 240–320 before it is stored, so a saved or dragged value
        // outside that range never reaches the grid. It is kept apart from the applied width so
        // that narrowing for the title bar never overwrites the preference.
        _preferredSidebar = Math.Clamp(width, AppSettings.MinSidebarWidth, AppSettings.MaxSidebarWidth);
        ApplySidebarWidth(_preferredSidebar);
        FitTitleBar();
    }

    private void CommitSidebarWidth()
    {
        double width = _preferredSidebar;
        // The width is read into a local before the lambda, and it is persisted only when the
        // splitter commits, not on every drag step.
        _settings?.Update(settings => settings with { SidebarWidth = width });
    }

    // Narrower only: the title column rail above sits on the same rail, so the two may
    // never diverge; the preference behind the window is never discarded.
    private void ApplySidebarWidth(double width)
    {
        // Both columns are reassigned only when the value differs. FitTitleBar runs on SizeChanged
        // and calls this method, so writing an equal width would only add layout passes.
        if (SidebarColumn.Width.Value != width) SidebarColumn.Width = new GridLength(width);
        if (TitleSidebarColumn.Width.Value != width) TitleSidebarColumn.Width = new GridLength(width);
    }

    public event EventHandler? MinimumWidthChanged;

    private double _slidesWordWidth;

    private void FitTitleBar()
    {
        double width = Layout.ActualWidth;
        // ActualWidth is 0 before the first layout pass, and fitting against it would collapse the
        // sidebar and the word.
        if (width <= 0) return;

        bool slidesShown = SlidesButton.Visibility == Visibility.Visible;
        bool wordDrawn = slidesShown && SlidesWord.Visibility == Visibility.Visible;

        // Measured only while drawn: once the word is gone its allowance would never
        // come back, and the two could never trade places as the window changes width.
        if (wordDrawn && SlidesWord.ActualWidth > 0) _slidesWordWidth = SlidesWord.ActualWidth + SlidesWord.Margin.Left;

        // The actions' own preferred width: grid centring cannot move either side, so
        // the sidebar must yield before they can collide.
        double wordMargin = wordDrawn ? _slidesWordWidth : 0;
        // This is the actions' width without the Slides word. If DesiredSize is 300 while a
        // 50-wide word is drawn, actions is 250.
        double actions = TitleActions.DesiredSize.Width - wordMargin;
        // This adds the remembered word width back whenever Slides is visible, so in that example
        // showingActions is 300 whether or not the word is drawn right now. FitTitleBar can then
        // decide from one pair of numbers if the word fits.
        double showingActions = actions + (slidesShown ? _slidesWordWidth : 0);
        // The preferred sidebar width goes in rather than the current column width, so a sidebar
        // narrowed earlier can grow back once the window widens.
        var fit = HomeWindowFrame.FitTitleBar(width, _preferredSidebar, showingActions, actions);

        ApplySidebarWidth(fit.SidebarWidth);

        Visibility target = fit.SlidesWordShown ? Visibility.Visible : Visibility.Collapsed;
        if (SlidesWord.Visibility != target) SlidesWord.Visibility = target;

        double update = HomeWindowFrame.MinimumWidthFor(actions);
        // Changes under one pixel are ignored, so layout rounding does not fire
        // MinimumWidthChanged on every resize.
        if (Math.Abs(update - MinimumWidth) < 1) return;
        MinimumWidth = update;
        MinimumWidthChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------------- toolbar + commands ----------------

    private void OnNewClick(object sender, RoutedEventArgs e) => Library?.NewScript();

    private void OnNewRequested(object? sender, EventArgs e) => Library?.NewScript();

    private void OnSampleRequested(object? sender, EventArgs e) => Library?.TrySample();

    private async void OnImportClick(object sender, RoutedEventArgs e) => await PickAndImportAsync();

    private async void OnImportRequested(object? sender, EventArgs e) => await PickAndImportAsync();

    private void OnFindInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        Search.Focus(FocusState.Keyboard);
        args.Handled = true;
    }

    private void OnRenameInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // F2 is consumed even with no selection.
        if (Library?.SelectedId is { } id) Library.Rename(id);
        args.Handled = true;
    }

    private void OnUndoTrashInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The key is marked handled only when an undo actually happened, so Ctrl+Z stays free for
        // other handlers otherwise.
        if (Library?.UndoMoveToTrash() == true) args.Handled = true;
    }

    private void OnPracticeRunInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        if (Library is { PracticeRunAvailable: true, IsTalkLive: false } library && library.SelectedId is { } id)
        {
            library.PracticeRun(id);
        }
        // Handled either way: a Talk that is live keeps Ctrl+P to itself rather than opening the prompter mid-Talk.
        args.Handled = true;
    }

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing reaches the view-model. Text written back from the view-model is skipped
        // through the flag and the reason check, so the two never echo each other.
        if (_syncingSearch || args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        if (Library is null) return;
        Library.SearchText = sender.Text;
    }

    // ---------------- binding projections ----------------

    private void OnLibraryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LibraryViewModel.SelectedId) or nameof(LibraryViewModel.IsLoaded):
                UpdateDetail();
                break;
            case nameof(LibraryViewModel.AskedForScript):
                Empty.AskedForScript = Library.AskedForScript;
                break;
            case nameof(LibraryViewModel.SearchText):
                if (Search.Text != Library.SearchText)
                {
                    // The flag is raised around the programmatic write so that OnSearchTextChanged
                    // ignores the change it causes.
                    _syncingSearch = true;
                    Search.Text = Library.SearchText;
                    _syncingSearch = false;
                }
                break;
        }
    }

    /// <summary>The Start control carries its meaning as a button, not a lamp alone.</summary>
    private void ApplyStartStyle()
    {
        // While counting down, the Start button takes the record style. If the style key is
        // missing from the resources, the current style stays.
        string key = Main?.CountingDown == true ? "RalvaliaRecordButtonStyle" : "RalvaliaStartButtonStyle";
        if (Application.Current.Resources[key] is Style style) StartButton.Style = style;
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Notice):
                RenderNotices();
                break;
            case nameof(MainViewModel.CountingDown):
                ApplyStartStyle();
                break;
            case nameof(MainViewModel.IsLive) or nameof(MainViewModel.IsOnPrompter) or nameof(MainViewModel.Phase)
                or nameof(MainViewModel.PhaseText) or nameof(MainViewModel.SelectedMicrophone):
                SyncStatusBar();
                break;
        }
    }

    /// <summary>The detail region shows the editor once something is selected, the empty Library while there is no
    /// selection and the Library has been read this run, or nothing — while the Library is still being read for the
    /// first time — so it never shows Create/Import/Sample beside a list that contains items.</summary>
    private void UpdateDetail()
    {
        bool hasSelection = Library?.HasSelection == true;
        bool loaded = Library?.IsLoaded == true;
        EditorHost.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        // The empty Library is shown only after the first load. Before that the detail region
        // stays blank, even with no selection.
        EmptyScroll.Visibility = !hasSelection && loaded ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncStatusBar()
    {
        if (_statusBar is null || Main is null) return;
        _statusBar.StatusText = Main.PhaseText;
        _statusBar.Phase = Main.Phase;
        // When no microphone is selected, the status bar receives an empty name rather than null.
        _statusBar.MicrophoneName = Main.SelectedMicrophone?.Name ?? "";
        _statusBar.SettingsCommand = Main.OpenSettingsCommand;
        _statusBar.VoiceSettingsCommand = Main.OpenVoiceSettingsCommand;
        _statusBar.StopCommand = Main.StopCommand;
        _statusBar.PauseResumeCommand = Main.PauseResumeCommand;
    }

    // ---------------- notices ----------------

    private readonly List<Notice> _notices = [];

    private void RenderNotices()
    {
        _notices.Clear();
        if (Main?.Notice is { } notice) _notices.Add(notice);

        NoticeHost.Children.Clear();
        // When collapsed, at most NoticeCap bars are shown. With 3 notices, 2 are shown, followed
        // by a "show more" link for 1.
        int shown = _noticesExpanded ? _notices.Count : Math.Min(NoticeCap, _notices.Count);
        for (int i = 0; i < shown; i++) NoticeHost.Children.Add(MakeInfoBar(_notices[i]));

        int hidden = _notices.Count - shown;
        if (hidden > 0)
        {
            NoticeHost.Children.Add(MakeDisclosure(LibraryCopy.ShowMore(hidden), expand: true));
        }
        else if (_noticesExpanded && _notices.Count > NoticeCap)
        {
            NoticeHost.Children.Add(MakeDisclosure("Show Less", expand: false));
        }
    }

    private InfoBar MakeInfoBar(Notice notice)
    {
        var bar = new InfoBar
        {
            Title = notice.Title,
            Message = notice.Message,
            Severity = Themes.SeverityOf(notice.Kind),
            IsClosable = notice.Closable,
            ActionButton = notice.Action switch
            {
                NoticeAction.ActivateLicense => new Button { Content = "Activate…", Command = Main.ActivateLicenseCommand },
                NoticeAction.TryAgain => new Button { Content = "Try again", Command = Main.TryEngineAgainCommand },
                NoticeAction.Restart => RestartButton(),
                NoticeAction.OpenMicrophoneSettings => new HyperlinkButton { Content = "Open microphone privacy settings", NavigateUri = new Uri("ms-settings:privacy-microphone") },
                NoticeAction.OpenVoiceSettings => new Button { Content = "Open Voice Settings", Command = Main.OpenVoiceSettingsCommand },
                NoticeAction.UpdateRalvalia => new HyperlinkButton { Content = "Download the Latest RALVALIA", NavigateUri = new Uri("https://www.product-site.example/download") },
                _ => null,
            },
            IsOpen = true,
        };

        if (notice.Action == NoticeAction.ResumeOffer)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // "Continue Where You Left Off" is offered only when the resume offer allows it, while
            // "Start Over" is always present.
            if (Main!.ResumeOffer.CanContinue)
                stack.Children.Add(new Button { Content = "Continue Where You Left Off", Command = Main.ContinueTalkCommand });
            stack.Children.Add(new Button { Content = "Start Over", Command = Main.StartOverCommand });
            bar.Content = stack;
        }
        // Closing clears Main.Notice. That raises Notice changed, and RenderNotices rebuilds the
        // host without the bar.
        bar.CloseButtonClick += (_, _) => Main!.Notice = null;
        return bar;
    }

    /// <summary>Restart RALVALIA — asks the window to quit through the one Quit decision both its close control and
    /// this button go through, so a Talk that is recording or has unsaved work is
    /// confirmed away first, and there is exactly one Quit primitive.</summary>
    private Button RestartButton()
    {
        var restart = new Button { Content = "Restart RALVALIA" };
        // If the quit does not go ahead, the button is disabled so it cannot be pressed again.
        restart.Click += (_, _) => { if (!App.RestartViaNormalQuit()) restart.IsEnabled = false; };
        return restart;
    }

    /// <summary>The show-more / show-less disclosure: a link, not a plain text button.</summary>
    private HyperlinkButton MakeDisclosure(string text, bool expand)
    {
        var button = new HyperlinkButton { Content = text, Padding = new Thickness(0) };
        button.Click += (_, _) => { _noticesExpanded = expand; RenderNotices(); };
        return button;
    }

    // ---------------- hand-off actions (from the first-run screen) ----------------

    /// <summary>The first-run screen's single action — new script or import a file — run once the Library is usable
    /// and the window is back on it.</summary>
    public void RunHandOff(LibraryHandOffCommand command)
    {
        if (command == LibraryHandOffCommand.NewScript) { Library?.NewScript(); return; }
        // The import is started without awaiting, so RunHandOff returns at once.
        _ = PickAndImportAsync();
    }

    // ---------------- file pickers ----------------

    /// <summary>The standard file open; cancel leaves the Library untouched.</summary>
    private async Task PickAndImportAsync()
    {
        // The import flow starts only after Attach has supplied the importer and the owner window,
        // and only while the Library allows changing scripts.
        if (_import is null || _owner is null || Library is not { CanChangeScript: true }) return;
        if (!Library.AdmitsImport()) return;

        var picker = new FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
        foreach (string extension in _import.SupportedExtensions) picker.FileTypeFilter.Add(extension);
        // A desktop WinUI picker has no window of its own until it is tied to the owner's handle.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, Platform.NativeWindow.Handle(_owner));

        var files = await picker.PickSingleFileAsync();
        // A cancelled picker returns null, and the Library is left untouched.
        if (files is null) return;

        await ImportAsync(new[] { files.Path });
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (Library is { CanChangeScript: true } && e.DataView.Contains(StandardDataFormats.StorageItems))
            e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (Library is not { CanChangeScript: true } || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        // Only files are imported, and folders in the drop are dropped here. A drop holding only
        // folders imports nothing.
        var paths = items.OfType<Windows.Storage.StorageFile>().Select(file => file.Path).ToList();
        if (paths.Count > 0) await ImportAsync(paths);
    }

    private async Task ImportAsync(IReadOnlyList<string> paths)
    {
        if (_import is null || Library is null) return;
        if (!Library.AdmitsImport()) return;

        // The batch cannot be cancelled from here. Successful files are added even when others
        // fail.
        var batch = await _import.ImportManyAsync(paths, CancellationToken.None);
        Library.AddImported(batch.Imported);

        if (batch.Problems.Count > 0) await ShowImportProblemsAsync(batch.Problems);
    }

    private async Task ShowImportProblemsAsync(IReadOnlyList<ImportProblem> problems)
    {
        // Only one problem dialog is shown at a time. A second batch's problems are dropped while
        // one is open, and nothing is shown before the control has a XamlRoot.
        if (_dialogOpen || XamlRoot is null) return;
        _dialogOpen = true;
        try
        {
            var content = new StackPanel { Spacing = 12 };
            foreach (var problem in problems)
            {
                var item = new StackPanel { Spacing = 4 };
                item.Children.Add(new TextBlock { Text = problem.Sentence, TextWrapping = TextWrapping.Wrap });
                if (problem.FailedNames.Count > 0)
                    item.Children.Add(new TextBlock { Text = string.Join("\n", problem.FailedNames), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
                content.Children.Add(item);
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                // The one grey this selection ships: a child dialog parents to XamlRoot, not the window's
                // RequestedTheme, so it needs the root element's theme for the selected grey to hold.
                RequestedTheme = (XamlRoot.Content as FrameworkElement)?.RequestedTheme ?? ElementTheme.Default,
                Title = "RALVALIA couldn’t import this file",
                Content = content,
                PrimaryButtonText = "Choose Another File…",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Only the primary button leads on to another pick. Close or dismissal ends the flow.
            if (await Platform.DialogFit.ShowFittedAsync(dialog) != ContentDialogResult.Primary) return;
        }
        finally
        {
            // The flag is cleared before the next pick, so problems from that next import can open
            // a fresh dialog.
            _dialogOpen = false;
        }

        // Choosing another file runs the full pick path again, including its guards.
        await PickAndImportAsync();
    }
}
