using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides;

public sealed class NativeSlidesDocument : ISlidesDocument, IDisposable, IAsyncDisposable
{
    private readonly SlidesDocHandle _handle;
    private readonly SlidesWorker _worker;
    private readonly Action<NativeSlidesDocument>? _onClosed;
    private readonly ISlidesExportPreparation? _exportPreparation;
    private long _revision;
    private int _disposed;
    private Task? _closing;

    /// <summary>
    /// The path is written on the worker after a save and read from other threads, so the field is
    /// volatile.
    /// </summary>
    private volatile string? _filePath;

    internal NativeSlidesDocument(
        SlidesDocHandle handle,
        SlidesWorker worker,
        string? filePath,
        Action<NativeSlidesDocument>? onClosed,
        ISlidesExportPreparation? exportPreparation = null)
    {
        _handle = handle;
        _worker = worker;
        _filePath = filePath;
        _onClosed = onClosed;
        _exportPreparation = exportPreparation;
    }

    /// <summary>
    /// This is true on any Slides worker thread, not only the one that belongs to this document.
    /// </summary>
    public static bool IsOnSlidesWorkerThread => SlidesWorker.IsCurrentThreadAWorker;

    public string? FilePath => _filePath;

    public long Revision => Volatile.Read(ref _revision);

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public int WorkerThreadId => _worker.ThreadId;

    public event EventHandler<SlidesChangedEventArgs>? Changed;

    /// <summary>When set (by the app, at open) and it returns
    /// true — the reader Tier, i.e. no ambient lawful token — every mutating function
    /// this document sends is refused BEFORE the native driver is entered, as a
    /// recoverable <see cref="SlidesStateException"/>. The refusal names "Pro",
    /// reads/exports keep working, and the native revision never moves. Left null on
    /// every other document (the component's own proving corpus, compare-a-copy
    /// views), which therefore behave exactly as they always did.</summary>
    public Func<bool>? EditsLocked { get; set; }

    /// <summary>The kernel's own mutator list (<c>SlidesSuite::isMutatingFunction</c>,
    /// kept in step with its DEC-020-K register). Includes the two edit entries the
    /// kernel registers UNDER the versioned names <c>edit_command_v1</c> /
    /// <c>edit_undo_revision_v1</c>, which are not the function names this facade
    /// sends; matching them is harmless.</summary>
    public static bool Mutates(string fn, string? editOp = null) => fn switch
    {
        "match.keep" or "clip.paste" or "talk.edit" or "edit.undo" or "edit.redo"
            or "asset.add" or "deck.from_drafts" or "looks.apply" or "match.apply"
            or "clip.import" or "table.apply" or "match.reject"
            or "element.set_text_model" or "quickdeck.apply"
            or "quickdeck.accept_suggestion" => true,
        // An edit mutates unless it is one of the three ops that only change which
        // element(s) are selected — exactly the kernel's own distinction.
        "edit.apply" => editOp is null
            || (!editOp.EndsWith(".select", StringComparison.Ordinal)
                && editOp != "selection.select_all"),
        _ => false,
    };

    /// <summary>The locked-Tier refusal for a call, or null when the document is not
    /// constrained or the call reads/exports. Shared by every send path on the
    /// facade, so nothing can reach the kernel by a route that skips this.</summary>
    private SlidesStateException? LockedRefusal(string fn, string? editOp) =>
        EditsLocked is { } locked && Mutates(fn, editOp) && locked()
            ? new SlidesStateException(
                "Editing needs RALVALIA Pro. You can still open and export your work.", fn)
            : null;

    /// <summary>Canonical <c>deck.summary</c> result on the dedicated Slides write
    /// context. It reports counts, native document identity, and revision only.
    /// </summary>
    public Task<DeckSummary> DeckSummaryAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, DeckSummary>("deck.summary", None,
            SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.DeckSummary, static r => r.Revision, raise: false, cancellationToken: cancellationToken);

    /// <summary>One slide's native render scene in scene coordinates; <paramref name="buildStep"/> omitted = the complete state.</summary>
    public Task<DisplayList> SlideDisplayListAsync(string slideId, double scale = 1.0, int? buildStep = null, CancellationToken cancellationToken = default) =>
        Typed<SlideDisplayRequest, DisplayList>("slide.display_list", new SlideDisplayRequest { SlideId = slideId, Scale = scale, BuildStep = buildStep },
            SlidesJsonContext.Default.SlideDisplayRequest, SlidesJsonContext.Default.DisplayList, static r => r.Revision, raise: false, cancellationToken: cancellationToken);

