using System.Globalization;
using System.Text;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides;

/// <summary>
/// The slides core that calls the native DLLs. Every call takes a span and
/// answers a byte array: request and answer are UTF-8 JSON. Requests are
/// serialized with the contract context, an ok answer is deserialized with it,
/// and an error answer arrives as the mapped error.
///
/// Every document runs on its own worker. Calls that belong to no document run
/// on the core worker, its own queue.
///
/// Dispose first stops handing out new work, then lets every open document
/// shut down before the bridge and the core worker go.
/// </summary>
public sealed class NativeSlidesCore : ISlidesCore, IDisposable
{
    private static readonly EmptyRequest None = new();

    private readonly ISlidesPlatform _platform;
    private readonly IPdfImport? _pdfImport;
    private readonly string? _libraryDirectory;
    private readonly object _gate = new();
    private readonly List<NativeSlidesDocument> _documents = [];
    private SlidesWorker? _worker;
    private SlidesPlatformBridge? _bridge;
    private bool? _loaded;
    private string _reason = "";
    private int _count;
    private bool _disposed;

    public NativeSlidesCore(ISlidesPlatform platform, IPdfImport? pdfImport = null, string? libraryDirectory = null)
    {
        _platform = platform;
        _pdfImport = pdfImport;
        _libraryDirectory = libraryDirectory;
    }

    /// <summary>True once the DLLs and the platform callbacks are loaded.</summary>
    public bool IsAvailable => _loaded ?? File.Exists(Path.Combine(_libraryDirectory ?? AppContext.BaseDirectory, "ralvalia_engine.dll"));

    /// <summary>How many platform callbacks the bridge has answered -- how the tests see that the bridge is alive.</summary>
    public long PlatformCalls => _bridge?.Calls ?? 0;

    public string? LastPlatformError => _bridge?.LastError;

    public Task<SlidesInfo> InfoAsync(CancellationToken cancellationToken = default)
        => Stateless<EmptyRequest, SlidesInfo>("slides.info", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.SlidesInfo, cancellationToken);

    public Task<TalkIdeasResult> TalkIdeasAsync(string text, CancellationToken cancellationToken = default)
        => Stateless<TalkIdeasRequest, TalkIdeasResult>("talk.ideas", new TalkIdeasRequest { Text = text }, SlidesJsonContext.Default.TalkIdeasRequest, SlidesJsonContext.Default.TalkIdeasResult, cancellationToken);

    public Task<WriterDraftResult> WriterDraftAsync(string paragraph, int index, string? look = null, CancellationToken cancellationToken = default)
        => Stateless<WriterDraftRequest, WriterDraftResult>("writer.draft", new WriterDraftRequest { Paragraph = paragraph, Index = index, Look = look }, SlidesJsonContext.Default.WriterDraftRequest, SlidesJsonContext.Default.WriterDraftResult, cancellationToken);

