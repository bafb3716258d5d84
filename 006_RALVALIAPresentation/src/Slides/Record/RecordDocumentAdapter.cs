/*
 * Connects a slides document to recording. BindAsync reads the deck summary, and
 * GetPresentPlanAsync fetches the plan and talk text and builds fresh frame sources. Two counters
 * discard stale async work: _bindEpoch for binds and _preparationEpoch for plans. Bind and Dispose
 * bump both counters. Each successful plan disposes the previous frame sources before replacing
 * them.
 */
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Record;

public sealed class RecordDocumentAdapter : IRecordDeck, IDisposable
{
    private readonly IPresenter _presenter;
    private readonly ISlideDisplaySource _displays;
    private readonly ISlideRasterizer _rasterizer;
    private readonly Func<string?> _microphoneId;
    private ISlidesDocument? _document;
    private PresenterFrameSource? _frames;
    private RecordFrameSource? _audienceFrames;
    private bool _hasVisibleSlides;
    private int _preparationEpoch;
    private int _bindEpoch;

    public RecordDocumentAdapter(
        IPresenter presenter,
        ISlideDisplaySource displays,
        ISlideRasterizer rasterizer,
        Func<string?> microphoneId)
    {
        _presenter = presenter;
        _displays = displays;
        _rasterizer = rasterizer;
        _microphoneId = microphoneId;
        DeckTitle = "";
    }

    /// <summary>
    /// Recording needs a live document, at least one slide that is not hidden, and a presenter that
    /// is not presenting.
    /// </summary>
    public bool CanRecord => _document is { IsDisposed: false } && _hasVisibleSlides && !_presenter.State.IsPresenting;
    public string DeckTitle { get; private set; }
    public string? MicrophoneId { get; private set; }
    public string? PlanJson { get; private set; }
    /// <summary>
    /// This throws until a plan has been prepared.
    /// </summary>
    public IRecordFrameSource FrameSource => _audienceFrames
        ?? throw new InvalidOperationException("No recording document is prepared.");

    public event Action<PresentSlide?>? PlanPrepared;

    public async Task BindAsync(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var token = ++_bindEpoch;
        // This bump makes a plan already in progress stale. The bump after the awaits catches
        // plans started during them against the old document.
        _preparationEpoch++;
        await document.TalkFlushAsync().ConfigureAwait(true);
        var summary = await document.DeckSummaryAsync().ConfigureAwait(true);
        // A later bind wins: a slow summary must not overwrite the newer deck.
        if (token != _bindEpoch) return;
        _preparationEpoch++;
        _document = document;
        // An empty deck, or one with every slide hidden, leaves recording disabled.
        _hasVisibleSlides = summary.Slides.Any(slide => !slide.Hidden);
        DeckTitle = summary.Title;
        MicrophoneId = _microphoneId();
    }

    public async Task<PresentPlan> GetPresentPlanAsync(CancellationToken cancellationToken = default)
    {
        var document = _document ?? throw new InvalidOperationException("No recording document is prepared.");
        // Flush immediately before planning so the plan and its talk text are current together.
        var token = ++_preparationEpoch;
        await document.TalkFlushAsync(cancellationToken).ConfigureAwait(true);
        var json = await document.CallAsync("present.plan", "{}", cancellationToken).ConfigureAwait(true);
        var plan = JsonSerializer.Deserialize(json, SlidesJsonContext.Default.PresentPlan)
            ?? throw new InvalidOperationException("The presentation plan is unavailable.");
        var projection = await document.TalkProjectionAsync(cancellationToken).ConfigureAwait(true);
        // A newer plan, bind or dispose made this one stale. The plan is still returned, but
        // PlanJson and the frame sources stay as they are and PlanPrepared is not raised.
        if (token != _preparationEpoch)
        {
            return plan;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // ToDictionary throws if two paragraphs share a slide ID.
        var scripts = projection.Paragraphs.ToDictionary(
            paragraph => paragraph.SlideId,
            paragraph => paragraph.Text,
            StringComparer.Ordinal);
        // The audience source wraps _frames, so it is disposed first.
        _audienceFrames?.Dispose();
        _frames?.Dispose();
        PlanJson = json;
        _frames = new PresenterFrameSource(
            _presenter,
            _displays,
            _rasterizer,
            id => scripts.GetValueOrDefault(id, ""));
        _audienceFrames = new RecordFrameSource(_frames, _presenter);
        // The handler receives null when the plan has no slides.
        PlanPrepared?.Invoke(plan.Slides.FirstOrDefault());
        return plan;
    }

    public async Task<RecordPlan?> GetRecordPlanAsync(
        int width, int height, CancellationToken cancellationToken = default)
    {
        var document = _document;
        // This returns null when nothing is bound or the document is disposed.
        if (document is null || document.IsDisposed) return null;
        return await document.RecordPlanAsync(
            new RecordPlanRequest { Width = width, Height = height }, cancellationToken).ConfigureAwait(true);
    }

    public void Dispose()
    {
        // This adapter releases only its frame sources; the document stays open.
        // Make an in-flight plan bind stale so it cannot attach frames after disposal.
        _preparationEpoch++;
        _bindEpoch++;
        _audienceFrames?.Dispose();
        _frames?.Dispose();
        _audienceFrames = null;
        _frames = null;
        _document = null;
    }
}
