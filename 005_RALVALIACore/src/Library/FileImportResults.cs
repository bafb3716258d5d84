namespace RALVALIA.Core.Library;

/// <summary>One file's import: its title and text, or the failure that refused it.</summary>
public sealed record FileImportResult(string FileName, string Title, string Content, FileImportFailure? Failure);

/// <summary>Why one file was refused: its cause, the sheet row, the message and the sheet sentence.</summary>
public sealed record FileImportFailure(FileImportErrorKind Kind, ImportProblemRow Row, string Message, string Sentence);

/// <summary>A document that was read and becomes one new script.</summary>
public sealed record ImportedScript(string Path, string Title, string Content);

/// <summary>One row of the problem sheet, with the names of the files it covers.</summary>
public sealed record ImportProblem(ImportProblemRow Row, string Sentence, IReadOnlyList<string> FailedNames);

/// <summary>Several files imported together: the scripts read and the grouped problems.</summary>
public sealed record FileImportBatch(IReadOnlyList<ImportedScript> Imported, IReadOnlyList<ImportProblem> Problems);

/// <summary>A PDF's text lines per page, or why it could not be opened.</summary>
public sealed record PdfReadResult(PdfReadStatus Status, IReadOnlyList<PdfTextPage> Pages)
{
    public static readonly PdfReadResult Protected = new(PdfReadStatus.Locked, []);
    public static readonly PdfReadResult NotReadable = new(PdfReadStatus.Unreadable, []);
}

/// <summary>One page: its crop box and its lines, top-down.</summary>
public sealed record PdfTextPage(double X, double Y, double Width, double Height, IReadOnlyList<PdfTextLine> Lines);

/// <summary>One line: its box, the width of its first word, and its text.</summary>
public sealed record PdfTextLine(double X, double Y, double Width, double Height, double FirstWordWidth, string Text);
