/*
 * Builds a slide deck for a presentation document in three steps. It asks the document for a plan
 * of paragraphs, writes a local draft for each paragraph flagged as needing writing (swapping in a
 * smart draft when one is produced), and sends all drafts back to be applied. It can also accept a
 * suggestion through the document. Each run gets a linked cancellation source and a generation
 * number, and starting a new run cancels the previous one. Every await in a run is followed by
 * EnsureCurrent, so a run that has been replaced, cancelled or disposed stops at its next
 * checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Core.Slides.QuickDeck;

/// <summary>
/// Parsed from the "quickdeck.plan" reply and checked by ValidatePlan. ExpectedRevision is passed
/// unchanged into the apply request.
/// </summary>
internal sealed record QuickDeckPlan
{
    public int Version { get; set; }
    public long ExpectedRevision { get; set; }
    public bool IsUpdate { get; set; }
    public List<QuickDeckParagraph> Paragraphs { get; set; } = new();
    public List<QuickDeckDataSuggestion> Suggestions { get; set; } = new();

    public override string ToString() => "QuickDeckPlan";
}

/// <summary>
/// Only paragraphs with NeedsWriting set get a draft. A Kind of "title" or "section" keeps the
/// local draft as written and is never sent to the smart writer.
/// </summary>
internal sealed record QuickDeckParagraph
{
    public string Id { get; set; } = "";
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public bool NeedsWriting { get; set; }
    public string Kind { get; set; } = "";

    public override string ToString() => "QuickDeckParagraph";
}

/// <summary>
/// One entry per written paragraph in the apply request. Origin is "smart" and Provenance is set
/// only when the smart writer returned a draft; otherwise Origin stays "quick" and Provenance is
/// null.
/// </summary>
internal sealed record QuickDeckWrittenParagraph
{
    [JsonPropertyName("paragraphID")]
    public string ParagraphId { get; set; } = "";
    public SlideDraft Draft { get; set; } = new();
    public string Origin { get; set; } = "quick";
    public SmartSlidesProvenance? Provenance { get; set; }

    public override string ToString() => "QuickDeckWrittenParagraph";
}

/// <summary>
/// Body of the "quickdeck.apply" call. Its fields come from the snapshot of the caller's request
/// taken when GenerateAsync starts.
/// </summary>
internal sealed record QuickDeckApplyRequest
{
    public long ExpectedRevision { get; set; }
    public string Title { get; set; } = "";
    public string Script { get; set; } = "";
    public string Look { get; set; } = "lectureLight";
    [JsonPropertyName("templateSetID")]
    public string? TemplateSetId { get; set; }
    [JsonPropertyName("scriptID")]
    public Guid? ScriptId { get; set; }
    public List<QuickDeckWrittenParagraph> Drafts { get; set; } = new();

    public override string ToString() => "QuickDeckApplyRequest";
}

/// <summary>
/// Body of the "quickdeck.accept_suggestion" call. AcceptSuggestionAsync only lets Kind be null,
/// "chart" or "table".
/// </summary>
internal sealed record QuickDeckAcceptSuggestionRequest
{
    public long ExpectedRevision { get; set; }
    [JsonPropertyName("suggestionID")]
    public string SuggestionId { get; set; } = "";
    public string? Kind { get; set; }
}

public sealed class QuickDeckService : IDisposable
{
    /// <summary>
    /// Upper bound on the number of paragraphs a plan may contain; a larger plan is rejected as
    /// invalid.
    /// </summary>
    const int MaximumSlides = 2000;
    readonly ISlidesCore _core;
    readonly SmartSlidesService? _smart;
    /// <summary>
    /// Lock guarding _current, _generation and _disposed, which Begin, Cancel, Dispose and
    /// EnsureCurrent share.
    /// </summary>
    readonly object _gate;
    /// <summary>
    /// Linked token source of the latest run. A finishing run clears it only if it still holds that
    /// same run, so an older run ending late cannot clear a newer one.
    /// </summary>
    CancellationTokenSource? _current;
    /// <summary>
    /// Raised by Begin, Cancel and Dispose. A run whose number no longer matches fails at its next
    /// EnsureCurrent, even if its token has not yet observed cancellation.
    /// </summary>
    long _generation;
    bool _disposed;

    public QuickDeckService(ISlidesCore core, SmartSlidesService? smart = null)
    {
        _core = core;
        _smart = smart;
        _gate = new object();
    }

    /// <summary>
    /// Reads the document's source info without calling Begin, so it neither cancels nor is
    /// cancelled by a running generation. Disposal of the service and the document is checked both
    /// before and after the await, and a negative revision is rejected.
    /// </summary>
    public async Task<QuickDeckSourceInfo> ReadSourceAsync(
        ISlidesDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate) ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(document.IsDisposed, document);
        var raw = await document.CallAsync("quickdeck.source", "{}", cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate) ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(document.IsDisposed, document);
        var source = JsonSerializer.Deserialize(raw, QuickDeckJsonContext.Default.QuickDeckSourceInfo);
        if (source is null || source.Revision < 0)
            throw new JsonException("Invalid presentation source.");
        return source;
    }

    public async Task<QuickDeckResult> GenerateAsync(
        ISlidesDocument document,
        QuickDeckRequest request,
        IProgress<QuickDeckProgress>? progress = null,
        Func<bool>? isCurrent = null,
        Func<Task<bool>>? beforeApply = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Title);
        ArgumentNullException.ThrowIfNull(request.Script);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Look);
        // Shallow copy of the request, so later reassignment of the caller's properties cannot
        // change what is planned and applied.
        var snapshot = request with { };
        // Cancels any run already in progress and claims a new generation for this one.
        var (run, generation) = Begin(cancellationToken);
        using (run)
        {
            try
            {
                EnsureCurrent(run, generation, document, isCurrent);
                var raw = await document.CallAsync(
                    "quickdeck.plan",
                    JsonSerializer.Serialize(snapshot, QuickDeckJsonContext.Default.QuickDeckRequest),
                    run.Token);
                EnsureCurrent(run, generation, document, isCurrent);
                var plan = JsonSerializer.Deserialize(raw, QuickDeckJsonContext.Default.QuickDeckPlan)
                    ?? throw new JsonException("Missing presentation plan.");
                ValidatePlan(plan);
                // For example, a plan with 10 paragraphs of which 4 need writing reports progress
                // 0/4 first and then 1/4 through 4/4.
                var paragraphs = plan.Paragraphs.Where(paragraph => paragraph.NeedsWriting).ToArray();
                var drafts = new List<QuickDeckWrittenParagraph>(paragraphs.Length);
                _smart?.BeginDeck();
                progress?.Report(new QuickDeckProgress(0, paragraphs.Length, plan.IsUpdate));
                foreach (var paragraph in paragraphs)
                {
                    EnsureCurrent(run, generation, document, isCurrent);
                    var quickResult = await _core.WriterDraftAsync(
                        paragraph.Text,
                        index: 1,
                        look: snapshot.Look,
                        run.Token);
                    EnsureCurrent(run, generation, document, isCurrent);
                    if (quickResult?.Violations is null || quickResult.Draft?.Title is null)
                        throw new JsonException("Missing local presentation draft.");
                    // The local draft must keep the paragraph text exactly, and any
                    // "scriptChanged" violation rejects the whole run.
                    if (quickResult.Draft.Script != paragraph.Text ||
                        quickResult.Violations.Any(violation => violation.Rule == "scriptChanged"))
                        throw new InvalidOperationException("The local presentation draft failed validation.");
                    // A draft with no violations is used as is; if there are violations, it is
                    // first trimmed to the line limits.
                    var quick = quickResult.Violations.Count == 0
                        ? quickResult.Draft
                        : DesignedSlideWriter.WithinLineLimits(quickResult.Draft);
                    SmartSlidesWrittenDraft? smart = null;
                    if (_smart is not null && EligibleForSmart(paragraph, quick))
                    {
                        smart = await _smart.WriteWithProvenanceAsync(
                            paragraph.Text, quick, run.Token);
                    }
                    EnsureCurrent(run, generation, document, isCurrent);
                    // Title and section paragraphs keep the local draft, other paragraphs are
                    // redesigned, and a smart draft, when present, replaces either one.
                    var draft = paragraph.Kind is "title" or "section"
                        ? quick
                        : DesignedSlideWriter.Design(paragraph.Text, quick);
                    drafts.Add(new QuickDeckWrittenParagraph
                    {
                        ParagraphId = paragraph.Id,
                        Draft = smart?.Draft ?? draft,
                        Origin = smart is null ? "quick" : "smart",
                        Provenance = smart?.Provenance,
                    });
                    progress?.Report(new QuickDeckProgress(drafts.Count, paragraphs.Length, plan.IsUpdate));
                }
                EnsureCurrent(run, generation, document, isCurrent);
                // A false answer from beforeApply aborts before anything is written. EnsureCurrent
                // runs again afterwards because awaiting the callback gives another run time to
                // start.
                if (beforeApply is not null && !await beforeApply())
                    throw new OperationCanceledException("The presentation source changed.", run.Token);
                EnsureCurrent(run, generation, document, isCurrent);
                var apply = new QuickDeckApplyRequest
                {
                    ExpectedRevision = plan.ExpectedRevision,
                    Title = snapshot.Title,
                    Script = snapshot.Script,
                    Look = snapshot.Look,
                    TemplateSetId = snapshot.TemplateSetId,
                    ScriptId = snapshot.ScriptId,
                    Drafts = drafts,
                };
                raw = await document.CallAsync(
                    "quickdeck.apply",
                    JsonSerializer.Serialize(apply, QuickDeckJsonContext.Default.QuickDeckApplyRequest),
                    run.Token);
                EnsureCurrent(run, generation, document, isCurrent);
                return ReadResult(raw);
            }
            finally
            {
                // Runs on success and on failure; the linked source itself is disposed by the
                // using block.
                lock (_gate)
                    if (ReferenceEquals(_current, run))
                        _current = null;
            }
        }
    }

    /// <summary>
    /// Same as the overload below, with no chart or table kind given.
    /// </summary>
    public Task<QuickDeckResult> AcceptSuggestionAsync(
        ISlidesDocument document,
        string suggestionId,
        long expectedRevision,
        CancellationToken cancellationToken = default)
        => AcceptSuggestionAsync(document, suggestionId, expectedRevision, null, cancellationToken);

    public async Task<QuickDeckResult> AcceptSuggestionAsync(
        ISlidesDocument document,
        string suggestionId,
        long expectedRevision,
        string? kind,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestionId);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        // Allows null, "chart" or "table" only. For example, "image" throws before any run starts,
        // so it cannot cancel a run in progress.
        if (kind is not (null or "chart" or "table"))
            throw new ArgumentException("Choose a chart or table.", nameof(kind));
        var (run, generation) = Begin(cancellationToken);
        using (run)
        {
            try
            {
                EnsureCurrent(run, generation, document, null);
                var request = new QuickDeckAcceptSuggestionRequest
                {
                    ExpectedRevision = expectedRevision,
                    SuggestionId = suggestionId,
                    Kind = kind,
                };
                var raw = await document.CallAsync(
                    "quickdeck.accept_suggestion",
                    JsonSerializer.Serialize(
                        request,
                        QuickDeckJsonContext.Default.QuickDeckAcceptSuggestionRequest),
                    run.Token);
                EnsureCurrent(run, generation, document, null);
                return ReadResult(raw);
            }
            finally
            {
                lock (_gate)
                    if (ReferenceEquals(_current, run))
                        _current = null;
            }
        }
    }

    /// <summary>
    /// Raising the generation makes the active run fail at its next checkpoint, even if the awaited
    /// call ignores the token.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _generation++;
            _current?.Cancel();
        }
    }

    (CancellationTokenSource Run, long Generation) Begin(CancellationToken cancel)
    {
        // Cancels the previous source but does not dispose it; its own run's using block does
        // that. The stored source and the pre-incremented generation are returned together.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _current?.Cancel();
            _current = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            return (_current, ++_generation);
        }
    }

    void EnsureCurrent(
        CancellationTokenSource run,
        long generation,
        ISlidesDocument document,
        Func<bool>? isCurrent)
    {
        // Checks run in order: own token, then generation and disposal, then document state and
        // the caller's isCurrent. Only the last check throws with the "source changed" message.
        run.Token.ThrowIfCancellationRequested();
        lock (_gate)
            if (_disposed || generation != _generation)
                throw new OperationCanceledException(run.Token);
        if (document.IsDisposed || isCurrent?.Invoke() == false)
            throw new OperationCanceledException("The presentation source changed.", run.Token);
    }

    /// <summary>
    /// Rejects a plan whose version is not 1, whose revision is negative, or that has more than
    /// 2000 paragraphs. It also rejects null paragraphs, blank ids, negative indexes, null text and
    /// duplicate ids, compared ordinally. For example, ids "a" and "a" give a distinct count of 1
    /// against 2 paragraphs, so the plan throws.
    /// </summary>
    static void ValidatePlan(QuickDeckPlan plan)
    {
        if (plan.Version != 1 || plan.ExpectedRevision < 0 || plan.Paragraphs is null ||
            plan.Paragraphs.Count > MaximumSlides ||
            plan.Paragraphs.Any(paragraph => paragraph is null ||
                string.IsNullOrWhiteSpace(paragraph.Id) ||
                paragraph.Index < 0 ||
                paragraph.Text is null) ||
            plan.Paragraphs.Select(paragraph => paragraph.Id)
                .Distinct(StringComparer.Ordinal).Count() != plan.Paragraphs.Count)
            throw new JsonException("Invalid presentation plan.");
    }

    /// <summary>
    /// Shared by generation and suggestion acceptance. A null result, a negative revision or slide
    /// count, or a null suggestion list is rejected as malformed.
    /// </summary>
    static QuickDeckResult ReadResult(string json)
    {
        var result = JsonSerializer.Deserialize(json, QuickDeckJsonContext.Default.QuickDeckResult);
        if (result is null || result.Revision < 0 || result.SlideCount < 0 || result.Suggestions is null)
            throw new JsonException("Invalid presentation result.");
        return result;
    }

    /// <summary>
    /// Smart writing applies only to non-title, non-section paragraphs whose local layout is
    /// "points", with text of 40 to 2500 characters. The text must also hold at least 20
    /// whitespace-separated words that contain a letter or digit. A 45-character paragraph of 8
    /// words therefore fails the word rule.
    /// </summary>
    static bool EligibleForSmart(QuickDeckParagraph paragraph, SlideDraft quick) =>
        paragraph.Kind is not ("title" or "section") &&
        quick.Layout == "points" &&
        paragraph.Text.Length is >= 40 and <= 2500 &&
        paragraph.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.Any(char.IsLetterOrDigit)) >= 20;

    /// <summary>
    /// Repeated calls return early. Dispose cancels the active run and raises the generation, but
    /// it does not dispose the core or smart services passed in.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _generation++;
            _current?.Cancel();
        }
    }
}