    public Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default)
        => Stateless<EmptyRequest, LooksList>("looks.list", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.LooksList, cancellationToken);

    public Task<TalkParagraphs> TalkParagraphsAsync(string text, CancellationToken cancellationToken = default)
        => Stateless<TalkParagraphsRequest, TalkParagraphs>("talk.paragraphs", new TalkParagraphsRequest { Text = text }, SlidesJsonContext.Default.TalkParagraphsRequest, SlidesJsonContext.Default.TalkParagraphs, cancellationToken);

    public Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default)
        => Stateless<EmptyRequest, LooksPreviews>("looks.previews", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.LooksPreviews, cancellationToken);

    public Task<TemplateSetCatalog> TemplateSetsAsync(CancellationToken cancellationToken = default)
        => Stateless<EmptyRequest, TemplateSetCatalog>("sets.list", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.TemplateSetCatalog, cancellationToken);

    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(CancellationToken cancellationToken = default)
        => Stateless<EmptyRequest, TemplateSetCatalog>("sets.previews", None, SlidesJsonContext.Default.EmptyRequest, SlidesJsonContext.Default.TemplateSetCatalog, cancellationToken);

    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(TemplateSetPreviewRequest request, CancellationToken cancellationToken = default)
        => Stateless<TemplateSetPreviewRequest, TemplateSetCatalog>("sets.previews", request, SlidesJsonContext.Default.TemplateSetPreviewRequest, SlidesJsonContext.Default.TemplateSetCatalog, cancellationToken);

    public Task<ComposerTitlePreview> ComposerTitlePreviewAsync(string talk, CancellationToken cancellationToken = default)
        => Stateless<ComposerTitlePreviewRequest, ComposerTitlePreview>("composer.titlePreview", new ComposerTitlePreviewRequest { Talk = talk }, SlidesJsonContext.Default.ComposerTitlePreviewRequest, SlidesJsonContext.Default.ComposerTitlePreview, cancellationToken);

    /// <summary>Any function by name, on the core worker.</summary>
    public Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default)
    {
        // The request is encoded on the caller's thread; the answer bytes are decoded as UTF-8 on
        // the core worker without any contract check.
        var body = Encoding.UTF8.GetBytes(requestJson);
        return OnCoreWorker(() => Encoding.UTF8.GetString(Translate(() => SlidesNativeCore.Call(null, fn, body))), cancellationToken);
    }

    public async Task<ISlidesDocument> NewAsync(NewDeckOptions? options = null, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(options ?? new NewDeckOptions(), SlidesJsonContext.Default.NewDeckOptions);
        var worker = NewDocumentWorker();
        var handle = await RunOpening(worker, () =>
        {
            EnsureLoaded();
            return Translate(() => SlidesNativeCore.New(body));
        }, cancellationToken).ConfigureAwait(false);
        return Adopt(handle, worker);
    }

    public async Task<SlidesOpened> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        var extension = Path.GetExtension(path);
        // The extension test ignores case, so .PDF and .Pdf also take the host import path.
        if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            if (_pdfImport is null)
            {
                throw new SlidesException(SlidesErrorCode.PdfNeedsHost,
                    "PDF pages come from the host: this core has no PDF reader.", "pdfNeedsHost", SlidesStatus.Rejected, "ralvalia_slides_open");
            }
            // The host reads the pages; the document is then built from that data.
            var pages = await _pdfImport.ReadAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false);
            return await OpenPdfAsync(pages, cancellationToken).ConfigureAwait(false);
        }

        // Only a .sayaslides file keeps its path; every other extension opens as a copy with no
        // file path.
        return await OpenFileAsync(path, string.Equals(extension, ".sayaslides", StringComparison.OrdinalIgnoreCase), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens a file as a copy that does not keep its path.</summary>
    public Task<SlidesOpened> OpenRecoveryCopyAsync(string path, CancellationToken cancellationToken = default)
        => OpenFileAsync(path, false, cancellationToken);

    /// <summary>The one open route: a .sayaslides keeps its path, anything else opens as a copy.</summary>
    private async Task<SlidesOpened> OpenFileAsync(string path, bool keepsPath, CancellationToken cancellationToken)
    {
        var worker = NewDocumentWorker();
        var (handle, report) = await RunOpening(worker, () =>
        {
            EnsureLoaded();
            // Open may replace report through the ref argument; if it does not, it stays empty and
            // ReportOf falls back to the document's own report.
            var report = Array.Empty<byte>();
            return (Translate(() => SlidesNativeCore.Open(path, ReadOnlySpan<byte>.Empty, ref report)), report);
        }, cancellationToken).ConfigureAwait(false);
        return await ReportOf(Adopt(handle, worker, keepsPath ? path : null), report, cancellationToken).ConfigureAwait(false);
    }

    public async Task<SlidesOpened> OpenPdfAsync(PdfPagesRequest pages, CancellationToken cancellationToken = default)
    {
        // The reader has already run, so the turn on the worker only builds the document from the pages.
        var worker = NewDocumentWorker();
        var handle = await RunOpening(worker, () =>
        {
            EnsureLoaded();
            // Serialized on the worker inside the opening, so a serialization failure also
            // disposes the new worker.
            var body = JsonSerializer.SerializeToUtf8Bytes(pages, SlidesJsonContext.Default.PdfPagesRequest);
            return Translate(() => SlidesNativeCore.OpenPdf(body));
        }, cancellationToken).ConfigureAwait(false);
        return await ReportOf(Adopt(handle, worker), [], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pairs the document with its import report: the one the open returned, else the document's own.</summary>
    private static async Task<SlidesOpened> ReportOf(NativeSlidesDocument document, byte[] report, CancellationToken cancellationToken)
    {
        try
        {
            ImportReport? decoded = null;
            // An empty report, as from a PDF open, skips decoding and asks the document for its
            // own report.
            if (report.Length > 0)
            {
                try
                {
                    decoded = JsonSerializer.Deserialize(report, SlidesJsonContext.Default.ImportReport);
                }
                catch (JsonException)
                {
                    // The report is informative; without it the document asks for its own.
                }
            }
            return new SlidesOpened(document, decoded ?? await document.ImportReportAsync(cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            await document.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>An open that could not finish disposes its freshly started worker.</summary>
    private static async Task<T> RunOpening<T>(SlidesWorker worker, Func<T> work, CancellationToken cancellationToken)
    {
        try
        {
            return await worker.Run(work, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            worker.Dispose();
            throw;
        }
    }

    private SlidesWorker NewDocumentWorker()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // _count only grows under the lock, so each document worker gets a distinct name, e.g.
            // the third opened is RALVALIA.Slides.Doc.3.
            return new SlidesWorker(string.Create(CultureInfo.InvariantCulture, $"RALVALIA.Slides.Doc.{++_count}"));
        }
    }

    private NativeSlidesDocument Adopt(SlidesDocHandle handle, SlidesWorker worker, string? filePath = null)
    {
        // Only a platform that prepares exports hands that behaviour to the document.
        var document = new NativeSlidesDocument(handle, worker, filePath, Forget, _platform as ISlidesExportPreparation);
        lock (_gate)
        {
            _documents.Add(document);
        }
        return document;
    }

    private void Forget(NativeSlidesDocument document)
    {
        lock (_gate)
        {
            _documents.Remove(document);
        }
    }

    private void EnsureLoaded()
    {
        // Held for the whole load so two workers calling at once cannot both load the library or
        // register two bridges.
        lock (_gate)
        {
            // _loaded is tri-state: null means not tried yet, true means loaded and registered,
            // false means a failed attempt whose reason is kept. A failure is final; every later
            // call throws the same reason without retrying the load.
            if (_loaded is true)
            {
                return;
            }
            if (_loaded is false)
            {
                throw new SlidesUnavailableException(_reason);
            }
            if (!SlidesNativeCore.TryLoad(_libraryDirectory, ref _reason))
            {
                _loaded = false;
                throw new SlidesUnavailableException(_reason);
            }
            // The bridge is created only after the library loads, and is kept only if Register
            // succeeds; on failure it is disposed and cleared so PlatformCalls and
            // LastPlatformError read as if no bridge existed.
            _bridge = new SlidesPlatformBridge(new SlidesPlatformAdapter(_platform));
            try
            {
                _bridge.Register();
            }
            catch (SlidesNativeException exception)
            {
                _bridge.Dispose();
                _bridge = null;
                _reason = exception.Message;
                _loaded = false;
                throw new SlidesUnavailableException(_reason, exception);
            }
            _loaded = true;
        }
    }

    private Task<T> Stateless<TRequest, T>(string fn, TRequest request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest> requestInfo, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> resultInfo, CancellationToken cancellationToken)
        where T : class
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(request, requestInfo);
        return OnCoreWorker(() =>
        {
            var answer = Translate(() => SlidesNativeCore.Call(null, fn, body));
            try
            {
                // A JSON null answer is treated like unreadable JSON, so callers never receive a
                // null result.
                return JsonSerializer.Deserialize(answer, resultInfo) ?? throw new JsonException("empty answer");
            }
            catch (JsonException exception)
            {
                // Only JSON errors become an internal error; mapped slides errors from Translate
                // pass through unchanged.
                throw new SlidesInternalException($"{fn} answered something this app cannot read: {exception.Message}", -7, fn);
            }
        }, cancellationToken);
    }

    private Task<T> OnCoreWorker<T>(Func<T> work, CancellationToken cancellationToken)
    {
        SlidesWorker worker;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The core worker is created lazily on the first stateless call and shared by every
            // later one, so these calls run one after another in order.
            worker = _worker ??= new SlidesWorker("RALVALIA.Slides.Core");
        }
        // Loading the library counts as work for the core worker, like every other first call.
        return worker.Run(() =>
        {
            EnsureLoaded();
            return work();
        }, cancellationToken);
    }

    /// <summary>Runs a native call and turns a native failure into the mapped slides error.</summary>
    private static T Translate<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (SlidesNativeException exception)
        {
            // Only SlidesNativeException is mapped; any other exception passes through as it is.
            throw SlidesErrors.From(exception);
        }
    }

    public void Dispose()
    {
        NativeSlidesDocument[] open;
        lock (_gate)
        {
            // A second Dispose returns here, so the documents, bridge and worker are each disposed
            // at most once by this method.
            if (_disposed)
            {
                return;
            }
            // Set before the snapshot so NewDocumentWorker and OnCoreWorker refuse new work; an
            // open already past NewDocumentWorker can still Adopt afterwards and will not be in
            // this snapshot.
            _disposed = true;
            open = _documents.ToArray();
        }
        // The open documents shut down in parallel, for at most ten seconds, before the bridge and the core worker go.
        _ = Task.WaitAll(open.Select(document => document.DisposeAsync().AsTask()).ToArray(), TimeSpan.FromSeconds(10));
        _bridge?.Dispose();
        _worker?.Dispose();
    }
}
