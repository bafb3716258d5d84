/*
 * Coordinates the Record and Share flows of the slides workspace around one camera-composition
 * recorder and the shared presentation shell. Recording reads frames from _deck through
 * InkRecordDeck, which layers annotation ink on top when annotate mode exists. Share binds both
 * _deck and the separate _previewDeck to the document last passed to BindShareAsync. Starting a
 * take binds the deck first, and _bindingEpoch lets Escape, an end request, the stop shortcut, a
 * cancel or a deck change void that bind while it runs. Property changes from Flow and Share drive
 * display keep-awake and whether the editor is enabled, and Attach places the overlay and the
 * editor frame.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Editor;
using RALVALIA.App.Slides.Present;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Infrastructure.Slides.Recording;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Presentation.Slides.Share;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Record;

/// <summary>Runs the Record and Share takes of the slides workspace.</summary>
internal sealed class RecordWorkspaceSession : IDisposable
{
    /// <summary>
    /// Passes everything through to the inner deck except FrameSource. When annotate mode exists,
    /// FrameSource wraps the inner source in an ink frame source attached to annotate mode. The
    /// wrapper is cached per inner source instance and rebuilt when the inner deck returns a
    /// different one.
    /// </summary>
    private sealed class InkRecordDeck : IRecordDeck
    {
        private readonly IRecordDeck _inner;
        private readonly PresentAnnotateMode? _annotate;
        private IRecordFrameSource? _clean;
        private RALVALIA.Presentation.Slides.Record.RecordInkFrameSource? _ink;

        public InkRecordDeck(IRecordDeck inner, PresentAnnotateMode? annotate)
        {
            _inner = inner;
            _annotate = annotate;
        }

        public bool CanRecord => _inner.CanRecord;

        public string DeckTitle => _inner.DeckTitle;

        public string MicrophoneId => _inner.MicrophoneId;

        public IRecordFrameSource FrameSource
        {
            get
            {
                var source = _inner.FrameSource;
                if (_annotate == null)
                {
                    return source;
                }

                // A different inner source first detaches the old ink wrapper, so annotate mode is
                // not left holding it when the new one is attached.
                if (!ReferenceEquals(source, _clean))
                {
                    Release();
                    _clean = source;
                    _ink = new RALVALIA.Presentation.Slides.Record.RecordInkFrameSource(source);
                    _annotate.AttachRecording(_ink);
                }

                return _ink!;
            }
        }

        public Task<PresentPlan> GetPresentPlanAsync(CancellationToken cancellationToken = default)
            => _inner.GetPresentPlanAsync(cancellationToken);

        public Task<RecordPlan> GetRecordPlanAsync(
            int width,
            int height,
            CancellationToken cancellationToken = default)
            => _inner.GetRecordPlanAsync(width, height, cancellationToken);

        /// <summary>
        /// Detaches and forgets the wrapper, so the next FrameSource read builds a fresh one.
        /// </summary>
        public void Release()
        {
            var ink = _ink;
            if (ink != null)
            {
                _annotate?.DetachRecording(ink);
            }

            _ink = null;
            _clean = null;
        }
    }

    private readonly PresentShell _presenter;
    private readonly RecordDocumentAdapter _deck;
    private readonly InkRecordDeck _inkDeck;
    private readonly RecordDocumentAdapter _previewDeck;
    private readonly RecordCameraCompositionRecorder _recorder;
    private readonly SlidesDisplayAwake _awake = new();
    private ContentControl? _editorFrame;
    /// <summary>
    /// _binding is true only while StartAsync awaits the deck bind. _bindingEpoch counts starts and
    /// cancellations, so a bind whose captured epoch no longer matches has been superseded.
    /// </summary>
    private bool _binding;
    private int _bindingEpoch;
    private bool _disposed;
    /// <summary>
    /// The document last given to BindShareAsync; it is cleared whenever the deck changes.
    /// </summary>
    private ISlidesDocument? _shareDocument;

    public RecordWorkspaceSession(
        DispatcherQueue queue,
        PresentShell presenter,
        SlideRenderer renderer,
        ISlideSurfaceFactory surfaces,
        ISlideDisplaySource displays,
        Func<string> microphoneId,
        ISlideCommittedCaptionSource? captions = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(presenter);
        _presenter = presenter;
        _recorder = new RecordCameraCompositionRecorder(new WindowsRecorder());
        _deck = new RecordDocumentAdapter(
            presenter.Presenter,
            displays,
            new RecordSlideRasterizer(renderer),
            microphoneId);
        // A second adapter with its own rasterizer serves the share preview, so preview and
        // recording each have a separately bound deck and frame source.
        _previewDeck = new RecordDocumentAdapter(
            presenter.Presenter,
            displays,
            new RecordSlideRasterizer(renderer),
            microphoneId);
        // The timeline reads _deck.PlanJson through a lambda, so it sees the plan of whatever
        // document is bound when it asks.
        RecordPresenterAdapter timeline = new(
            presenter.Presenter,
            () => _deck.PlanJson);
        _inkDeck = new InkRecordDeck(_deck, presenter.Annotate);
        // Flow records through the ink-aware deck. Post hands each action to the dispatcher queue,
        // and results wait for the person while a screen reader is on.
        Flow = new RecordViewModel(
            _recorder,
            timeline,
            _inkDeck,
            new RecordViewModelOptions
            {
                Post = action => queue.TryEnqueue(() => action()),
                ResultsWaitForThePerson = () => ScreenReaderState.IsOn,
            });
        // Share may not start while a deck bind or a Flow take is busy, and it is given
        // PrepareShareContextAsync to build its frame sources.
        Share = new ShareRecordViewModel(
            _recorder,
            presenter.Presenter,
            PrepareShareContextAsync,
            captions,
            new RecordViewModelOptions { Post = action => queue.TryEnqueue(() => action()) },
            otherBusy: () => _binding || Flow.IsBusy,
            choices: new FileShareChoicesStore(FileShareChoicesStore.DefaultPath()));
        Share.PropertyChanged += OnShareChanged;
        // The presenter learns that an additional output is active while Share is busy, and its
        // stop shortcut is routed through this session.
        presenter.Presenter.AdditionalOutputActive = () => Share.IsBusy;
        presenter.Keyboard.StopShortcut = HandleStopShortcut;
        Overlay = new RecordOverlay(Flow, _recorder, presenter.Presenter, surfaces, displays)
        {
            ToastBottomInset = ToastBottomInset,
        };
        Overlay.AttachAnnotate(presenter.Annotate);
        _deck.PlanPrepared += OnPlanPrepared;
        Flow.PropertyChanged += OnFlowChanged;
    }

    private double ToastBottomInset()
    {
        // The editor frame holds either the editor page itself or a panel containing one; with no
        // page found, the toast uses the fallback inset.
        object? content = _editorFrame?.Content;
        SlidesEditorPage? page = content as SlidesEditorPage
            ?? (content as Panel)?.Children.OfType<SlidesEditorPage>().FirstOrDefault();
        return page?.ResultToastBottomInset ?? RecordResultToast.FallbackBottomInset;
    }

    public RecordViewModel Flow { get; }

    public RecordOverlay Overlay { get; }

    public ShareRecordViewModel Share { get; }

    /// <summary>The composition recorder this session owns.</summary>
    public IRecorder Recorder => _recorder;

    public bool IsBusy => _binding || Flow.IsBusy || Share.IsBusy;

    public bool HasActiveOutput => _recorder.IsOutputBusy
        || Share.IsBusy
        || Flow.Phase.Kind is RecordPhaseKind.Recording or RecordPhaseKind.Review or RecordPhaseKind.Shared;

    public SlidesCloseRecordState CloseState
        => new(
            Flow.Phase.Kind,
            _binding,
            Share.IsStartingRecording || Share.RecordingActive,
            Share.IsFinalizingRecording);

    public void DeckDidChange()
    {
        // Bumping the epoch first voids any bind still running. A take that is recording or in
        // review has its recorder stopped before the presenter stops, and clearing the share
        // document makes PrepareShareContextAsync throw until BindShareAsync runs again.
        _bindingEpoch++;
        Flow.DeckDidChange();
        if (Flow.Phase.Kind is RecordPhaseKind.Recording or RecordPhaseKind.Review)
        {
            _recorder.StopRecording();
        }

        _presenter.Stop();
        Share.DeckDidChange();
        _shareDocument = null;
    }

    private bool HandleStopShortcut(bool isRepeat)
    {
        // Outside a bind, Flow decides. During a bind a fresh press cancels the start by bumping
        // the epoch, while held-key repeats are only swallowed; in both cases the shortcut counts
        // as handled.
        if (!_binding)
        {
            return Flow.HandleStopShortcut(isRepeat);
        }

        if (!isRepeat)
        {
            _bindingEpoch++;
        }

        return true;
    }

    public async Task BindShareAsync(ISlidesDocument document)
    {
        // Ignored while a bind, a take or a share is busy.
        if (IsBusy)
        {
            return;
        }

        _shareDocument = document;
        await Share.PreparePreviewAsync().ConfigureAwait(true);
    }

    private async Task<ShareRecordContext> PrepareShareContextAsync()
    {
        ISlidesDocument document = _shareDocument
            ?? throw new InvalidOperationException("No share document is open.");
        // Both decks are bound to the same document, and each has its present plan built before
        // its frame source and details are read.
        await _deck.BindAsync(document).ConfigureAwait(true);
        await _deck.GetPresentPlanAsync().ConfigureAwait(true);
        await _previewDeck.BindAsync(document).ConfigureAwait(true);
        await _previewDeck.GetPresentPlanAsync().ConfigureAwait(true);
        return new ShareRecordContext(
            _deck.FrameSource,
            _deck.DeckTitle,
            _deck.MicrophoneId,
            _previewDeck.FrameSource);
    }

    private void OnShareChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        UpdateKeepAwake();
        UpdateEditorAccess();
    }

    private void UpdateKeepAwake()
    {
        _awake.Update(SlidesShowKeepAwake.Holds(
            false,
            Flow.Phase.Kind,
            Share.RecordingActive || Share.IsFinalizingRecording));
    }

    public void Attach(Window window, Grid layers, ContentControl editorFrame)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(editorFrame);
        _editorFrame = editorFrame;
        // The overlay becomes a child of the supplied layers grid and is tied to the window. The
        // editor is then enabled or disabled to match the current take.
        layers.Children.Add(Overlay);
        Overlay.AttachWindow(window);
        UpdateEditorAccess();
    }

    public async Task StartAsync(
        ISlidesDocument document,
        bool includeCamera = true,
        bool voiceTurns = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Nothing starts while anything is busy or a show is already presenting.
        if (IsBusy || _presenter.Presenter.State.IsPresenting)
        {
            return;
        }

        _binding = true;
        // Example: with the epoch at 4 this start takes 5. An Escape during the bind raises it to
        // 6, so the check below fails and Flow.StartAsync is skipped. _binding is cleared in
        // finally even if the bind throws, and the exception still propagates.
        int epoch = ++_bindingEpoch;
        try
        {
            await _deck.BindAsync(document).ConfigureAwait(true);
        }
        finally
        {
            _binding = false;
        }

        // A bind that was cancelled or superseded while it ran must not start the take.
        if (!_disposed && epoch == _bindingEpoch)
        {
            await Flow.StartAsync(includeCamera, voiceTurns).ConfigureAwait(true);
        }
    }

    public void HandleKey(KeyRoutedEventArgs args, bool typing)
    {
        ArgumentNullException.ThrowIfNull(args);
        PresentKeyPress key = PresentKeyMap.From(args);
        // Ctrl+End goes to the presentation keyboard first, so a running show still stops there.
        if (key.Key == PresentKey.End && key.Control && !key.Shift && !key.Alt
            && _presenter.Keyboard.Handle(key, typing))
        {
            args.Handled = true;
            return;
        }

        // Escape while the deck is still binding cancels that start.
        if (_binding && key.Key == PresentKey.Escape && !key.Control)
        {
            _bindingEpoch++;
            args.Handled = true;
            return;
        }

        if (Overlay.HandleKey(args.Key, key.Control, typing, key.IsRepeat, key.Shift, key.Alt))
        {
            args.Handled = true;
            return;
        }

        // Only a take that occupies the window forwards the remaining keys to the presentation keyboard.
        if (!Flow.OccupiesWindow)
        {
            return;
        }

        // The stop confirmation handles its own keys.
        if (Flow.ConfirmingStop)
        {
            return;
        }

        // Keys the camera owns are not forwarded to the presentation keyboard.
        if (Overlay.CameraOwnsKey(args.Key))
        {
            return;
        }

        // Handled mirrors the presentation keyboard's answer, so a key it ignores keeps routing.
        args.Handled = _presenter.Keyboard.Handle(key, typing);
    }

    public bool HandleEndRequest()
    {
        if (Share.IsBusy)
        {
            // While Share is busy an end request always counts as handled. The presenter is asked
            // to end unless the share recording is finalizing.
            if (!Share.IsFinalizingRecording)
            {
                _presenter.Presenter.RequestEnd(fromEscape: false);
            }

            return true;
        }

        if (!_binding)
        {
            return Flow.HandleEndRequest();
        }

        // An end request while the deck is still binding cancels that start.
        _bindingEpoch++;
        return true;
    }

    /// <summary>Cancels a take that is not recording, including a start whose deck is still binding.</summary>
    public void CancelTakeNotRecording()
    {
        // The epoch bump stops a running bind from starting Flow once it returns; Flow.Cancel
        // handles a take that is already past binding.
        if (_binding)
        {
            _bindingEpoch++;
        }

        Flow.Cancel();
    }

    /// <summary>
    /// A null first slide yields a null id and an empty title.
    /// </summary>
    private void OnPlanPrepared(RALVALIA.Core.Slides.Contracts.PresentSlide first)
        => Overlay.SetFirstVisibleSlide(first?.SlideId, first?.Title ?? "");

    private void OnFlowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        UpdateKeepAwake();
        Share.Refresh();
        // Every Flow change refreshes keep-awake and Share, but only an OccupiesWindow change
        // toggles the editor. When the take leaves the window, the ink wrapper is detached from
        // annotate mode.
        if (args.PropertyName != nameof(RecordViewModel.OccupiesWindow))
        {
            return;
        }

        UpdateEditorAccess();
        if (!Flow.OccupiesWindow)
        {
            _inkDeck.Release();
        }
    }

    private void UpdateEditorAccess()
    {
        if (_editorFrame != null)
        {
            _editorFrame.IsEnabled = !Flow.OccupiesWindow;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Handlers and presenter hooks are removed before the objects behind them are disposed, so
        // Share and the presenter stop calling back into this session.
        Share.PropertyChanged -= OnShareChanged;
        Share.Dispose();
        _presenter.Presenter.AdditionalOutputActive = null;
        _presenter.Keyboard.StopShortcut = null;
        Flow.PropertyChanged -= OnFlowChanged;
        _deck.PlanPrepared -= OnPlanPrepared;
        Overlay.Dispose();
        // The ink wrapper is detached, then Flow is cancelled, stopped and disposed before the
        // decks that feed it.
        _inkDeck.Release();
        Flow.Cancel();
        Flow.Stop();
        Flow.Dispose();
        _deck.Dispose();
        _previewDeck.Dispose();
        // The finally disposes the keep-awake holder even if disposing the recorder throws.
        try
        {
            _recorder.Dispose();
        }
        finally
        {
            _awake.Dispose();
        }

        // The editor is left enabled for whatever keeps using the frame.
        if (_editorFrame != null)
        {
            _editorFrame.IsEnabled = true;
        }

        _editorFrame = null;
    }
}
