/*
 * Eleven problem rows an import can show, with Unmapped as the last.
 */
namespace RALVALIA.Core.Library;

public enum ImportProblemRow
{
    NoTextLayer,
    NoSpeakerNotes,
    TooLarge,
    UnknownFormat,
    LockedPdf,
    NotDownloaded,
    PagesExport,
    ReadError,
    SourceChanged,
    NoText,
    Unmapped,
}
