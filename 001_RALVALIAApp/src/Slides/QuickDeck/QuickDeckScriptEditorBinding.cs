/*
 * Adds Make Presentation and Update Presentation controls to one script editor: a button, two menu
 * items, and a panel that is created on first use inside a surface that starts collapsed. Clicks,
 * Ctrl+Alt+P and panel events lead to OpenAsync, which either shows the list of designs or
 * regenerates the linked presentation through GenerateAsync. Only one action runs at a time. Begin
 * claims _pending and raises _epoch, IsCurrent checks both before a result touches the panel, End
 * releases the claim, and CancelPending makes older work stale. _presentations maps each script to
 * its generated document, and editor events cancel running work and refresh which controls are
 * enabled.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Editor;
using RALVALIA.App.Slides.Composer;
using RALVALIA.App.Slides.Host;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.QuickDeck;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using System.Text.Json;
using Windows.System;
using Windows.UI.Core;

namespace RALVALIA.App.Slides.QuickDeck;

/// <summary>Connects the optional Make Presentation controls to one <see cref="ScriptEditorView"/>.</summary>
internal sealed partial class QuickDeckScriptEditorBinding : IDisposable
{
    private readonly ScriptEditorView _view;
    /// <summary>
    /// Creates a workspace when an action needs one, while _existingWorkspace may return null, and
    /// then the source-link refresh stops without creating one.
    /// </summary>
    private readonly Func<SlidesWorkspace> _workspaceFactory;
    private readonly Func<SlidesWorkspace?> _existingWorkspace;
    private readonly Func<SmartSlidesService> _smartFactory;
    private readonly Func<SmartSlidesPreferences> _preferencesFactory;
    private readonly Func<bool> _talkIsRunning;
    private QuickDeckPanel? _panel;
    private SlidesWorkspace? _workspace;
    /// <summary>
    /// Built with the service from _smartFactory and used when _useSmart is set; suggestion
    /// acceptance also goes through it.
    /// </summary>
    private QuickDeckService? _service;
    /// <summary>
    /// Built without the smart service; used for generation when _useSmart is false.
    /// </summary>
    private QuickDeckService? _quickService;
    /// <summary>
    /// Used only by RefreshSourceLinkAsync to read source links; CancelPending does not cancel it.
    /// </summary>
    private QuickDeckService? _sourceService;
    private SmartSlidesPreferences? _preferences;
    /// <summary>
    /// Starts from _preferences.IsOffered the first time the panel opens; declined consent or the
    /// writer choice turns it off.
    /// </summary>
    private bool _useSmart;
    /// <summary>
    /// Non-null while an action owns the panel; every entry point treats a non-null value as busy
    /// and does nothing.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Raised by Begin and CancelPending, so a continuation that captured an older value knows it
    /// no longer owns the panel.
    /// </summary>
    private long _epoch;
    private bool _disposed;
    private readonly ILogger? _log;
    /// <summary>
    /// Checked before any work begins; when no callback is given, every request is admitted.
    /// </summary>
    private readonly Func<ProWorkDoor, bool> _admitsProWork;
    /// <summary>
    /// Holds the panel once it exists; it stays collapsed until an action opens it.
    /// </summary>
    private readonly ContentControl _surface = new() { Visibility = Visibility.Collapsed };
    private readonly Button _entry = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly MenuFlyoutItem _menu = new();
    private readonly MenuFlyoutItem _updateMenu = new();
    /// <summary>
    /// Keyed by script id; an entry counts only while CurrentPresentation accepts it.
    /// </summary>
    private readonly Dictionary<Guid, GeneratedPresentation> _presentations = new();

    /// <summary>Attaches the controls above the editor; the presentation services are created on first use.</summary>
    internal QuickDeckScriptEditorBinding(
        ScriptEditorView view,
        Func<SlidesWorkspace> workspaceFactory,
        Func<SlidesWorkspace?> existingWorkspace,
        Func<SmartSlidesPreferences> preferencesFactory,
        Func<bool> talkIsRunning,
        Func<SmartSlidesService> smartFactory,
        ILogger? log = null,
        Func<ProWorkDoor, bool>? admitsProWork = null)
    {
        _log = log;
        _admitsProWork = admitsProWork ?? (_ => true);
        _view = view;
        _workspaceFactory = workspaceFactory;
        _existingWorkspace = existingWorkspace;
        _smartFactory = smartFactory;
        _preferencesFactory = preferencesFactory;
        _talkIsRunning = talkIsRunning;
        // If mounting fails, the constructor throws before any handler is attached, so no
        // half-wired binding is left on the view.
        if (!_view.MountQuickDeck(_surface, _entry, _menu, _updateMenu))
        {
            throw new InvalidOperationException(
                "The presentation controls could not be attached to the script editor.");
        }
        AutomationProperties.SetAutomationId(_entry, "QuickDeck.MakePresentation");
        AutomationProperties.SetAutomationId(_menu, "QuickDeck.MakePresentationMenu");
        AutomationProperties.SetAutomationId(_updateMenu, "QuickDeck.UpdatePresentationMenu");
        _menu.Text = "Make Presentation…";
        _menu.KeyboardAcceleratorTextOverride = "Ctrl+Alt+P";
        _updateMenu.Text = "Update Presentation";
        _updateMenu.KeyboardAcceleratorTextOverride = "Ctrl+Alt+Shift+P";
        _entry.Click += OnEntryClick;
        _menu.Click += OnMakeMenuClick;
        _updateMenu.Click += OnUpdateMenuClick;
        _view.ViewModel.ScriptShown += OnScriptShown;
        _view.ViewModel.PropertyChanged += OnEditorChanged;
        _view.TextControl.TextEdited += OnScriptEdited;
        _view.PreviewKeyDown += OnEditorKeyDown;
        _view.GotFocus += OnEditorGotFocus;
        // The Opening handler is attached only when the context flyout is a MenuFlyout, and
        // Dispose removes it under the same test.
        if (_view.TextControl.ContextFlyout is MenuFlyout flyout)
        {
            flyout.Opening += OnContextMenuOpening;
        }
        // Sets the labels and enabled state for whatever script is already shown.
        RefreshEntry();
    }

    /// <summary>
    /// An action can start only if the binding is not disposed, the editor allows editing and the
    /// script has non-whitespace text.
    /// </summary>
    private bool CanStart => !_disposed && _view.ViewModel.CanEdit &&
        !string.IsNullOrWhiteSpace(_view.ViewModel.Content);
    /// <summary>
    /// Creates the panel on first access and subscribes its five events once; Dispose unsubscribes
    /// them only if the panel was created.
    /// </summary>
    private QuickDeckPanel Panel
    {
        get
        {
            if (_panel is not null)
            {
                return _panel;
            }
            _panel = new QuickDeckPanel();
            _panel.MakeRequested += OnMakeRequested;
            _panel.CancelRequested += OnCancelRequested;
            _panel.DismissRequested += OnDismissRequested;
            _panel.SuggestionAccepted += OnSuggestionAccepted;
            _panel.WriterChoiceRequested += OnWriterChoiceRequested;
            _surface.Content = _panel;
            return _panel;
        }
    }
    private GeneratedPresentation? CurrentPresentation
    {
        get
        {
            // All four tests must pass: the shown script has an id, an entry exists for it, its
            // document is not disposed, and it is the workspace's current quick-deck document;
            // opening another deck makes this null, and the button then offers Make again.
            return _view.ViewModel.ScriptId is { } id &&
                _presentations.TryGetValue(id, out var generated) &&
                !generated.Document.IsDisposed &&
                ReferenceEquals(_workspace?.QuickDeckCurrentDocument, generated.Document)
                ? generated
                : null;
        }
    }

    /// <summary>
    /// The button's label follows CurrentPresentation; Update is enabled only when a linked
    /// presentation exists and no action is pending.
    /// </summary>
    private void RefreshEntry()
    {
        var making = CurrentPresentation is null;
        var label = making ? "Make Presentation…" : "Update Presentation";
        _entry.Content = label;
        AutomationProperties.SetName(_entry, label);
        AutomationProperties.SetName(_menu, "Make Presentation…");
        AutomationProperties.SetName(_updateMenu, "Update Presentation");
        _entry.IsEnabled = CanStart && _pending is null;
        _menu.IsEnabled = _entry.IsEnabled;
        _updateMenu.IsEnabled = _entry.IsEnabled && !making;
    }

    /// <summary>
    /// A null mode updates the linked presentation if there is one and otherwise makes a new one;
    /// the Make menu passes false to force a new one.
    /// </summary>
    private async void OnEntryClick(object sender, RoutedEventArgs args) => await OpenAsync(null);
    private async void OnMakeMenuClick(object sender, RoutedEventArgs args) => await OpenAsync(false);
    private async void OnUpdateMenuClick(object sender, RoutedEventArgs args)
    {
        if (CurrentPresentation is not null)
        {
            // Passes true only after confirming a linked presentation exists, so the menu never
            // reaches the update error.
            await OpenAsync(true);
        }
    }

    private async Task OpenAsync(bool? updating)
    {
        if (!CanStart || _pending is not null)
        {
            return;
        }
        if (!_admitsProWork(ProWorkDoor.MakePresentation))
        {
            return;
        }
        // Captured before the awaits, so an edit or cancel during preparation changes _epoch and
        // the check after the try stops this open.
        var preparationEpoch = _epoch;
        _surface.Visibility = Visibility.Visible;
        try
        {
            // The workspace must exist before the services, because both are built over its
            // QuickDeckCore.
            _workspace ??= _workspaceFactory();
            if (_preferences is null)
            {
                _preferences = _preferencesFactory();
                // _useSmart is initialised only when preferences are first loaded, so a later
                // choice is kept.
                _useSmart = _preferences.IsOffered;
            }
            _service ??= new QuickDeckService(_workspace.QuickDeckCore, _smartFactory());
            _quickService ??= new QuickDeckService(_workspace.QuickDeckCore);
            Panel.Renderer = _workspace.QuickDeckRenderer;
            Panel.SetScriptTitle(_view.ViewModel.TitleText);
            Panel.SetWriterChoice(_useSmart, _preferences.IsOffered);
            // May add an entry to _presentations from the current document's source, letting the
            // branch below find a presentation opened from disk; _pending is still null here, so
            // the refresh is not skipped.
            await RefreshSourceLinkAsync();
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            Failed(error);
            Panel.ShowError("The presentation couldn't be made. Your current slides are unchanged.");
            return;
        }
        // Preparation awaited, so the editor may have changed or another action may have started;
        // stop without touching the panel.
        if (!CanStart || _pending is not null || preparationEpoch != _epoch)
        {
            return;
        }

        // Update uses the design stored with the linked presentation, so no design list is shown.
        if (updating != false && CurrentPresentation is { } current)
        {
            await GenerateAsync(current.Look, true);
            return;
        }
        if (updating == true)
        {
            Panel.ShowError("Open the presentation made from this script before updating it.");
            return;
        }

        var (cancel, epoch) = Begin();
        try
        {
            Panel.SetBusy("Preparing presentation…", 0, 0);
            // Asks the core for its designs with an empty JSON object argument and parses the
            // reply through the source-generated context.
            var json = await _workspace.QuickDeckCore.CallAsync(
                "quickdeck.designs", "{}", cancel.Token);
            var response = JsonSerializer.Deserialize(
                json, SlidesJsonContext.Default.LooksPreviews);
            if (response?.Looks is null)
            {
                throw new JsonException("Missing presentation designs.");
            }
            // The designs are shown only if this action still owns the panel.
            if (IsCurrent(epoch, cancel))
            {
                Panel.SetDesigns(response.Looks, response.CurrentLook);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            if (IsCurrent(epoch, cancel))
            {
                Failed(error);
                Panel.ShowError("The presentation couldn't be made. Your current slides are unchanged.");
            }
        }
        finally
        {
            // Cancellation is swallowed above because CancelPending has already collapsed the
            // panel or returned it to the designs; End releases the claim on every path.
            End(cancel);
        }
    }

    /// <summary>
    /// A design picked in the panel always starts a new presentation, never an update.
    /// </summary>
    private async void OnMakeRequested(
        object? sender, QuickDeckMakeRequestedEventArgs args) =>
        await GenerateAsync(args.LookId, false);

    private async Task GenerateAsync(string look, bool updating)
    {
        // When nothing else is running, the panel is put back on the design list so it is not left
        // showing busy; a running action keeps the panel.
        if (!CanStart || _pending is not null || _workspace is null || _service is null)
        {
            if (_pending is null)
            {
                Panel.ShowDesigns();
            }
            return;
        }
        var editor = _view.ViewModel;
        if (editor.ScriptId is not { } scriptId)
        {
            return;
        }
        // Title and script are snapshotted here; every later check compares the editor with these
        // values using ordinal comparison.
        var title = editor.TitleText;
        var script = editor.Content;
        var existing = updating ? CurrentPresentation : null;
        if (updating && existing is null)
        {
            return;
        }
        var (cancel, epoch) = Begin();
        // Set only for a document created by this attempt; while non-null, the final cleanup
        // disposes it unless it became the workspace's current document.
        ISlidesDocument? fresh = null;
        // Progress<T> posts callbacks to the captured context, so they can arrive after generation
        // ends; this flag makes late ones do nothing.
        var acceptingProgress = true;
        // Holds the reason from the latest check, which QuickDeckCopy.ForStop turns into a
        // message, with the given text as fallback.
        var stop = QuickDeckStop.None;
        bool SourceUnchanged()
        {
            if (!IsCurrent(epoch, cancel))
            {
                return false;
            }
            // The first-level check: same action, same script id, still editable, same title and
            // text, plus whether a talk is running; slide availability is checked separately
            // against the workspace.
            stop = QuickDeckSourceCheck.Check(new QuickDeckSourceFacts
            {
                ScriptUnchanged = editor.ScriptId == scriptId && editor.CanEdit &&
                    string.Equals(editor.TitleText, title, StringComparison.Ordinal) &&
                    string.Equals(editor.Content, script, StringComparison.Ordinal),
                SlidesFree = true,
                TalkRunning = _talkIsRunning()
            });
            return stop == QuickDeckStop.None;
        }
        try
        {
            Panel.SetBusy("Preparing presentation…", 0, 0);
            // The consent dialog appears only when the smart writer is chosen but the preferences
            // are not yet smart.
            if (_useSmart && _preferences is { IsSmart: false })
            {
                var agreed = await SmartSlidesConsentDialog.AskAsync(_view.XamlRoot);
                // The dialog is awaited while the user can keep editing, so the source is checked
                // again before the answer is recorded.
                if (!SourceUnchanged())
                {
                    if (IsCurrent(epoch, cancel))
                    {
                        Panel.ShowError(QuickDeckCopy.ForStop(
                            stop, "The presentation couldn't be made. Your current slides are unchanged."));
                    }
                    return;
                }
                if (agreed)
                {
                    _preferences.GrantConsent();
                }
                else
                {
                    // Declining revokes consent and switches this run and later runs to the plain
                    // writer.
                    _preferences.RevokeConsent();
                    _useSmart = false;
                }
                Panel.SetWriterChoice(_useSmart, _preferences.IsOffered);
            }
            if (!SourceUnchanged() || !_workspace.CanMakeQuickDeck)
            {
                if (IsCurrent(epoch, cancel))
                {
                    Panel.ShowError(QuickDeckCopy.ForStop(
                        stop, "Finish the current talk or file operation before making a presentation."));
                }
                return;
            }
            // The workspace prepares its source while re-running SourceUnchanged; for an update,
            // the old document must still be current once preparation finishes.
            if (!await _workspace.PrepareQuickDeckSourceAsync(SourceUnchanged) ||
                existing is not null && !ReferenceEquals(existing.Document, _workspace.QuickDeckCurrentDocument))
            {
                if (IsCurrent(epoch, cancel))
                {
                    Panel.ShowError(QuickDeckCopy.ForStop(
                        stop, "Finish the current talk or file operation before making a presentation."));
                }
                return;
            }
            // Revision of the current document before generation; for example, if it was 7 and a
            // check later sees 8, RevisionMoved is set and QuickDeckSourceCheck decides the stop.
            var previousRevision = _workspace.QuickDeckCurrentDocument?.Revision;
            bool SourceStillUnchanged()
            {
                if (!SourceUnchanged())
                {
                    return false;
                }
                // The stricter check adds workspace facts: slides free, no show or take running,
                // whether this is an update, and whether the document being built is still the one
                // open.
                stop = QuickDeckSourceCheck.Check(new QuickDeckSourceFacts
                {
                    ScriptUnchanged = true,
                    SlidesFree = _workspace.CanMakeQuickDeck,
                    NoShowOrTake = _workspace.CanCompleteDeferredQuit,
                    Updating = existing is not null,
                    SamePresentationOpen = ReferenceEquals(
                        _workspace.QuickDeckCurrentDocument, fresh ?? existing!.Document),
                    RevisionMoved = _workspace.QuickDeckCurrentDocument is not { } current
                        || current.Revision != previousRevision
                });
                return stop == QuickDeckStop.None;
            }
            // Run by the service before it publishes. A new deck needs only the stricter check; an
            // update prepares the source again and then requires the old document's revision to
            // match, so 12 before and 13 now gives NotLinked.
            async Task<bool> PublishableAsync()
            {
                if (existing is null)
                {
                    return SourceStillUnchanged();
                }
                if (!await _workspace.PrepareQuickDeckSourceAsync(SourceStillUnchanged))
                {
                    return false;
                }
                if (existing.Document.Revision != previousRevision)
                {
                    stop = QuickDeckStop.NotLinked;
                    return false;
                }
                return true;
            }
            var document = existing?.Document ?? await _workspace.QuickDeckCore.NewAsync(
                        cancellationToken: cancel.Token);
            // Only a new document is owned by this attempt; an existing one belongs to the
            // workspace and is never disposed here.
            fresh = existing is null ? document : null;
            if (!SourceStillUnchanged())
            {
                if (IsCurrent(epoch, cancel))
                {
                    Panel.ShowError(QuickDeckCopy.ForStop(
                        stop, "The presentation couldn't be made. Your current slides are unchanged."));
                }
                return;
            }
            var progress = new Progress<QuickDeckProgress>(value =>
            {
                // Progress is shown only while generation runs and the source still matches, so a
                // stale action never moves the bar.
                if (acceptingProgress && SourceStillUnchanged())
                {
                    Panel.SetBusy(QuickDeckCopy.Progress(
                        value.Completed, value.Total, value.IsUpdate),
                        value.Completed, value.Total);
                }
            });
            QuickDeckResult result;
            try
            {
                // Picks the writer from _useSmart and passes the stricter check twice: for ongoing
                // checks and inside the publish check.
                result = await (_useSmart ? _service : _quickService).GenerateAsync(document,
                    new QuickDeckRequest
                    {
                        Title = title,
                        Script = script,
                        Look = look,
                        ScriptId = scriptId
                    },
                    progress, SourceStillUnchanged, PublishableAsync, cancel.Token);
            }
            finally
            {
                // Stops progress the moment generation returns or throws, before the checks below.
                acceptingProgress = false;
            }
            if (!SourceStillUnchanged())
            {
                if (IsCurrent(epoch, cancel))
                {
                    Panel.ShowError(QuickDeckCopy.ForStop(
                        stop, "The presentation couldn't be made. Your current slides are unchanged."));
                }
                return;
            }
            // Recorded before opening so CurrentPresentation matches once the workspace switches;
            // if the document is not kept, the cleanup below removes this entry.
            _presentations[scriptId] = new GeneratedPresentation(
                document, look, result.Revision);
            var opened = await _workspace.OpenQuickDeckAsync(
                document, SourceStillUnchanged, cancel.Token);
            // Once the document is current, the workspace owns it; clearing fresh keeps the
            // cleanup from disposing it.
            if (ReferenceEquals(_workspace.QuickDeckCurrentDocument, document))
            {
                fresh = null;
            }
            if (!opened)
            {
                if (IsCurrent(epoch, cancel))
                {
                    Panel.ShowError("This presentation couldn't be opened. Your current slides are unchanged.");
                }
                return;
            }
            // After the open, a changed script or another current document means someone else owns
            // the panel now, so this returns without a message.
            if (!SourceUnchanged() ||
                !ReferenceEquals(_workspace.QuickDeckCurrentDocument, document))
            {
                return;
            }
            // With no suggestions the panel hides itself; otherwise it lists them for the user to
            // accept.
            if (result.Suggestions.Count == 0)
            {
                _surface.Visibility = Visibility.Collapsed;
            }
            else
            {
                Panel.SetSuggestions(result.Suggestions);
            }
        }
        catch (OperationCanceledException)
        {
            // When CancelPending caused the cancellation, IsCurrent is false and the panel keeps
            // what CancelPending set.
            if (IsCurrent(epoch, cancel))
            {
                Panel.ShowError(QuickDeckCopy.ForStop(
                    stop, "The presentation couldn't be made. Your current slides are unchanged."));
            }
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            if (IsCurrent(epoch, cancel))
            {
                Failed(error);
                Panel.ShowError("The presentation couldn't be made. Your current slides are unchanged.");
            }
        }
        finally
        {
            // Set again because an exception may leave the try before the inner finally has run.
            acceptingProgress = false;
            try
            {
                // Every path that did not open this document removes any document created for this attempt.
                if (fresh is not null && !ReferenceEquals(_workspace.QuickDeckCurrentDocument, fresh))
                {
                    // The entry is removed only if it points at this attempt's document, so an
                    // entry for another document under the same id remains.
                    if (_presentations.TryGetValue(scriptId, out var generated) &&
                        ReferenceEquals(generated.Document, fresh))
                    {
                        _presentations.Remove(scriptId);
                    }
                    // Asynchronous disposal is preferred when the document supports it.
                    if (fresh is IAsyncDisposable disposable)
                    {
                        await disposable.DisposeAsync();
                    }
                    else
                    {
                        fresh.Dispose();
                    }
                }
            }
            catch (Exception cleanup) when (IsRecoverable(cleanup))
            {
                // A cleanup failure is reported only when this action still owns the panel.
                if (IsCurrent(epoch, cancel))
                {
                    Failed(cleanup);
                    Panel.ShowError("The presentation couldn't be made. Your current slides are unchanged.");
                }
            }
            finally
            {
                // Runs even if disposal throws, so _pending is always released.
                End(cancel);
            }
        }
    }

    /// <summary>
    /// Inserts one suggestion into the current presentation, passing the document's present
    /// revision as the expected one.
    /// </summary>
    private async void OnSuggestionAccepted(object? sender, QuickDeckSuggestionAcceptedEventArgs args)
    {
        if (_pending is not null)
        {
            return;
        }
        if (!_admitsProWork(ProWorkDoor.MakePresentation))
        {
            return;
        }
        // A missing presentation or a missing smart-capable service means the script or deck
        // changed since the suggestions were listed.
        if (CurrentPresentation is not { } presentation || _service is null)
        {
            Panel.ShowSuggestionError("The script or presentation changed. Review it and try again.");
            RefreshEntry();
            return;
        }
        var document = presentation.Document;
        var (cancel, epoch) = Begin();
        Panel.SetSuggestionBusy(true);
        try
        {
            var result = await _service.AcceptSuggestionAsync(
                document, args.SuggestionId, document.Revision, args.Kind, cancel.Token);
            // The result is dropped if the action was replaced or the presentation is no longer
            // current.
            if (!IsCurrent(epoch, cancel) ||
                !ReferenceEquals(CurrentPresentation?.Document, document))
            {
                return;
            }
            if (_view.ViewModel.ScriptId is { } scriptId)
            {
                // Stores the new revision in a copy of the record, for example 5 becomes the
                // result's 6, so later update checks compare against the right revision.
                _presentations[scriptId] = presentation with { Revision = result.Revision };
            }
            Panel.MarkSuggestionInserted(args.SuggestionId);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            if (IsCurrent(epoch, cancel))
            {
                Panel.ShowSuggestionError(
                    "The script or presentation changed. Review it and try again.");
            }
        }
        finally
        {
            // Uses the null-conditional operator, and the busy state is cleared on every path,
            // even when the action went stale.
            _panel?.SetSuggestionBusy(false);
            End(cancel);
        }
    }

    /// <summary>
    /// Replaces _pending without cancelling the old source, so callers check that _pending is null
    /// first; if _epoch was 3, this returns 4.
    /// </summary>
    private (CancellationTokenSource Cancel, long Epoch) Begin()
    {
        _pending = new CancellationTokenSource();
        var epoch = ++_epoch;
        RefreshEntry();
        return (_pending, epoch);
    }

    /// <summary>
    /// Owning the panel means: not disposed, latest epoch, still the pending source, and not
    /// cancelled.
    /// </summary>
    private bool IsCurrent(long epoch, CancellationTokenSource cancel) =>
        !_disposed && epoch == _epoch && ReferenceEquals(_pending, cancel) &&
        !cancel.IsCancellationRequested;

    private void End(CancellationTokenSource cancel)
    {
        // A cancelled action may finish after its source has already been replaced. Dispose
        // that action's own source without waking the new action or overwriting its panel.
        if (ReferenceEquals(_pending, cancel))
        {
            _pending = null;
        }
        cancel.Dispose();
        RefreshEntry();
    }

    private void CancelPending(bool dismiss)
    {
        // Raising the epoch and detaching _pending before Cancel makes IsCurrent false for the
        // running action before its continuations resume.
        _epoch++;
        var cancel = _pending;
        _pending = null;
        cancel?.Cancel();
        // Both generation services are also told to stop, as is any source that was already
        // replaced.
        _service?.Cancel();
        _quickService?.Cancel();
        // Dismiss hides the surface; otherwise the panel returns to the design list for another
        // try.
        if (dismiss)
        {
            _surface.Visibility = Visibility.Collapsed;
        }
        else
        {
            _panel?.ShowDesigns();
        }
        RefreshEntry();
    }

    private void OnCancelRequested(object? sender, EventArgs args) => CancelPending(false);
    private void OnDismissRequested(object? sender, EventArgs args) => CancelPending(true);
    private void OnWriterChoiceRequested(
        object? sender, QuickDeckWriterChoiceEventArgs args)
    {
        // Ignored during an action or before preferences are loaded; the smart writer can be
        // chosen only while it is offered.
        if (_pending is not null || _preferences is null)
        {
            return;
        }
        _useSmart = args.UseSmart && _preferences.IsOffered;
        if (!_useSmart)
        {
            // Choosing the plain writer also revokes stored consent, so a later smart choice asks
            // again.
            _preferences.RevokeConsent();
        }
        Panel.SetWriterChoice(_useSmart, _preferences.IsOffered);
    }
    /// <summary>
    /// Focus and the context menu refresh the link, so Update reflects a presentation opened
    /// elsewhere.
    /// </summary>
    private async void OnEditorGotFocus(object sender, RoutedEventArgs args) =>
        await RefreshSourceLinkAsync();
    private async void OnContextMenuOpening(object? sender, object args) =>
        await RefreshSourceLinkAsync();

    private async Task RefreshSourceLinkAsync()
    {
        if (_disposed || _pending is not null)
        {
            return;
        }
        // Only an existing workspace is used; if none exists yet, the refresh ends at the check
        // below.
        _workspace ??= _existingWorkspace();
        if (_workspace?.QuickDeckCurrentDocument is not { } document || document.IsDisposed)
        {
            return;
        }
        _sourceService ??= new QuickDeckService(_workspace.QuickDeckCore);
        try
        {
            var source = await _sourceService.ReadSourceAsync(document);
            // The reply is ignored if the document was disposed, changed revision or stopped being
            // current while its source was read.
            if (_disposed || document.IsDisposed || document.Revision != source.Revision ||
                !ReferenceEquals(_workspace.QuickDeckCurrentDocument, document))
            {
                return;
            }
            // A linked source with a script id and a non-empty look becomes that script's entry;
            // otherwise every entry pointing at this document is dropped.
            if (source.IsLinked && source.ScriptId is { } scriptId && source.Look is { Length: > 0 } look)
            {
                _presentations[scriptId] = new GeneratedPresentation(
                    document, look, source.Revision);
            }
            else
            {
                // The keys are copied with ToArray first, because removing entries while
                // enumerating the dictionary would throw.
                foreach (var previous in _presentations
                             .Where(pair => ReferenceEquals(pair.Value.Document, document))
                             .Select(pair => pair.Key)
                             .ToArray())
                {
                    _presentations.Remove(previous);
                }
            }
            RefreshEntry();
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            // An old or edited document is simply not a RALVALIA source. The entry still works.
        }
    }

    /// <summary>
    /// Any text edit stops the running action and returns the panel to the designs, because
    /// generation uses the old text.
    /// </summary>
    private void OnScriptEdited(string text)
    {
        if (_pending is not null)
        {
            CancelPending(false);
        }
        RefreshEntry();
    }
    private void OnScriptShown(object? sender, EventArgs args)
    {
        // A different script hides the panel and drops any work for the previous one.
        CancelPending(true);
        RefreshEntry();
    }
    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A title change returns a running action to the designs; locking cancels and hides, and
        // also hides an idle panel.
        if (args.PropertyName is nameof(ScriptEditorViewModel.TitleText) or nameof(ScriptEditorViewModel.IsLocked))
        {
            if (_pending is not null)
            {
                CancelPending(_view.ViewModel.IsLocked);
            }
            else if (_view.ViewModel.IsLocked)
            {
                _surface.Visibility = Visibility.Collapsed;
            }
            RefreshEntry();
        }
        else if (args.PropertyName is nameof(ScriptEditorViewModel.CanEdit) or nameof(ScriptEditorViewModel.ScriptId))
        {
            RefreshEntry();
        }
    }

    private async void OnEditorKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // VirtualKey.Menu is the Alt key, so this reacts to Ctrl+Alt+P only when an action can
        // start.
        if (args.Key != VirtualKey.P || !KeyDown(VirtualKey.Control) || !KeyDown(VirtualKey.Menu) ||
            !CanStart || _pending is not null)
        {
            return;
        }
        // With Shift the request is an update, otherwise a forced make; Handled is set only when
        // the shortcut is acted on.
        var updating = KeyDown(VirtualKey.Shift);
        args.Handled = true;
        await OpenAsync(updating);
    }

    /// <summary>
    /// Reads the key's state for the current thread and tests the Down flag.
    /// </summary>
    private static bool KeyDown(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;
    /// <summary>
    /// Only these four exception types are shown to the user; any other escapes to the async void
    /// handlers.
    /// </summary>
    private static bool IsRecoverable(Exception exception) =>
        exception is SlidesException or InvalidOperationException or JsonException or IOException;

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose can be called more than once; setting _disposed first makes every IsCurrent
        // check fail for continuations still running.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Cancels and hides before the services are disposed, then detaches every handler attached
        // in the constructor or by Panel.
        CancelPending(true);
        _service?.Dispose();
        _quickService?.Dispose();
        _sourceService?.Dispose();
        _entry.Click -= OnEntryClick;
        _menu.Click -= OnMakeMenuClick;
        _updateMenu.Click -= OnUpdateMenuClick;
        if (_panel is not null)
        {
            _panel.MakeRequested -= OnMakeRequested;
            _panel.CancelRequested -= OnCancelRequested;
            _panel.DismissRequested -= OnDismissRequested;
            _panel.SuggestionAccepted -= OnSuggestionAccepted;
            _panel.WriterChoiceRequested -= OnWriterChoiceRequested;
        }
        _view.ViewModel.ScriptShown -= OnScriptShown;
        _view.ViewModel.PropertyChanged -= OnEditorChanged;
        _view.TextControl.TextEdited -= OnScriptEdited;
        _view.PreviewKeyDown -= OnEditorKeyDown;
        _view.GotFocus -= OnEditorGotFocus;
        if (_view.TextControl.ContextFlyout is MenuFlyout flyout)
        {
            flyout.Opening -= OnContextMenuOpening;
        }
        _view.UnmountQuickDeck();
    }

    /// <summary>
    /// Logs only the exception's type name and message, and only when a logger was given.
    /// </summary>
    private void Failed(Exception exception)
    {
        if (_log is not null)
        {
            LogGenerationFailed(_log, exception.GetType().Name, exception.Message);
        }
    }

    /// <summary>
    /// Source-generated logging method that writes at Warning level.
    /// </summary>
    [LoggerMessage(
        Message = "Make Presentation failed: {Type}: {Message}",
        Level = LogLevel.Warning)]
    private static partial void LogGenerationFailed(
        ILogger logger, string type, string message);

    /// <summary>
    /// Look holds the design id reused on update, and Revision is the document revision last seen
    /// from this binding's own writes or source reads.
    /// </summary>
    private sealed record GeneratedPresentation(
        ISlidesDocument Document, string Look, long Revision);
}
