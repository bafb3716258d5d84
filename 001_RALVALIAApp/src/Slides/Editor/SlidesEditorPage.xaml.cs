/*
 * Hosts the slides editor page and switches it between the classic editing layout and a full-page
 * story view, based on the bound model's story IsOpen flag. Loaded, Unloaded and
 * DataContextChanged each rebind per-model state: cancellation sources that end async work started
 * for an older binding, property-change subscriptions, and the recovery InfoBar bindings. Menu,
 * keyboard and clipboard commands first commit any in-progress canvas text or inspector field.
 * They then recheck that the lifetime token is live and the DataContext is unchanged before
 * running view-model commands. Layout code fills the talk, overview and details hosts for the
 * current pane mode and sizes the title bar and the page's minimum width.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using RALVALIA.App.Slides.AllSlides;
using RALVALIA.App.Slides.Builds;
using RALVALIA.App.Slides.Controls;
using RALVALIA.App.Slides.Home;
using RALVALIA.App.Slides.Host;
using RALVALIA.App.Slides.Inspector;
using RALVALIA.App.Slides.Outline;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using RALVALIA.App.Slides.Story;
using RALVALIA.Presentation.Slides.Services;
using Microsoft.UI.Dispatching;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesEditorPage : UserControl, ISlidesPreviewOwner
{
    /// <summary>
    /// The page's original XAML content, kept so it can be hidden while the story view is open and
    /// shown again afterwards.
    /// </summary>
    FrameworkElement? _liveClassicContent;
    /// <summary>
    /// Row-1 host that holds a SlidesStoryView only while the bound model's story is open; its
    /// Content is null otherwise.
    /// </summary>
    ContentControl? _liveStoryHost;
    /// <summary>
    /// Warning bar in row 0 whose IsOpen and Message are bound to the model's recovery error while
    /// a model is bound.
    /// </summary>
    InfoBar? _liveStoryRecovery;
    /// <summary>
    /// Model the live-story state is wired to; compared by reference with DataContext so binding
    /// the same model again only refreshes the mode.
    /// </summary>
    SlidesEditorViewModel? _livePageModel;
    /// <summary>
    /// Cancelled and disposed on unbind, so surface preparation started for an older model sees
    /// cancellation and returns false.
    /// </summary>
    CancellationTokenSource? _livePageLifetime;
    /// <summary>
    /// The delegate this page installed on the story model, kept so unbind clears
    /// PrepareSurfaceAsync only while it still holds this page's delegate.
    /// </summary>
    Func<CancellationToken, Task<bool>>? _livePagePrepare;

    /// <summary>
    /// Wraps the existing content in a two-row grid: an auto-height row 0 for the recovery bar, and
    /// a star row 1 where the classic content and the story host overlap. Runs once; it returns if
    /// the wrap already happened or if Content is not a FrameworkElement. Content is set to null
    /// before the classic element is added to the new grid, because a XAML element can have only
    /// one parent at a time.
    /// </summary>
    void InitializeLiveStoryPage()
    {
        if (_liveStoryHost is not null || Content is not FrameworkElement classic) return;
        _liveClassicContent = classic;
        _liveStoryHost = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch };
        _liveStoryRecovery = new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Warning,
            Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_liveStoryRecovery, "Story edit recovery");
        // The grid takes the old content's background when that content is a Panel, so wrapping
        // does not change the page's look.
        Grid host = new Grid { Background = (Content as Panel)?.Background };
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(classic, 1);
        Grid.SetRow(_liveStoryHost, 1);
        Content = null;
        host.Children.Add(classic);
        host.Children.Add(_liveStoryRecovery);
        // Added after the classic content, so it draws above it in the shared row.
        host.Children.Add(_liveStoryHost);
        Content = host;
        // The handlers are attached only when the wrap succeeds; without the wrap the live-story
        // members stay inactive.
        Loaded += OnLiveStoryPageLoaded;
        Unloaded += OnLiveStoryPageUnloaded;
        DataContextChanged += OnLiveStoryPageDataContextChanged;
    }

    void OnLiveStoryPageLoaded(object sender, RoutedEventArgs args) => BindLiveStoryPage();
    void OnLiveStoryPageUnloaded(object sender, RoutedEventArgs args) => UnbindLiveStoryPage();
    void OnLiveStoryPageDataContextChanged(FrameworkElement sender,
        DataContextChangedEventArgs args) => BindLiveStoryPage();

    /// <summary>
    /// Runs on both Loaded and DataContextChanged. For the same model it only refreshes the mode.
    /// For a new model it first tears down the old wiring, then creates a fresh lifetime token and
    /// hands the token and a prepare callback to the story model. It then listens for IsOpen
    /// changes and binds the recovery bar. A DataContext that is not a SlidesEditorViewModel leaves
    /// the page unbound, with the classic content visible.
    /// </summary>
    void BindLiveStoryPage()
    {
        if (ReferenceEquals(_livePageModel, DataContext))
        {
            UpdateLiveStoryMode();
            return;
        }
        UnbindLiveStoryPage();
        // Binding needs the wrap to have happened; without the recovery bar, the model is not
        // taken.
        if (DataContext is not SlidesEditorViewModel model || _liveStoryRecovery is null) return;
        _livePageModel = model;
        _livePageLifetime = new CancellationTokenSource();
        model.Story.SurfaceCancellationToken = _livePageLifetime.Token;
        // The lambda captures this model, so PrepareLiveStorySurfaceAsync can refuse to run once
        // DataContext has moved to another one.
        _livePagePrepare = token => PrepareLiveStorySurfaceAsync(model, token);
        model.Story.PrepareSurfaceAsync = _livePagePrepare;
        model.Story.PropertyChanged += OnLiveStoryModeChanged;
        _liveStoryRecovery.SetBinding(InfoBar.IsOpenProperty, new Binding {
            Source = model, Path = new PropertyPath(nameof(SlidesEditorViewModel.HasRecoveryError)),
            Mode = BindingMode.OneWay });
        _liveStoryRecovery.SetBinding(InfoBar.MessageProperty, new Binding {
            Source = model, Path = new PropertyPath(nameof(SlidesEditorViewModel.RecoveryError)),
            Mode = BindingMode.OneWay });
        UpdateLiveStoryMode();
    }

    /// <summary>
    /// Cancels before disposing, so any preparation still in flight sees cancellation through its
    /// linked token. Repeated calls find the fields already null and only reset the host and the
    /// bar to their closed state again.
    /// </summary>
    void UnbindLiveStoryPage()
    {
        _livePageLifetime?.Cancel();
        _livePageLifetime?.Dispose();
        _livePageLifetime = null;
        SlidesEditorViewModel? model = _livePageModel;
        if (model is not null)
        {
            model.Story.PropertyChanged -= OnLiveStoryModeChanged;
            if (ReferenceEquals(model.Story.PrepareSurfaceAsync, _livePagePrepare))
                model.Story.PrepareSurfaceAsync = null;
        }
        _livePagePrepare = null;
        _livePageModel = null;
        // Drops the story view and restores the classic layout, since no model is left to keep the
        // story open.
        if (_liveStoryHost is not null) _liveStoryHost.Content = null;
        if (_liveClassicContent is not null) _liveClassicContent.Visibility = Visibility.Visible;
        if (_liveStoryRecovery is not null)
        {
            // ClearValue removes the bindings to the old model, so the bar no longer tracks that
            // model's recovery error.
            _liveStoryRecovery.ClearValue(InfoBar.IsOpenProperty);
            _liveStoryRecovery.ClearValue(InfoBar.MessageProperty);
            _liveStoryRecovery.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reacts only to IsOpen; changes to other story properties leave the layout alone.
    /// </summary>
    void OnLiveStoryModeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(SlidesStoryViewModel.IsOpen)) UpdateLiveStoryMode(); }

    /// <summary>
    /// Returns early if the wrap in InitializeLiveStoryPage never happened. The remembered text
    /// responder is cleared in both branches, so a later clipboard command does not go to a field
    /// from the layout that was just swapped out.
    /// </summary>
    void UpdateLiveStoryMode()
    {
        if (_liveClassicContent is null || _liveStoryHost is null || _liveStoryRecovery is null)
        {
            return;
        }
        _textResponder = null;
        if (_livePageModel is { Story.IsOpen: true } model)
        {
            _liveClassicContent.Visibility = Visibility.Collapsed;
            _liveStoryRecovery.Visibility = Visibility.Visible;
            // An existing story view is reused while the story stays open; a new one is created
            // only when the host is empty.
            if (_liveStoryHost.Content is null)
            {
                SlidesStoryView story = new SlidesStoryView(model, Renderer);
                // Focus is attempted both on Loaded and at low dispatcher priority, since either
                // may run first. FocusStoryView ignores a view that is not loaded or is no longer
                // hosted.
                story.Loaded += (_, _) => FocusStoryView(story);
                _liveStoryHost.Content = story;
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => FocusStoryView(story));
            }
        }
        else
        {
            _liveStoryHost.Content = null;
            _liveStoryRecovery.Visibility = Visibility.Collapsed;
            _liveClassicContent.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Walks up from the currently focused element. If focus is already inside the story view, it
    /// is left there; otherwise the first focusable control in the view gets focus. With no
    /// XamlRoot the walk is skipped and focus is moved.
    /// </summary>
    void FocusStoryView(SlidesStoryView story)
    {
        if (!story.IsLoaded || !ReferenceEquals(_liveStoryHost?.Content, story)) return;
        for (DependencyObject? focusedElement = XamlRoot is null
            ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            focusedElement is not null;
            focusedElement = VisualTreeHelper.GetParent(focusedElement))
            if (ReferenceEquals(focusedElement, story)) return;
        if (FocusManager.FindFirstFocusableElement(story) is Control focusable) focusable.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The callback the story model awaits before opening. Returns true only if the page is still
    /// loaded and bound to the same model, the canvas finished its active text, and the inspector
    /// committed its active field. Each await is followed by a recheck, because cancellation or a
    /// DataContext change can happen in the meantime. The linked source is cancelled when either
    /// the caller's token or the page lifetime is; for example, Unloaded during the canvas text
    /// commit makes the next check return false.
    /// </summary>
    async Task<bool> PrepareLiveStorySurfaceAsync(SlidesEditorViewModel expected, CancellationToken cancellationToken)
    {
        if (_livePageLifetime is null || !IsLoaded || !ReferenceEquals(DataContext, expected)) return false;
        using CancellationTokenSource prepare = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
            _livePageLifetime.Token);
        // ConfigureAwait(true) resumes on the UI thread, which the following DataContext and
        // dependency-property reads need.
        if (prepare.IsCancellationRequested || !await CanvasView.FinishActiveTextAsync().ConfigureAwait(true)) return false;
        if (prepare.IsCancellationRequested || !ReferenceEquals(DataContext, expected)) return false;
        if (!await FlushInspectorFieldsAsync()) return false;
        return !prepare.IsCancellationRequested && ReferenceEquals(DataContext, expected);
    }

    /// <summary>
    /// Keeps an open story view drawing with the same renderer as the canvas after Renderer is
    /// reassigned.
    /// </summary>
    void UpdateLiveStoryRenderer()
    {
        if (_liveStoryHost?.Content is SlidesStoryView story) story.SetRenderer(Renderer);
    }

    /// <summary>
    /// Escape while the story is open closes the story and marks the key handled, so
    /// OnPreviewKeyDown stops before its own Escape handling for the canvas and panes. Any other
    /// key, or a story that is not open, returns false.
    /// </summary>
    bool HandleLiveStoryKey(KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Escape || _livePageModel?.Story.IsOpen != true) return false;
        args.Handled = true;
        _livePageModel.Story.IsOpen = false;
        return true;
    }

    /// <summary>
    /// Distance from the bottom that keeps content clear of the filmstrip when it is visible, the
    /// fixed margin, and any shown toast plus a gap of 8. Example: a visible filmstrip 120 high and
    /// a toast 48 high give 120 + 64 + 56 = 240; with both absent the inset is just 64.
    /// </summary>
    internal double ResultToastBottomInset
    {
        get
        {
            double filmstrip = FilmstripBar.Visibility == Visibility.Visible
                ? FilmstripBar.ActualHeight : 0;
            double toast = ResultToastHost.Content is null
                ? 0 : ResultToastHost.ActualHeight + 8;
            return filmstrip + ToastBottomMargin + toast;
        }
    }

    /// <summary>
    /// Shows the export result of the currently attached model in the toast host. It returns early
    /// when the result is the same instance already shown, so repeated notifications do not rebuild
    /// the toast. A null model or result clears the host. Detaching sets the source to null, so the
    /// toast is removed until a model is attached again.
    /// </summary>
    void ShowExportResult()
    {
        SlidesEditorViewModel? editor = _talkAvailabilitySource;
        ResultToast? result = editor?.ExportResult;
        if (ReferenceEquals(result, _shownResult)) return;
        _shownResult = result;
        if (editor is null || result is null)
        {
            ResultToastHost.Content = null;
            return;
        }
        ResultToastHost.Content = new Controls.SlidesResultToastView(result, null,
            Controls.ResultToastBadge.Done, editor.HoldExportResult, editor.DismissExportResult, "Export", true);
    }

    const double ToastBottomMargin = 64;
    /// <summary>
    /// The result instance currently in the toast host, compared by reference rather than by value.
    /// </summary>
    ResultToast? _shownResult;

    /// <summary>
    /// Model whose panes this page is subscribed to and lays out; set on Loaded and cleared on
    /// Unloaded.
    /// </summary>
    SlidesEditorViewModel? _initialized;
    SlideRenderer? _renderer;

    /// <summary>
    /// Cancelled on Unloaded and replaced on a DataContext change. Menu and keyboard commands read
    /// its token and treat a missing source as already cancelled.
    /// </summary>
    CancellationTokenSource? _menuLifetime;
    /// <summary>
    /// Text field that owned the caret before a menu took focus; maintained by OnGettingFocus and
    /// cleared on every rebind or mode change.
    /// </summary>
    Control? _textResponder;
    Window? _ownerWindow;
    /// <summary>
    /// Model whose busy, opening and export-result notifications the page listens to.
    /// </summary>
    SlidesEditorViewModel? _talkAvailabilitySource;

    /// <summary>
    /// InitializeLiveStoryPage must run after InitializeComponent, because it wraps the content
    /// that the XAML created. Any size change of the bar or of its three buttons refits the title
    /// width and the minimum width.
    /// </summary>
    public SlidesEditorPage()
    {
        InitializeComponent();
        InitializeLiveStoryPage();
        if (SlidesStoryMode.IsEnabled) StoryButton.Visibility = Visibility.Visible;
        BarGrid.SizeChanged += (_, _) => FitBar();
        RecordButton.SizeChanged += (_, _) => FitBar();
        PresentButton.SizeChanged += (_, _) => FitBar();
        StoryButton.SizeChanged += (_, _) => FitBar();
    }

    // Keeps the title and actions together without crowding into the window controls, and
    // publishes the frame's preferred width.
    public event EventHandler? MinimumWidthChanged;
    /// <summary>
    /// Starts at 640 until FitBar first computes a value from the bar's measured columns.
    /// </summary>
    public double MinimumWidth { get; private set; } = 640;

    /// <summary>
    /// Adds up every bar column except the title and room columns, the spacing between all columns,
    /// and the busy badge's width; this is the space the title cannot use. SlidesWindowFrame turns
    /// that total into the title's maximum width. With the border's padding and thickness added, it
    /// also gives the minimum width. Example: four columns with ColumnSpacing 8 contribute 8 × 3 =
    /// 24 of spacing; Math.Max keeps an empty column list at zero. MinimumWidthChanged fires only
    /// when the result differs from the stored value.
    /// </summary>
    void FitBar()
    {
        ColumnDefinitionCollection columns = BarGrid.ColumnDefinitions;
        double optional = BarGrid.ColumnSpacing * Math.Max(0, columns.Count - 1);
        foreach (ColumnDefinition column in columns)
            if (!ReferenceEquals(column, TitleColumn) && !ReferenceEquals(column, RoomColumn)) optional += column.ActualWidth;
        optional += BusyBadge.Width;
        double titleRoom = SlidesWindowFrame.TitleRoom(BarGrid.ActualWidth, optional);
        // MaxWidth is written only when it differs, so a refit driven by SizeChanged does not
        // reassign the same value.
        if (TitleBox.MaxWidth != titleRoom) TitleBox.MaxWidth = titleRoom;
        if (TitleColumn.MaxWidth != titleRoom) TitleColumn.MaxWidth = titleRoom;
        double columnPadding = BarBorder.Padding.Left + BarBorder.Padding.Right
            + BarBorder.BorderThickness.Left + BarBorder.BorderThickness.Right;
        double required = SlidesWindowFrame.MinimumWidthFor(optional + columnPadding);
        if (required == MinimumWidth) return;
        MinimumWidth = required;
        MinimumWidthChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passes the window on to the canvas and makes sure the bar's context menu exists;
    /// AttachBarMenu does nothing if the menu is already there.
    /// </summary>
    public void SetOwnerWindow(Window owner)
    {
        _ownerWindow = owner;
        CanvasView.SetOwnerWindow(owner);
        AttachBarMenu();
    }

    /// <summary>
    /// Awaited by the back button handler; with no handler set, a click does nothing.
    /// </summary>
    public Func<Task>? BackRequested { get; set; }

    async void OnBackClick(object sender, RoutedEventArgs args)
    {
        if (BackRequested is not null) await BackRequested();
    }

    public SlidesShellPane PaneTalkAndSlides { get; } = SlidesShellPane.TalkAndSlides;
    public SlidesShellPane PaneOutline { get; } = SlidesShellPane.Outline;
    public SlidesShellPane PaneAllSlides { get; }
    public SlidesShellPane PaneShare { get; } = SlidesShellPane.Exhibit;

    // The live renderer input. Assignment propagates the renderer
    // to every slide canvas the page owns.
    public SlideRenderer? Renderer
    {
        get => _renderer;
        set
        {
            _renderer = value;
            CanvasView.Renderer = value;
            FormatInspector.Renderer = value;
            SlidesPreviewHost.UpdateRenderers(this, value);
            UpdateLiveStoryRenderer();
        }
    }

    /// <summary>
    /// Reattaches the bar menu and model notifications on every Loaded. The pane subscription, the
    /// builds inspector and InitializeAsync run once per model: a repeated Loaded with the same
    /// model returns after the attach steps. Switching to a new model unsubscribes the old model's
    /// panes first.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Unloaded cancels the menu lifetime; a later Loaded starts a new one.
        _menuLifetime ??= new CancellationTokenSource();
        AttachBarMenu();
        AttachTalkAvailability();
        if (DataContext is not SlidesEditorViewModel viewModel || ReferenceEquals(_initialized, viewModel)) return;
        if (_initialized is not null) _initialized.Panes.PropertyChanged -= OnPanesChanged;
        _initialized = viewModel;
        viewModel.Panes.PropertyChanged += OnPanesChanged;
        FormatInspector.BuildsContent = new BuildsInspector { DataContext = viewModel.Builds };
        UpdateLayoutMode();
        // Layout and subscriptions are in place before the model's initialization is awaited.
        await viewModel.InitializeAsync();
    }

    /// <summary>
    /// Ends everything tied to this load: the notification handlers, the menu lifetime (so pending
    /// menu and key commands see cancellation), the pane subscription and the hosted pane views.
    /// Clearing _initialized makes the next Loaded set the model up again, including
    /// InitializeAsync.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        DetachTalkAvailability();
        _menuLifetime?.Cancel();
        _menuLifetime?.Dispose();
        _menuLifetime = null;
        _textResponder = null;
        if (_initialized is not null) _initialized.Panes.PropertyChanged -= OnPanesChanged;
        TalkHost.Content = null;
        OverviewHost.Content = null;
        DetailsHost.Content = null;
        _initialized = null;
    }

    void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // Rebinding the host is another editor generation even when Loaded does not recur.
        _menuLifetime?.Cancel();
        // Subscribing to the new model's panes and running InitializeAsync are left to OnLoaded.
        _menuLifetime?.Dispose();
        _menuLifetime = new CancellationTokenSource();
        _textResponder = null;
        AttachTalkAvailability();
    }

    internal void TakeFocusForShow() => CanvasView.Focus(FocusState.Programmatic);

    // Remembers the text field that owns the caret; focus moving into a menu keeps the previous one.
    void OnGettingFocus(UIElement sender, GettingFocusEventArgs args)
    {
        // Focus entering a toolbar menu keeps the previous responder, and so does any menu bar
        // item or flyout item found on the walk up.
        if (SlidesToolbarMenu.ContainsMenuElement(args.NewFocusedElement)) return;
        for (DependencyObject? focused = args.NewFocusedElement;
            focused is not null;
            focused = VisualTreeHelper.GetParent(focused))
        {
            if (focused is MenuBarItem or MenuFlyoutItemBase)
                return;
            if (focused is TextBox or RichEditBox)
            {
                _textResponder = (Control)focused;
                return;
            }
        }
        // Focus landing anywhere else, such as on the canvas, forgets the responder, so clipboard
        // commands fall through to slide objects.
        _textResponder = null;
    }

    // A menu may move keyboard focus out of the editor before a clipboard command runs, but the
    // command is still meant for the field that owned the caret when the menu opened.
    bool TryTextClipboardCommand(string action)
    {
        Control? responder = _textResponder;
        // The remembered field must still be loaded and share the page's XamlRoot; otherwise false
        // sends the command to the slide objects instead.
        if (responder is null || !responder.IsLoaded || responder.XamlRoot != XamlRoot) return false;
        bool pageVisible = false;
        // Walks up to this page. A collapsed ancestor on the way, or never reaching the page,
        // means the field is not visible, and the command is not taken.
        for (DependencyObject? visual = responder; visual is not null; visual = VisualTreeHelper.GetParent(visual))
        {
            if (visual is UIElement { Visibility: Visibility.Collapsed }) return false;
            if (ReferenceEquals(visual, this)) { pageVisible = true; break; }
        }
        if (!pageVisible) return false;
        // A disabled field still claims the command and returns true without acting, so the
        // command does not turn into an object command.
        if (!responder.IsEnabled) return true;
        switch (responder)
        {
            case TextBox textBox:
                switch (action)
                {
                    case "copy": textBox.CopySelectionToClipboard(); break;
                    // Cut and paste are skipped on read-only fields, but the command still counts
                    // as handled.
                    case "cut" when !textBox.IsReadOnly: textBox.CutSelectionToClipboard(); break;
                    case "paste" when !textBox.IsReadOnly: textBox.PasteFromClipboard(); break;
                    case "selectAll": textBox.SelectAll(); break;
                }
                break;
            case RichEditBox editor:
                switch (action)
                {
                    case "copy": editor.Document.Selection.Copy(); break;
                    case "cut" when !editor.IsReadOnly: editor.Document.Selection.Cut(); break;
                    case "paste" when !editor.IsReadOnly: editor.Document.Selection.Paste(0); break;
                    // Expanding the selection to the Story unit selects the whole text of the
                    // document.
                    case "selectAll": editor.Document.Selection.Expand(TextRangeUnit.Story); break;
                }
                break;
        }
        // Focus returns to the field, so typing continues there after the menu closes.
        responder.Focus(FocusState.Programmatic);
        return true;
    }

    async void OnClipboardCommand(object sender, RoutedEventArgs args)
    {
        if (sender is MenuFlyoutItem { Tag: string action })
        {
            await ExecuteClipboardCommandAsync(action);
        }
    }

    /// <summary>
    /// Tries the remembered text field first; only when the field declines does the command go to
    /// the current slide's objects. That path needs a display list with a slide id and a live menu
    /// token. Select all and paste have their own model calls, while copy and cut share
    /// CopyExternalAsync with cut flagged. Clipboard failures of the three caught exception types
    /// show a note asking the user to retry; other exceptions are not caught here.
    /// </summary>
    async Task ExecuteClipboardCommandAsync(string action)
    {
        if (DataContext is not SlidesEditorViewModel viewModel) return;
        try
        {
            if (TryTextClipboardCommand(action)) return;
            string? source = viewModel.DisplayList?.SlideId;
            // A missing menu lifetime is treated as an already-cancelled token, which stops the
            // command.
            CancellationToken token = _menuLifetime?.Token ?? new CancellationToken(true);
            if (source is null || token.IsCancellationRequested) return;
            if (action == "selectAll")
            {
                await viewModel.ApplyObjectCommandAsync("selectAll", token);
                return;
            }
            if (action == "paste")
            {
                await viewModel.PasteExternalAsync(source, SlidesNativeClipboard.ReadExternalAsync, token);
                return;
            }
            // The publish callback is handed the page's current renderer along with the exported
            // content when it writes to the system clipboard.
            await viewModel.CopyExternalAsync(source, null, action == "cut",
                (exported, publication) =>
                    SlidesNativeClipboard.PublishExternalAsync(exported, Renderer, publication),
                token);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            await SlidesNote.ShowAsync("Clipboard", "The system clipboard is unavailable. Try the command again.", null);
        }
    }

    /// <summary>
    /// Reads the live key state, so modifiers are checked as they are now rather than as recorded
    /// in the event args.
    /// </summary>
    static bool Down(VirtualKey key) => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    async void OnHistoryCommand(object sender, RoutedEventArgs args)
    {
        if (sender is MenuFlyoutItem { Tag: string action })
        {
            await ExecuteHistoryCommandAsync(action);
        }
    }

    /// <summary>
    /// Commits canvas text and then the inspector field before undo or redo runs. After the canvas
    /// await it stops if the commit failed, the menu lifetime ended or the DataContext changed. A
    /// failed inspector commit also stops it, and the command runs only if CanExecute still allows
    /// it.
    /// </summary>
    async Task ExecuteHistoryCommandAsync(string action)
    {
        if (DataContext is not SlidesEditorViewModel viewModel) return;
        CancellationToken lifetime = _menuLifetime?.Token ?? new CancellationToken(true);
        if (!await CanvasView.FinishActiveTextAsync().ConfigureAwait(true)
            || lifetime.IsCancellationRequested || !ReferenceEquals(DataContext, viewModel)) return;
        if (!await FormatInspector.FinishActiveFieldAsync()) return;
        CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command = action == "undo" ? viewModel.UndoCommand : viewModel.RedoCommand;
        if (command.CanExecute(null)) await command.ExecuteAsync(null);
    }

    void OnPanesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => UpdateLayoutMode();
    void OnPageSizeChanged(object sender, SizeChangedEventArgs args) => UpdateLayoutMode();
    /// <summary>
    /// Puts the right view into each host for the current pane state. In talk-and-canvas mode that
    /// is the talk pane; otherwise the overview view comes from the first of talk-and-slides, all
    /// slides or outline that is set. Views are created only when missing or of another type, so
    /// repeated calls keep existing views. It then sizes the talk column, refreshes which hosts are
    /// enabled and updates the preview renderers. It does nothing before a model is initialized.
    /// </summary>
    void UpdateLayoutMode()
    {
        SlidesEditorViewModel? viewModel = _initialized;
        if (viewModel is null) return;
        if (viewModel.Panes.ShowsTalkAndCanvas)
        {
            OverviewHost.Content = null;
            if (TalkHost.Content is null) TalkHost.Content = new TalkPane { DataContext = viewModel.TalkPane };
        }
        else
        {
            TalkHost.Content = null;
            // The overview host holds one mode's view; a mode change replaces whichever it held.
            if (viewModel.Panes.ShowsTalkAndSlides)
            {
                if (OverviewHost.Content is not SlidesTalkAndSlidesView) OverviewHost.Content = new SlidesTalkAndSlidesView { DataContext = viewModel.Overview };
            }
            else if (viewModel.Panes.ShowsAllSlides)
            {
                if (OverviewHost.Content is not SlidesAllSlidesView) OverviewHost.Content = new SlidesAllSlidesView { DataContext = viewModel.AllSlides };
            }
            else if (viewModel.Panes.ShowsOutline)
            {
                if (OverviewHost.Content is not SlidesOutlineView) OverviewHost.Content = new SlidesOutlineView { DataContext = viewModel.Outline };
            }
            else OverviewHost.Content = null;
        }
        // Details stands beside the canvas in every mode while its panel is open.
        if (!viewModel.Panes.ShowsDetails) DetailsHost.Content = null;
        else if (DetailsHost.Content is null) DetailsHost.Content = new DetailsPane { DataContext = viewModel.Details };
        // Recomputed on each page size change, because the talk column's width is derived from the
        // page's ActualWidth.
        TalkColumn.Width = new GridLength(viewModel.Panes.TalkPaneWidth(ActualWidth));
        UpdateTalkAvailability();
        SlidesPreviewHost.UpdateRenderers(this, Renderer);
    }

    // Asks the owning sidebar to commit its current text/list editor.
    internal Task<bool> FlushInspectorFieldsAsync() => FormatInspector.FinishActiveFieldAsync();


    // Whether a Ctrl+Z/Ctrl+Y at this moment belongs to the focused field: anything inside the
    // inspector, or a text box inside the outline.
    bool UsesFieldUndo()
    {
        if (XamlRoot is null) return false;
        DependencyObject? focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        bool field = false;
        // On the walk up, any element inside the inspector returns true at once; inside the
        // outline, a TextBox must be met lower in the tree first. Example: a focused TextBox
        // inside the outline returns true, while a focused outline view with no TextBox below it
        // returns false.
        for (; focused is not null; focused = VisualTreeHelper.GetParent(focused))
        {
            if (focused is TextBox) field = true;
            if (focused is Inspector.InspectorPane) return true;
            if (field && focused is SlidesOutlineView) return true;
        }
        return false;
    }

    /// <summary>
    /// Moves the notification handler to the current DataContext model, detaching the previous
    /// model first so this class never subscribes twice. It then refreshes host enabling and the
    /// toast.
    /// </summary>
    void AttachTalkAvailability()
    {
        DetachTalkAvailability();
        _talkAvailabilitySource = DataContext as SlidesEditorViewModel;
        if (_talkAvailabilitySource is not null) _talkAvailabilitySource.PropertyChanged += OnTalkAvailabilityChanged;
        UpdateTalkAvailability();
        // An export is async and may outlive the open that ran it: re-reading the viewmodel's
        // result on bind keeps it reachable.
        ShowExportResult();
    }

    /// <summary>
    /// Also clears a shown toast, since ShowExportResult then finds no source.
    /// </summary>
    void DetachTalkAvailability()
    {
        if (_talkAvailabilitySource is not null) _talkAvailabilitySource.PropertyChanged -= OnTalkAvailabilityChanged;
        _talkAvailabilitySource = null;
        ShowExportResult();
    }

    void OnTalkAvailabilityChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // An empty or null property name signals that all properties changed, so both refreshes
        // run in that case.
        if (args.PropertyName is nameof(SlidesEditorViewModel.IsOpeningDeck) or nameof(SlidesEditorViewModel.IsBusy) or nameof(SlidesEditorViewModel.BusyLabel) or "" or null)
            UpdateTalkAvailability();
        if (args.PropertyName is nameof(SlidesEditorViewModel.ExportResult) or "" or null) ShowExportResult();
    }

    void UpdateTalkAvailability()
    {
        // The talk and overview hosts are disabled while a deck is opening or the model shows
        // busy; with no model, both stay enabled.
        bool talk = _talkAvailabilitySource?.IsOpeningDeck != true && _talkAvailabilitySource?.ShowsBusy != true;
        OverviewHost.IsEnabled = talk;
        TalkHost.IsEnabled = talk;
    }

    void AttachBarMenu()
    {
        // Creates the bar's context menu only once. Its items are rebuilt on each Opening, so they
        // reflect the model and command states at that moment.
        if (BarBorder.ContextFlyout is not null) return;
        MenuFlyout menu = new MenuFlyout();
        menu.Opening += (_, _) => PopulateBarMenu(menu);
        BarBorder.ContextFlyout = menu;
    }

    void PopulateBarMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // With no editor model, the menu opens empty.
        if (DataContext is not SlidesEditorViewModel editor) return;
        menu.Items.Add(SubMenu("Edit", "Edit", EditItems(editor)));
        menu.Items.Add(SubMenu("Arrange", "Arrange", ArrangeItems(editor)));
        menu.Items.Add(SubMenu("Slide", "Slide menu", SlideItems(editor)));
    }

    /// <summary>
    /// Builds a named submenu. An item is enabled only if it is marked enabled and has an action,
    /// and a tooltip is set only for non-empty help text.
    /// </summary>
    static MenuFlyoutSubItem SubMenu(string text, string name, IReadOnlyList<SlidesToolbarMenuItem> items)
    {
        MenuFlyoutSubItem parent = new MenuFlyoutSubItem { Text = text };
        AutomationProperties.SetName(parent, name);
        foreach (SlidesToolbarMenuItem item in items)
        {
            MenuFlyoutItem menuItem = new MenuFlyoutItem
            {
                Text = item.Title,
                IsEnabled = item.IsEnabled && item.Execute is not null
            };
            AutomationProperties.SetName(menuItem, item.Title);
            if (item.Help.Length > 0) ToolTipService.SetToolTip(menuItem, item.Help);
            // Copied into a local, so each Click handler runs its own item's action.
            Func<Task>? action = item.Execute;
            if (action is not null) menuItem.Click += async (_, _) => await action();
            parent.Items.Add(menuItem);
        }
        return parent;
    }

    /// <summary>
    /// Undo and redo go through ExecuteHistoryCommandAsync, and the clipboard items through
    /// ExecuteClipboardCommandAsync. Menu use therefore commits pending edits and targets the
    /// remembered text field in the same way as the history and clipboard handlers.
    /// </summary>
    SlidesToolbarMenuItem[] EditItems(SlidesEditorViewModel editor) => [
        new SlidesToolbarMenuItem("Undo", () => ExecuteHistoryCommandAsync("undo"), editor.CanUndoEditorEdit, ""),
        new SlidesToolbarMenuItem("Redo", () => ExecuteHistoryCommandAsync("redo"), editor.CanRedoEditorEdit, ""),
        new SlidesToolbarMenuItem("Cut", () => ExecuteClipboardCommandAsync("cut"), true, ""),
        new SlidesToolbarMenuItem("Copy", () => ExecuteClipboardCommandAsync("copy"), true, ""),
        new SlidesToolbarMenuItem("Paste", () => ExecuteClipboardCommandAsync("paste"), true, ""),
        new SlidesToolbarMenuItem("Select All", () => ExecuteClipboardCommandAsync("selectAll"), true, ""),
        SlidesToolbarMenuItem.FromCommand("Duplicate Objects", editor.ObjectEditCommand, "duplicate", ""),
        SlidesToolbarMenuItem.FromCommand("Delete Objects", editor.ObjectEditCommand, "delete", "")
    ];

    /// <summary>
    /// The Text item's enabled state is read from InsertTextCommand once, when the menu is built.
    /// </summary>
    static SlidesToolbarMenuItem[] SlideItems(SlidesEditorViewModel editor) => [
        SlidesToolbarMenuItem.FromCommand("Choose Another Design…", editor.ViewPaneCommand, SlidesShellPane.DesignPicker),
        SlidesToolbarMenuItem.FromCommand("Show / Hide Format", editor.ToggleFormatCommand),
        SlidesToolbarMenuItem.FromCommand("Details", editor.ShowDetailsCommand),
        SlidesToolbarMenuItem.FromCommand("All Slides", editor.ViewPaneCommand, SlidesShellPane.Overview),
        SlidesToolbarMenuItem.FromCommand("Talk and Slides Side by Side", editor.ViewPaneCommand, SlidesShellPane.TalkAndSlides),
        SlidesToolbarMenuItem.FromCommand("Start from an Outline", editor.ViewPaneCommand, SlidesShellPane.Outline),
        SlidesToolbarMenuItem.FromCommand("Share & Record…", editor.ViewPaneCommand, SlidesShellPane.Exhibit),
        SlidesToolbarMenuItem.Heading("Insert"),
        new SlidesToolbarMenuItem("Text", editor.InsertTextFromMenuAsync, editor.InsertTextCommand.CanExecute(null), "Add a text box (T)"),
        SlidesToolbarMenuItem.FromCommand("Image…", editor.InsertImageCommand, null, "Add a picture from a file"),
        SlidesToolbarMenuItem.FromCommand("Media…", editor.InsertMediaCommand, null, "Add a video or sound from a file"),
        SlidesToolbarMenuItem.FromCommand("Table", editor.InsertTableCommand, null, "Add a table"),
        SlidesToolbarMenuItem.FromCommand("Chart", editor.InsertChartCommand, null, "Add a chart"),
        SlidesToolbarMenuItem.FromCommand("Equation", editor.InsertEquationCommand, null, "Add an equation")
    ];

    /// <summary>
    /// Each arrange entry sends a string parameter to ObjectEditCommand that names the operation,
    /// such as an alignment side or a stacking order.
    /// </summary>
    static SlidesToolbarMenuItem[] ArrangeItems(SlidesEditorViewModel editor) => [
        SlidesToolbarMenuItem.Heading("Align"),
        SlidesToolbarMenuItem.FromCommand("Left", editor.ObjectEditCommand, "align:left"),
        SlidesToolbarMenuItem.FromCommand("Center", editor.ObjectEditCommand, "align:center"),
        SlidesToolbarMenuItem.FromCommand("Right", editor.ObjectEditCommand, "align:right"),
        SlidesToolbarMenuItem.FromCommand("Top", editor.ObjectEditCommand, "align:top"),
        SlidesToolbarMenuItem.FromCommand("Middle", editor.ObjectEditCommand, "align:middle"),
        SlidesToolbarMenuItem.FromCommand("Bottom", editor.ObjectEditCommand, "align:bottom"),
        SlidesToolbarMenuItem.FromCommand("Distribute Horizontally", editor.ObjectEditCommand, "distribute:horizontal"),
        SlidesToolbarMenuItem.FromCommand("Distribute Vertically", editor.ObjectEditCommand, "distribute:vertical"),
        SlidesToolbarMenuItem.FromCommand("Group", editor.ObjectEditCommand, "group"),
        SlidesToolbarMenuItem.FromCommand("Ungroup", editor.ObjectEditCommand, "ungroup"),
        SlidesToolbarMenuItem.FromCommand("Bring to Front", editor.ObjectEditCommand, "order:front"),
        SlidesToolbarMenuItem.FromCommand("Bring Forward", editor.ObjectEditCommand, "order:forward"),
        SlidesToolbarMenuItem.FromCommand("Send Backward", editor.ObjectEditCommand, "order:backward"),
        SlidesToolbarMenuItem.FromCommand("Send to Back", editor.ObjectEditCommand, "order:back"),
        SlidesToolbarMenuItem.FromCommand("Lock Position", editor.ObjectEditCommand, "lock"),
        SlidesToolbarMenuItem.FromCommand("Unlock Position", editor.ObjectEditCommand, "unlock")
    ];

    /// <summary>
    /// Closes the flyout first, then runs PDF export when the PDF button sent the click, and
    /// PowerPoint export for any other sender. The command is started without being awaited.
    /// </summary>
    void OnExportChosen(object sender, RoutedEventArgs args)
    {
        ExportFlyout.Hide();
        if (DataContext is not SlidesEditorViewModel viewModel) return;
        CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command = sender == ExportPdfButton
            ? viewModel.ExportPdfCommand
            : viewModel.ExportPowerPointCommand;
        if (command.CanExecute(null)) command.Execute(null);
    }

    // Esc is left to the canvas while it has focus, otherwise it closes an open pane or side
    // panel. Ctrl+S/O/Z/Y and Ctrl+Alt+P/R/I run the editor's commands; Ctrl+Z/Y stay with a
    // field that has its own undo.
    async void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // An open story takes Escape before anything else.
        if (HandleLiveStoryKey(args)) return;
        if (DataContext is not SlidesEditorViewModel viewModel) return;
        // Escape with focus anywhere inside the canvas is left unhandled here.
        if (args.Key == VirtualKey.Escape && XamlRoot is not null)
        {
            for (DependencyObject? focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
                focused is not null;
                focused = VisualTreeHelper.GetParent(focused))
                if (ReferenceEquals(focused, CanvasView)) return;
        }
        if (args.Key == VirtualKey.Escape && (viewModel.Panes.ShowsBackBar || viewModel.Panes.SidePanel != SlidesAuxiliarySidePanel.None))
        {
            args.Handled = true;
            // The pane closes only after the inspector field commits, but the key is marked
            // handled even when the commit fails.
            if (await FormatInspector.FinishActiveFieldAsync())
                await viewModel.EscapePaneAsync();
            return;
        }
        // Every remaining shortcut needs Control held, read from the live key state.
        if (!Down(VirtualKey.Control)) return;
        if ((args.Key == VirtualKey.Z || args.Key == VirtualKey.Y) && UsesFieldUndo()) return;
        if (args.Key == VirtualKey.I && Down(VirtualKey.Menu))
        {
            args.Handled = true;
            if (await FormatInspector.FinishActiveFieldAsync() && viewModel.ToggleFormatCommand.CanExecute(null)) viewModel.ToggleFormatCommand.Execute(null);
            return;
        }
        bool shift = Down(VirtualKey.Shift);
        bool alt = Down(VirtualKey.Menu);
        // Unlisted keys, and P or R without Alt, map to no command and pass through unhandled.
        // Example: Ctrl+Shift+Z becomes redo, and Ctrl+Shift+S becomes save as.
        System.Windows.Input.ICommand? command = args.Key switch
        {
            VirtualKey.S => shift ? viewModel.SaveAsCommand : viewModel.SaveCommand,
            VirtualKey.O => viewModel.OpenCommand,
            VirtualKey.Z => shift ? viewModel.RedoCommand : viewModel.UndoCommand,
            VirtualKey.Y => viewModel.RedoCommand,
            VirtualKey.P => alt ? viewModel.PresentCommand : null,
            VirtualKey.R => alt ? viewModel.RecordCommand : null,
            _ => null
        };
        if (command is null) return;
        args.Handled = true;
        // Only undo and redo also commit canvas text first, with the same lifetime and model
        // rechecks as ExecuteHistoryCommandAsync.
        if (args.Key is VirtualKey.Z or VirtualKey.Y)
        {
            CancellationToken lifetime = _menuLifetime?.Token ?? new CancellationToken(true);
            if (!await CanvasView.FinishActiveTextAsync().ConfigureAwait(true)
                || lifetime.IsCancellationRequested || !ReferenceEquals(DataContext, viewModel)) return;
        }
        if (!await FormatInspector.FinishActiveFieldAsync()) return;
        // CanExecute is checked after the awaits, so the command's state at that moment decides
        // whether it runs.
        if (command.CanExecute(null)) command.Execute(null);
    }
}