    /// <summary>One slide's editor canvas facts; omitted/empty id and string
    /// <c>"first"</c> name only the first slide. The reply is double-precision scene
    /// geometry plus revision and never publishes a render scale, viewport, translation,
    /// pixel size, GPU handle, or UI control identity.</summary>
    public Task<SlideFrames> SlideFramesAsync(string? slideId = null, CancellationToken cancellationToken = default) =>
        Typed<SlideFramesRequest, SlideFrames>("slide.frames", new SlideFramesRequest { SlideId = slideId },
            SlideFramesJsonContext.Default.SlideFramesRequest, SlideFramesJsonContext.Default.SlideFrames,
            static r => r.Revision, raise: false, cancellationToken: cancellationToken);

    /// <summary>Talk-tab projection.</summary>
    public Task<TalkProjection> TalkProjectionAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, TalkProjection>("talk.projection", None,
            SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.TalkProjection, static r => r.Revision, raise: false, cancellationToken: cancellationToken);

    /// <summary>HTML-bearing talk edit route already committed by the live native
    /// <c>talk.read_write</c> document; exact revision is required by the request.</summary>
    public Task<RevisionResult> TalkEditAsync(TalkEditRequest request, CancellationToken cancellationToken = default) =>
        Typed<TalkEditRequest, RevisionResult>("talk.edit", request,
            SlidesJsonContext.Default.TalkEditRequest, SlidesJsonContext.Default.RevisionResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    /// <summary>Retry/compensate deferred talk-plain persistence on the same native document
    /// and revision sequence; failure is reported without changing the loaded deck.</summary>
    public Task<RevisionResult> TalkFlushAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, RevisionResult>("talk.flush", None,
            SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.RevisionResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    /// <summary>Apply one structured edit or inverse on the locked native path; lawful result may contain memory-only frames.
    /// Selection-only operations (<c>edit.apply</c> select, <c>clear</c>, <c>select_all</c>)
    /// return <see cref="EditResult.Revision"/> = the unchanged current revision and do
    /// not change it.</summary>
    public Task<EditResult> EditApplyAsync(EditCommand command, CancellationToken cancellationToken = default) =>
        Typed<EditApplyRequest, EditResult>("edit.apply", new EditApplyRequest { Command = command },
            SlidesJsonContext.Default.EditApplyRequest, SlidesJsonContext.Default.EditResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    /// <summary>Undo the current locked native edit inverse; memory-only graph only.</summary>
    public Task<EditResult> EditUndoAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, EditResult>("edit.undo", None,
            SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.EditResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    /// <summary>Redo the native memory-only edit inverse; graph remains session-local.</summary>
    public Task<EditResult> EditRedoAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, EditResult>("edit.redo", None,
            SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.EditResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    public Task<RevisionResult> DeckFromDraftsAsync(DeckFromDraftsRequest request, CancellationToken cancellationToken = default) =>
        Typed<DeckFromDraftsRequest, RevisionResult>("deck.from_drafts", request,
            SlidesJsonContext.Default.DeckFromDraftsRequest, SlidesJsonContext.Default.RevisionResult, static r => r.Revision, true, cancellationToken);

    public Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, LooksList>("looks.list", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.LooksList, null, false, cancellationToken);

    public Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, LooksPreviews>("looks.previews", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.LooksPreviews, null, false, cancellationToken);

    public Task<RevisionResult> LooksApplyAsync(LooksApplyRequest request, CancellationToken cancellationToken = default) =>
        Typed<LooksApplyRequest, RevisionResult>("looks.apply", request,
            SlidesJsonContext.Default.LooksApplyRequest, SlidesJsonContext.Default.RevisionResult, static r => r.Revision, true, cancellationToken);

    public Task<MatchResult> MatchRunAsync(MatchRunRequest? request = null, CancellationToken cancellationToken = default) =>
        Typed<MatchRunRequest, MatchResult>("match.run", request ?? new MatchRunRequest(),
            SlidesJsonContext.Default.MatchRunRequest, SlidesJsonContext.Default.MatchResult, null, false, cancellationToken);

    public Task<MatchChangeResult> MatchKeepAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Typed<MatchChoiceRequest, MatchChangeResult>("match.keep", request,
            SlidesJsonContext.Default.MatchChoiceRequest, SlidesJsonContext.Default.MatchChangeResult, static r => r.Revision, false, cancellationToken);

    public Task<MatchChangeResult> MatchRejectAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Typed<MatchChoiceRequest, MatchChangeResult>("match.reject", request,
            SlidesJsonContext.Default.MatchChoiceRequest, SlidesJsonContext.Default.MatchChangeResult, static r => r.Revision, false, cancellationToken);

    public Task<MatchApplyResult> MatchApplyAsync(MatchApplyRequest? request = null, CancellationToken cancellationToken = default) =>
        Typed<MatchApplyRequest, MatchApplyResult>("match.apply", request ?? new MatchApplyRequest(),
            SlidesJsonContext.Default.MatchApplyRequest, SlidesJsonContext.Default.MatchApplyResult, static r => r.Revision, true, cancellationToken);

    public Task<ImportReview> ImportReviewAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, ImportReview>("import.review", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.ImportReview, null, false, cancellationToken);

    public Task<CueAnchor> CueAnchorAsync(CueAnchorRequest request, CancellationToken cancellationToken = default) =>
        Typed<CueAnchorRequest, CueAnchor>("cue.anchor", request, SlidesJsonContext.Default.CueAnchorRequest, SlidesJsonContext.Default.CueAnchor, null, false, cancellationToken);

    public Task<ImportReport> ImportReportAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, ImportReport>("import.report", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.ImportReport, null, false, cancellationToken);

    public Task<DetailsFacts> DetailsFactsAsync(DetailsRequest? request = null, CancellationToken cancellationToken = default) =>
        Typed<DetailsRequest, DetailsFacts>("details.facts", request ?? new DetailsRequest(),
            SlidesJsonContext.Default.DetailsRequest, SlidesJsonContext.Default.DetailsFacts, null, false, cancellationToken);

    public Task<PresentPlan> PresentPlanAsync(CancellationToken cancellationToken = default) =>
        Typed<EmptyRequest, PresentPlan>("present.plan", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.PresentPlan, null, false, cancellationToken);

    public Task<RecordPlan> RecordPlanAsync(RecordPlanRequest request, CancellationToken cancellationToken = default) =>
        Typed<RecordPlanRequest, RecordPlan>("record.plan", request, SlidesJsonContext.Default.RecordPlanRequest, SlidesJsonContext.Default.RecordPlan, null, false, cancellationToken);

    /// <summary>Copy selected slides/regions into process-local memory only; success sets
    /// native <c>has_native_slides=true</c> while OS clipboard remains unavailable until CA-09.</summary>
    public Task<ClipCopyResult> ClipCopyAsync(ClipCopyRequest request, CancellationToken cancellationToken = default) =>
        Typed<ClipCopyRequest, ClipCopyResult>("clip.copy", request, SlidesJsonContext.Default.ClipCopyRequest, SlidesJsonContext.Default.ClipCopyResult, null, false, cancellationToken);

    /// <summary>Paste copied content at an explicit scene position through the locked native
    /// edit gate; the revision advances only on <see cref="ClipPasteResult.Applied"/>.</summary>
    public Task<ClipPasteResult> ClipPasteAsync(ClipPasteRequest request, CancellationToken cancellationToken = default) =>
        Typed<ClipPasteRequest, ClipPasteResult>("clip.paste", request, SlidesJsonContext.Default.ClipPasteRequest, SlidesJsonContext.Default.ClipPasteResult, static r => r.Revision, raise: true, cancellationToken: cancellationToken);

    /// <summary>Stored bytes of a deck asset. The reply is the one path that may be large;
    /// <see cref="AssetBytes.Base64"/> is STANDARD, UNPADDED base64, decoded
    /// on the worker so the caller never stalls on a 4/3-size copy. Order-safe and reorderable.</summary>
    public Task<AssetBytes> AssetBytesAsync(string assetId, CancellationToken cancellationToken = default) =>
        Typed<AssetRequest, AssetBytes>("asset.bytes", new AssetRequest { AssetId = assetId },
            SlidesJsonContext.Default.AssetRequest, SlidesJsonContext.Default.AssetBytes, null, false, cancellationToken);

    /// <summary>
    /// Register an asset. <paramref name="request"/>'s <see cref="AssetAddRequest.Bytes"/>
    /// carries STANDARD base64 of the FILE BYTES (the name avoids the prohibited route);
    /// leave it null and send <see cref="AssetAddRequest.Path"/> for a file. The
    /// serialise/base64 work happens on the Slides write context. Undoable;
    /// revision advances on a per-asset basis inside the transaction.
    /// </summary>
    /// <remarks>
    /// A decoded image asset retains its encoded source plus exact same-size up to eight symmetry states,
    /// every full-size mask/shadow/visibility alpha, derived preview state, and checksum-backed recovery entries,
    /// so exact rotation and accessibility remain native.
    /// </remarks>
    /// <exception cref="RALVALIA.Engine.SlidesNativeException"><c>CAPACITY_EXCEEDED</c> when the
    /// deck or this asset is at its pinned limit; oversize → <c>INVALID_REQUEST</c>.</exception>
    public Task<AssetAdded> AssetAddAsync(AssetAddRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();

        // Implausibly large base64 text is refused before worker entry without decoding it.
        if (request.Bytes is { Length: > SlidesRequestLimits.MaxJsonStringLength })
        {
            return Task.FromException<AssetAdded>(SlidesRequestLimits.AssetTooLargeFailure("asset.add"));
        }

        // The add may carry a large base64 payload, so it is encoded on the worker and the
        // caller does not block. A copy of the caller's request is what gets sent.
        var message = request with { };
        // asset.add passes a null revisionOf, so adding an asset never updates Revision or raises
        // Changed through this facade.
        return Typed<AssetAddRequest, AssetAdded>("asset.add", message,
            SlidesJsonContext.Default.AssetAddRequest, SlidesJsonContext.Default.AssetAdded, null, false, cancellationToken, encodeOnWorker: true);
    }

    /// <summary>
    /// Save to a path on the Slides write thread. Qt's calling thread never
    /// waits for the native save.
    /// </summary>
    public Task SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _worker.Run(() =>
        {
            // If the native save throws, _filePath keeps its old value and no event is raised,
            // because both steps below run only after a successful save.
            Translate(() => SlidesNativeCore.Save(_handle, path));
            _filePath = path;
            // Saving changes which path is on disk; the app's recovery set reads it from here.
            Raise("ralvalia_slides_save", Revision);
            return true;
        }, cancellationToken);
    }

    public Task CheckpointAsync(string path, CancellationToken cancellationToken = default)
    {
        // Unlike the other entry points, an empty path is rejected before the disposed check and
        // before any work is queued.
        ArgumentException.ThrowIfNullOrEmpty(path);
        return Typed<CheckpointRequest, CheckpointResult>(
            "deck.checkpoint",
            new CheckpointRequest { Path = path },
            CheckpointJsonContext.Default.CheckpointRequest,
            CheckpointJsonContext.Default.CheckpointResult,
            null,
            false,
            cancellationToken);
    }

    /// <summary>
    /// Export the current canonical deck to PPTX on the Slides write thread without blocking
    /// the caller. This native checkpoint exports the loaded canonical deck;
    /// it fails if materialized frames are stale, and never accepts a theme override.
    /// </summary>
    /// <param name="path">Destination .pptx file path.</param>
    public Task ExportPptxAsync(string path, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (_exportPreparation is null)
        {
            // Without a preparation hook the export goes straight to the worker, with no flush
            // step first.
            return RunExportPptx(path, cancellationToken);
        }
        return PrepareAndExportPptxAsync(_exportPreparation, path, cancellationToken);
    }

    private async Task PrepareAndExportPptxAsync(ISlidesExportPreparation preparation, string path, CancellationToken cancellationToken)
    {
        // hold stays null when preparation fails with one of the listed exception types; using on
        // a null reference is allowed, so export still runs with no hold.
        IDisposable? hold = null;
        try
        {
            // Persistence-gate flush failures are reported by the app-owned logger at the
            // preparation boundary. A closed/busy editor must not suppress exporting the still-
            // valid native canonical deck; the PPTX checkpoint can succeed independently.
            hold = await preparation.PrepareForPptxExportAsync(this, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (
            failure is SlidesException
            or ObjectDisposedException
            or InvalidOperationException
            or IOException)
        {
        }

        // The hold from preparation is released only after the native export finishes or fails.
        using (hold)
        {
            await RunExportPptx(path, cancellationToken).ConfigureAwait(false);
        }
    }

    private Task<bool> RunExportPptx(string path, CancellationToken cancellationToken)
        => _worker.Run(() =>
        {
            Translate(() => SlidesNativeCore.ExportPptx(_handle, path));
            return true;
        }, cancellationToken);

    /// <summary>
    /// The raw JSON seam this facade exists to gate: one function call, with the request
    /// forwarded as given. Kept so the read-only proving corpus can exercise every
    /// function without first knowing each request contract; every other send goes through
    /// the pinned, request-typed overload below.
    /// </summary>
    /// <exception cref="SlidesStateException">A mutating function while edits are locked.</exception>
    public Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The raw path has no typed edit op, so every edit.apply sent here is treated as mutating
        // and is refused while edits are locked, including select operations.
        if (LockedRefusal(fn, null) is { } refusal)
        {
            return Task.FromException<string>(refusal);
        }
        // UTF-8, no BOM.
        var body = fn.StartsWith("annotation.", StringComparison.Ordinal)
            ? AnnotationNativePriority.Run(fn, () => Encoding.UTF8.GetBytes(requestJson))
            : Encoding.UTF8.GetBytes(requestJson);
        // Produce the UTF-8 answer on the worker too; return a managed string.
        return _worker.Run(() => AnnotationNativePriority.Run(fn, () =>
        {
            var reply = Translate(() => SlidesNativeCore.Call(_handle, fn, body));
            // A raw reply with no readable revision, or one no greater than the stored revision,
            // raises nothing. A revision may sit at the top level or under an edit object.
            if (TryRevision(reply) is { } revision && Observe(revision))
            {
                Raise(fn, revision);
            }
            return Encoding.UTF8.GetString(reply);
        }), cancellationToken);
    }

    /// <summary>
    /// The closing task is dropped, so Dispose returns before the native free finishes and faults
    /// from that free are not observed here.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask();

    /// <summary>
    /// Dispose on the write thread. Qt's thread never blocks on Free; the UI observes completion separately.
    /// Accepted callers queued before Free fail as closed; later callers receive ObjectDisposedException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // The exchange lets only the first Dispose or DisposeAsync queue the native free and run
        // _onClosed. Later calls return the same closing task.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // The handle is freed on the worker, so calls queued before it run first. The worker
            // is disposed only after this run has been queued.
            _closing = _worker.Run(() =>
            {
                _handle.Dispose();
                return true;
            }, CancellationToken.None);
            _worker.Dispose();
            _onClosed?.Invoke(this);
        }

        // A second caller that arrives between the exchange and this assignment can read a null
        // _closing and complete at once, before the free finishes.
        var closing = _closing;
        return closing is null ? ValueTask.CompletedTask : new ValueTask(closing);
    }

    private static T Translate<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (SlidesNativeException exception)
        {
            // Only SlidesNativeException is translated into the app's error types; any other
            // exception from the native call passes through unchanged.
            throw SlidesErrors.From(exception);
        }
    }

    private static void Translate(Action work) => Translate(() => { work(); return true; });

    internal static long? TryRevision(byte[] json)
    {
        try
        {
            // A body that is not valid JSON gives null instead of throwing, because this reply is
            // still returned to the caller as text.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A top-level array or scalar reply never carries a revision, so it is treated as
            // having none.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A top-level revision wins. The nested edit object is read only when the root has no
            // usable revision.
            if (ReadRevision(root) is { } direct)
            {
                return direct;
            }
            // The reply places revision/changed/usage under `edit`. A changed:false
            // reply (a no-op select) still nests an `edit` object carrying the unchanged
            // `revision` key — picking it up here just re-observes the same value (Observe
            // treats a non-greater revision as a no-op).
            return root.TryGetProperty("edit", out var edit) && edit.ValueKind == JsonValueKind.Object
                ? ReadRevision(edit)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The body-level revision every reply exposes: a JSON
    /// number inside <c>int64</c> range. Everything else answered no.</summary>
    private static long? ReadRevision(JsonElement value) =>
        value.TryGetProperty("revision", out var revision) && revision.ValueKind == JsonValueKind.Number
            && revision.TryGetInt64(out var number)
            ? number
            : null;

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);

    private bool Observe(long revision)
    {
        // The read and the write are separate steps, so this check is only race-free because every
        // caller runs on the single worker thread; the volatile access is there for readers on
        // other threads.
        if (revision <= Volatile.Read(ref _revision)) return false;
        Volatile.Write(ref _revision, revision);
        return true;
    }

    private void Raise(string function, long revision)
    {
        // Copying the delegate first means a handler that unsubscribes during the call cannot null
        // the field between the check and the invoke.
        var observers = Changed;
        if (observers is null) return;
        try
        {
            observers(this, new SlidesChangedEventArgs(function, revision));
        }
        catch (Exception exception)
        {
            // The document's revision is already observed. An observer failure is reported
            // from the pool context; async void continuations are never used.
            ThreadPool.QueueUserWorkItem(static error => ExceptionDispatchInfo.Capture((Exception)error!).Throw(), exception);
        }
    }

    /// <summary>
    /// One shared empty request serves every call that sends no parameters.
    /// </summary>
    private static readonly EmptyRequest None = new();

    private static byte[] Encode<TRequest>(string fn, TRequest request, JsonTypeInfo<TRequest> requestInfo)
    {
        try
        {
            // Serialising with the supplied type info avoids reflection-based contracts.
            return JsonSerializer.SerializeToUtf8Bytes(request, requestInfo);
        }
        catch (ArgumentException error) when (error is not ArgumentNullException)
        {
            // .NET refuses a string the UTF-8 encoder cannot represent — an unpaired
            // UTF-16 surrogate. Typed Slides text also projects as a JSON string, so an
            // unplaceable character in a slide, cue or asset label must become a named
            // refusal, never a raw framework exception.
            throw new SlidesException(
                SlidesErrorCode.BadRequest,
                "This change could not be applied: it is too large, or it holds characters that cannot be stored.",
                null,
                0,
                fn,
                error);
        }
    }

    /// <summary>
    /// Generic, request-typed native call. <paramref name="requestInfo"/> /
    /// <paramref name="resultInfo"/> are <b>mandatory</b>: there is deliberately NO
    /// inferring overload, because reflection-inferred contracts are refused by this
    /// component's native-AOT build and, for a search result, silently drop an element's
    /// trailing median-LAB fields.
    /// <paramref name="fn"/> identifies the function for diagnostics and post-success
    /// revision observation (replies report revision inside <c>edit</c>/<c>changed</c>).
    /// </summary>
    /// <exception cref="SlidesStateException">A mutating function while edits are locked.</exception>
    /// <exception cref="SlidesInternalException">The answer did not match
    /// <paramref name="resultInfo"/> — a component bug, refused rather than guessed at.</exception>
    private Task<TResult> Typed<TRequest, TResult>(
        string fn,
        TRequest request,
        JsonTypeInfo<TRequest> requestInfo,
        JsonTypeInfo<TResult> resultInfo,
        Func<TResult, long>? revisionOf,
        bool raise,
        CancellationToken cancellationToken,
        bool encodeOnWorker = false)
        where TResult : class
    {
        ThrowIfDisposed();
        // Only edit.apply carries an op that Mutates inspects; every other request passes null, so
        // a selection-only edit is told apart from a real one and still runs while edits are
        // locked.
        if (LockedRefusal(fn, (request as EditApplyRequest)?.Command?.Op) is { } refusal)
        {
            return Task.FromException<TResult>(refusal);
        }
        // Serialise EAGERLY unless the caller asked to offload: the contract is that an
        // unserialisable request is refused once, here, and never reaches the worker.
        // Large payloads (asset bytes) carry encodeOnWorker so the 4/3-size base64 copy
        // happens off the caller — request/metadata validation above still throws here.
        byte[]? early = null;
        // Serialising here means a request that cannot be encoded fails on the caller's task
        // before it is queued, so the worker never sees it and the revision cannot move.
        if (!encodeOnWorker)
        {
            try
            {
                early = Encode(fn, request, requestInfo);
            }
            catch (SlidesException failure)
            {
                return Task.FromException<TResult>(failure);
            }
        }
        return _worker.Run(() =>
        {
            // When encodeOnWorker is set, early stays null and encoding happens on the worker; an
            // encoding failure then surfaces as a faulted task from the worker rather than here.
            var body = early ?? Encode(fn, request, requestInfo);
            var json = Translate(() => SlidesNativeCore.Call(_handle, fn, body));
            TResult result;
            try
            {
                // A JSON null reply deserialises to null for a reference type, so it is turned
                // into a JsonException and reported the same way as an unreadable answer.
                result = JsonSerializer.Deserialize(json, resultInfo)
                    ?? throw new JsonException("empty answer");
            }
            catch (JsonException failure)
            {
                throw new SlidesInternalException($"{fn} answered something this app cannot read: {failure.Message}", -7, fn);
            }
            // Reads pass a null revisionOf and never touch _revision. Mutations observe the
            // revision even when raise is false, so match.keep and match.reject advance Revision
            // without firing Changed.
            if (revisionOf is not null)
            {
                var revision = revisionOf(result);
                // Observe only moves forward. With a stored revision of 12, a reply of 12 or 11
                // returns false and raises nothing; a reply of 13 stores 13 and may raise.
                var advanced = Observe(revision);
                if (raise && advanced)
                {
                    Raise(fn, revision);
                }
            }
            return result;
        }, cancellationToken);
    }
}
