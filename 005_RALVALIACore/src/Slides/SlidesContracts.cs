/*
 * Declares the slide services the core calls out to: PDF export and import, a recent-decks list
 * with a change event, and preparation before PPTX export. It also covers platform text measuring,
 * image lookup and rasterizing, plus the slide error codes.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides
{
    public interface IPdfExport
    {
        Task<PdfExportReport> ExportAsync(ISlidesDocument document, string path, PdfExportOptions options = null,
            CancellationToken cancellationToken = default);
    }

    public interface IPdfImport
    {
        Task<PdfPagesRequest> ReadAsync(string path, PdfImportOptions options = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads from bytes already in memory, and fileName comes with them since there is no path.
        /// </summary>
        Task<PdfPagesRequest> ReadAsync(ReadOnlyMemory<byte> pdf, string fileName, PdfImportOptions options = null,
            CancellationToken cancellationToken = default);
    }

    public interface IRecentDecks
    {
        int Limit { get; }
        Task<IReadOnlyList<RecentDeck>> ListAsync(CancellationToken cancellationToken = default);
        Task RememberAsync(string path, ReadOnlyMemory<byte> thumbnailPng = default,
            CancellationToken cancellationToken = default);
        Task ForgetAsync(string path, CancellationToken cancellationToken = default);
        Task ClearAsync(CancellationToken cancellationToken = default);
        event EventHandler Changed;
    }

    public interface ISlidesExportPreparation
    {
        /// <summary>
        /// Returns an IDisposable that the caller owns and must dispose when the export ends.
        /// </summary>
        Task<IDisposable> PrepareForPptxExportAsync(ISlidesDocument document, CancellationToken cancellationToken);
    }

    public interface ISlidesPlatform
    {
        MeasureTextResult MeasureText(MeasureTextRequest request);
        ImageInfoResult ImageInfo(ImageInfoRequest request);
        byte[] Rasterize(RasterizeRequest request);
    }

    /// <summary>
    /// Members take implicit values from 0 upward, so Unknown is also the default, and inserting a
    /// member shifts every later value.
    /// </summary>
    public enum SlidesErrorCode
    {
        Unknown,
        UnsupportedFormat,
        /// <summary>
        /// KeynoteGuideRequired shares this value, so the two names can't both be case labels in
        /// one switch, and ToString gives one name for both.
        /// </summary>
        KeynoteExportRequired,
        InvalidDocument,
        UnsafeArchive,
        PdfNeedsHost,
        NoPlatform,
        Io,
        NotFound,
        NotImplemented,
        UnknownFunction,
        BadRequest,
        Refused,
        // The codes the core sends and callers branch on, by their wire names.
        Conflict,
        InvalidCommand,
        InvalidArgument,
        InvalidInput,
        InvalidValue,
        InvalidPatch,
        InvalidSelection,
        InvalidTargetData,
        SelectionChanged,
        TargetMissing,
        TargetKindConflict,
        OutOfRange,
        RangeInvalid,
        Validation,
        Unsupported,
        UnsupportedOperation,
        UnsupportedFeature,
        OperationFailed,
        EmptyDocument,
        ClipboardInvalid,
        FileNotWritable,
        WriteFailure,
        PdfTooLarge,
        PdfInvalid,
        Bridge,
        /// <summary>The same refusal as <see cref="KeynoteExportRequired"/>: its message is the export guide.</summary>
        KeynoteGuideRequired = KeynoteExportRequired,
    }
}
