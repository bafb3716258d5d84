/*
 * Ten kinds of failure a file import can report; UnsupportedFormat is the zero default.
 */
namespace RALVALIA.Core.Library;

public enum FileImportErrorKind
{
    UnsupportedFormat,
    ReadFailed,
    EmptyContent,
    SourceTooLarge,
    UnsafeSource,
    SourceChanged,
    NoExtractableText,
    LockedPdf,
    NotDownloaded,
    PagesExportRequired,
}
