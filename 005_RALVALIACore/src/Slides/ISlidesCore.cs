using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>The Slides engine's half of the core.</summary>
public interface ISlidesCore : IDisposable
{
    /// <summary>True when the native library is present and every entry point resolved.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Engine details; meaningful only when IsAvailable is true.
    /// </summary>
    Task<SlidesInfo> InfoAsync(CancellationToken cancellationToken = default);

    // -- Ideas and drafts ------------------------------------------------------

    /// <summary>The speaker ideas woven through the talk.</summary>
    Task<TalkIdeasResult> TalkIdeasAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>Rewrites of one paragraph, in the named look.</summary>
    Task<WriterDraftResult> WriterDraftAsync(
        string paragraph, int index, string? look = null, CancellationToken cancellationToken = default);

    /// <summary>The speaking looks the installed collections offer.</summary>
    Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Splits talk text into paragraphs without needing an open deck.
    /// </summary>
    Task<TalkParagraphs> TalkParagraphsAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Previews across the installed collections, not tied to any one deck.
    /// </summary>
    Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default);

    /// <summary>A talk paragraph written as a deck title.</summary>
    Task<ComposerTitlePreview> ComposerTitlePreviewAsync(string talk, CancellationToken cancellationToken = default);

    // -- Opening and building --------------------------------------------------

    /// <summary>A blank deck, ready for the composer.</summary>
    Task<ISlidesDocument> NewAsync(
        NewDeckOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opening may yield no document, since SlidesOpened allows a null document next to its report.
    /// </summary>
    Task<SlidesOpened> OpenAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// PDF opens return the same shape as file opens, import report included.
    /// </summary>
    Task<SlidesOpened> OpenPdfAsync(PdfPagesRequest pages, CancellationToken cancellationToken = default);

    /// <summary>One raw call to the core, for the functions that have no wrapper of their own.</summary>
    Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default);

    // -- Sets ------------------------------------------------------------------

    /// <summary>Every template set the open collection offers.</summary>
    public Task<TemplateSetCatalog> TemplateSetsAsync(
        CancellationToken cancellationToken = default)
        => TemplateSetCalls.ReadAsync(this, "sets.list", cancellationToken);

    /// <summary>Every template set with its own miniature layout previews.</summary>
    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(
        CancellationToken cancellationToken = default)
        => TemplateSetCalls.ReadAsync(this, "sets.previews", cancellationToken);

    /// <summary>Template set previews narrowed by the request.</summary>
    /// <param name="request">The look options and narrowing filter for the miniature slides.</param>
    /// <param name="cancellationToken">Stops waiting for the native core.</param>
    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(
        TemplateSetPreviewRequest request, CancellationToken cancellationToken = default)
        => TemplateSetCalls.PreviewAsync(this, request, cancellationToken);

    /// <summary>Opens a file as a recovery copy.</summary>
    public virtual Task<SlidesOpened> OpenRecoveryCopyAsync(
        string path, CancellationToken cancellationToken = default)
        => Task.FromException<SlidesOpened>(new SlidesException(
            SlidesErrorCode.NotImplemented, "This core cannot open a recovery copy.", "notImplemented",
            SlidesStatus.Rejected, "ralvalia_slides_open", null));
}

/// <summary>A document changed; redraw from the handle rather than asking it now.</summary>
public sealed class SlidesChangedEventArgs : EventArgs
{
    /// <summary>
    /// Raised with the function name and revision so listeners can drop events older than what they
    /// have drawn.
    /// </summary>
    public SlidesChangedEventArgs(string function, long revision)
    {
        // Kept as given; no check is made here that it names a real function.
        Function = function;
        // Taken from the handle after the change, so it matches that document's Revision at that
        // point.
        Revision = revision;
    }
    /// <summary>The function that changed the document.</summary>
    public string Function { get; }

    /// <summary>The handle's revision after the change.</summary>
    public long Revision { get; }
}
