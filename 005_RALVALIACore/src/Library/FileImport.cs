/*
 * Imports script text from documents on disk. A file's lowercase extension decides whether its
 * bytes are read here under a size cap or whether the engine is handed the full path. It also
 * decides which engine function turns the source into text: RTF and OpenDocument are extracted
 * locally first, and PDFs are read as positioned lines that the engine reflows. Each call goes
 * through `_call` as a JSON request, and its JSON reply is mapped to text or to a
 * `FileImportFailure`. A batch import runs files one after another and groups failures that share
 * a row and sentence into one problem listing every file name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Copy;
using RALVALIA.Core.Script;
using RALVALIA.Engine;
using IO = System.IO;

namespace RALVALIA.Core.Library;

/// <summary>
/// Turns one source document into plain text for the reader.
///
/// It picks the decoder from the file extension and decodes on a background thread. A cloud
/// placeholder is recalled before it is read, and that can take a while. The decoded content is
/// handed to the engine over JSON.
/// </summary>
public sealed class FileImport : IFileImport
{
    /// <summary>The ceiling on a source file's size, in bytes. Checked before any of it is decoded.</summary>
    public const long MaxSourceBytes = 16L * 1024 * 1024;

    /// <summary>
    /// The ceiling on a presentation, in bytes. A deck carries its media inside the package, so the
    /// general 16 MiB cap would refuse ordinary decks.
    /// </summary>
    public const long MaxPresentationSourceBytes = 256L * 1024 * 1024;

    /// <summary>
    /// The three flags are combined into one mask so that `IsPlaceholder` can test for any of them
    /// at once.
    /// </summary>
    private const IO.FileAttributes RecallOnOpen = (IO.FileAttributes)0x40000;
    private const IO.FileAttributes RecallOnDataAccess = (IO.FileAttributes)0x400000;
    private const IO.FileAttributes CloudPlaceholder = RecallOnOpen | RecallOnDataAccess | IO.FileAttributes.Offline;

    private const string LegacyWordReason =
        "this is the older Word format (.doc); open it in Word, save it as .docx and import that file";

    private const string EngineMissingReason = "the import engine could not be started";

    /// <summary>
    /// Together with `CloudPoll`, this allows at most about 40 checks (10 s / 250 ms) before the
    /// file is reported as not downloaded.
    /// </summary>
    private static readonly TimeSpan CloudWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CloudPoll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// These are lowercase and undotted so they compare ordinally against `ExtensionOf`. "doc" and
    /// "pages" are accepted here so that they reach `ReadFile` and get a guidance refusal instead
    /// of an unknown-format row.
    /// </summary>
    private static readonly string[] AcceptedExtensions =
    {
        "docx", "docm", "dotx", "dotm", "doc", "pages", "pdf", "txt", "text", "md", "markdown", "rtf", "odt",
        "pptx", "ppsx", "pptm", "ppsm", "potx",
    };

    /// <summary>
    /// Built once from `AcceptedExtensions`, so the two lists always hold the same formats in the
    /// same order.
    /// </summary>
    private static readonly string[] DottedExtensions = AcceptedExtensions.Select(extension => "." + extension).ToArray();

    /// <summary>
    /// Takes an engine function name and a JSON request and returns the JSON response text.
    /// `TitleOf` and `FromEngine` both depend on it.
    /// </summary>
    private readonly Func<string, string, string> _call;
    /// <summary>
    /// This is null when the test constructor is given no PDF source; `FromPdf` then refuses every
    /// PDF as unreadable.
    /// </summary>
    private readonly IPdfLineSource _pdf;

    /// <summary>The import surface as the reader sees it, decoding through the real engine.</summary>
    public FileImport() : this(NativeTextServices.Call, DefaultPdfSource())
    {
    }

    /// <summary>Test seam: the decoder call and the lightweight PDF metric source can be substituted.</summary>
    public FileImport(Func<string, string, string> call, IPdfLineSource? pdf = null)
    {
        _call = call;
        // The null-forgiving operator only silences the compiler; a null source stays null and is
        // handled in `FromPdf`.
        _pdf = pdf!;
    }

    /// <summary>The extensions the import button may ask for, dotted and lowercase.</summary>
    public IReadOnlyList<string> SupportedExtensions => DottedExtensions;

    /// <summary>The formats named to the user.</summary>
    public string FormatList =>
        "Word, Pages (export first), PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint";

    /// <summary>
    /// Whole megabytes, for the sheet's "PowerPoint files up to N MB" - presentation limit for a
    /// presentation, general limit otherwise.
    /// </summary>
    public static int LimitMegabytes(string extension) =>
        (int)((IsPresentation(extension) ? MaxPresentationSourceBytes : MaxSourceBytes) / 1024 / 1024);

    /// <summary>Whether the import surface takes this file at all; cheap, and decides nothing about its content.</summary>
    public bool Accepts(string path) =>
        AcceptedExtensions.Contains(ExtensionOf(IO.Path.GetFileName(path)), StringComparer.Ordinal);

    /// <summary>
    /// Decodes one file. A missing source, a location refused as unsafe, a body too large to process, a
    /// format this build cannot read and a source that changed while being read are refusals, not
    /// crashes - the caller decides what to say about them.
    /// </summary>
    public Task<FileImportResult> ImportAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() => ReadFile(path, cancellationToken), cancellationToken);

    /// <summary>
    /// Imports several paths. Every accepted path is tried; the ones that fail, and the ones that are
    /// not accepted at all, come back as grouped problems next to the scripts that were imported.
    /// Cancellation is not a failure and is not wrapped.
    /// </summary>
    public async Task<FileImportBatch> ImportManyAsync(
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default)
    {
        // Accepted files are imported one at a time, in input order, so only one decode is running
        // at any moment.
        var imported = new List<ImportedScript>();
        var failures = new List<(string FileName, FileImportFailure Failure)>();
        foreach (var path in paths.Where(Accepts))
        {
            // Checked between files, so cancelling stops the batch before the next file starts
            // instead of recording a failure for it.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await ImportAsync(path, cancellationToken).ConfigureAwait(false);
            if (result.Failure is { } failure)
            {
                // The failure is keyed by the result's file name rather than the full path,
                // because problems are shown to the user by name.
                failures.Add((result.FileName, failure));
                continue;
            }
            imported.Add(new ImportedScript(path, result.Title, result.Content));
        }
        // Unsupported files are appended after all decode failures. A problem row for them is
        // therefore first seen, and listed, after the rows produced by accepted files.
        foreach (var path in paths.Where(candidate => !Accepts(candidate)))
        {
            var name = IO.Path.GetFileName(path);
            // `ExtensionOf` may return an empty string here, for example for "notes". In that case
            // the message and sentence are built with an empty extension, which picks the general
            // size limit where one applies.
            failures.Add((name, Fail(FileImportErrorKind.UnsupportedFormat, ExtensionOf(name))));
        }
        return new FileImportBatch(imported, Group(failures));
    }

    // ----- failure grouping ---------------------------------------------------------------------

    // Attaches each file name to the problem a row and a sentence already describe, in first-seen
    // order, rather than repeating the row per file.
    internal static List<ImportProblem> Group(List<(string FileName, FileImportFailure Failure)> failures)
    {
        var groups = new List<(ImportProblemRow Row, string Sentence, List<string> FileNames)>();
        foreach (var (fileName, failure) in failures)
        {
            // Two failures group together only when both their row and their sentence match
            // ordinally. A row whose sentence embeds a size limit can therefore split, for example
            // "too large" for a deck (256 MB) versus a PDF (16 MB). The scan is linear in the
            // number of groups.
            var index = groups.FindIndex(group =>
                group.Row == failure.Row && string.Equals(group.Sentence, failure.Sentence, StringComparison.Ordinal));
            if (index >= 0)
            {
                groups[index].FileNames.Add(fileName);
                continue;
            }
            // A new group starts with this file, which keeps groups in first-seen order and file
            // names in input order.
            groups.Add((failure.Row, failure.Sentence, new List<string> { fileName }));
        }
        return groups.Select(group => new ImportProblem(group.Row, group.Sentence, group.FileNames)).ToList();
    }

    // ----- failures -----------------------------------------------------------------------------

    internal static FileImportFailure Fail(
        FileImportErrorKind kind,
        string extension,
        string? reason = null,
        bool noSlides = false)
    {
        // The row is computed first because the user-facing sentence is chosen from the row, not
        // from the kind, while the message is chosen from the kind.
        var row = RowOf(kind, extension, noSlides);
        return new FileImportFailure(kind, row, MessageOf(kind, extension, reason), SentenceOf(row, extension));
    }

    /// <summary>
    /// The extension and the `noSlides` flag refine a kind into a row. Empty content from a
    /// presentation means no speaker notes, and a read failure caused by a deck without slides is
    /// shown as having no text. `UnsafeSource` and any unlisted kind fall to `Unmapped`.
    /// </summary>
    private static ImportProblemRow RowOf(FileImportErrorKind kind, string extension, bool noSlides) =>
        kind switch
        {
            FileImportErrorKind.NoExtractableText => ImportProblemRow.NoTextLayer,
            FileImportErrorKind.EmptyContent =>
                IsPresentation(extension) ? ImportProblemRow.NoSpeakerNotes : ImportProblemRow.NoText,
            FileImportErrorKind.SourceTooLarge => ImportProblemRow.TooLarge,
            FileImportErrorKind.UnsupportedFormat => ImportProblemRow.UnknownFormat,
            FileImportErrorKind.LockedPdf => ImportProblemRow.LockedPdf,
            FileImportErrorKind.NotDownloaded => ImportProblemRow.NotDownloaded,
            FileImportErrorKind.PagesExportRequired => ImportProblemRow.PagesExport,
            FileImportErrorKind.SourceChanged => ImportProblemRow.SourceChanged,
            FileImportErrorKind.ReadFailed => noSlides ? ImportProblemRow.NoText : ImportProblemRow.ReadError,
            _ => ImportProblemRow.Unmapped,
        };

    /// <summary>
    /// A null reason becomes an empty string inside the read-failed message. The default arm serves
    /// `PagesExportRequired` and any kind not listed.
    /// </summary>
    private static string MessageOf(FileImportErrorKind kind, string extension, string? reason) =>
        kind switch
        {
            FileImportErrorKind.UnsupportedFormat => MacCopy.ImportUnsupportedFormat,
            FileImportErrorKind.ReadFailed => MacCopy.ImportReadFailed(reason ?? string.Empty),
            FileImportErrorKind.EmptyContent => MacCopy.ImportEmpty,
            FileImportErrorKind.SourceTooLarge => MacCopy.ImportTooLarge(LimitMegabytes(extension)),
            FileImportErrorKind.UnsafeSource => MacCopy.ImportUnsafeSource,
            FileImportErrorKind.SourceChanged => MacCopy.ImportSourceChanged,
            FileImportErrorKind.NoExtractableText => MacCopy.ImportNoText,
            FileImportErrorKind.LockedPdf => MacCopy.ImportLockedPDF,
            FileImportErrorKind.NotDownloaded => MacCopy.ImportNotDownloaded,
            _ => MacCopy.PagesExportGuidance,
        };

    /// <summary>
    /// `TooLarge` states the limit that applies to this extension, so a deck's sentence names 256
    /// MB and a document's names 16 MB.
    /// </summary>
    private static string SentenceOf(ImportProblemRow row, string extension) =>
        row switch
        {
            ImportProblemRow.NoTextLayer => MacCopy.ImportSheetNoTextLayer,
            ImportProblemRow.NoSpeakerNotes => MacCopy.ImportSheetNoSpeakerNotes,
            ImportProblemRow.TooLarge => MacCopy.ImportSheetLargerThan(LimitMegabytes(extension)),
            ImportProblemRow.UnknownFormat => MacCopy.ImportSheetUnknownFormat,
            ImportProblemRow.LockedPdf => MacCopy.ImportSheetLockedPDF,
            ImportProblemRow.NotDownloaded => MacCopy.ImportSheetNotDownloaded,
            ImportProblemRow.PagesExport => MacCopy.PagesExportGuidance,
            ImportProblemRow.ReadError => MacCopy.ImportSheetReadError,
            ImportProblemRow.SourceChanged => MacCopy.ImportSheetSourceChanged,
            ImportProblemRow.NoText => MacCopy.ImportEmpty,
            _ => MacCopy.ImportErrorUnknown,
        };

    // ----- extensions ---------------------------------------------------------------------------

    private static bool IsPresentation(string extension) =>
        extension is "pptx" or "ppsx" or "pptm" or "ppsm" or "potx";

    /// <summary>
    /// Returns the lowercase extension without its dot, or an empty string when there is none.
    /// </summary>
    private static string ExtensionOf(string fileName)
    {
        var extension = IO.Path.GetExtension(fileName);
        // If the extension is the whole name, as with ".txt", the file counts as having no
        // extension. For example, "Draft.DOCX" gives "docx", while ".txt" gives "".
        if (extension.Length != fileName.Length)
        {
            // The invariant culture keeps lowercasing independent of the user's locale, so the
            // ordinal comparisons elsewhere stay stable.
            return CultureInfo.InvariantCulture.TextInfo.ToLower(extension.TrimStart('.'));
        }
        return string.Empty;
    }

    private static PdfPigLineSource DefaultPdfSource() => new PdfPigLineSource();

    // ----- reading ------------------------------------------------------------------------------

    private FileImportResult ReadFile(string path, CancellationToken cancellationToken)
    {
        // Every refusal carries the file name with an empty title and content, and the failure
        // explains why.
        var fileName = IO.Path.GetFileName(path);
        FileImportResult Refused(FileImportFailure failure) =>
            new FileImportResult(fileName, string.Empty, string.Empty, failure);

        var extension = ExtensionOf(fileName);
        // Pages files are refused before any file access, so a cloud placeholder of one is never
        // recalled.
        if (extension == "pages")
        {
            return Refused(Fail(FileImportErrorKind.PagesExportRequired, extension));
        }
        // This step can block for up to `CloudWait` on a background thread while a cloud copy is
        // recalled.
        if (EnsureDownloaded(path, extension, cancellationToken) is { } notDownloaded)
        {
            return Refused(notDownloaded);
        }

        Decoded decoded;
        // There are two routes. Most formats are read by the engine straight from the path, after
        // a size and link preflight. "doc", "rtf", "odt" and "pdf" are loaded into memory here
        // under the size cap.
        if (ReadsByPath(extension))
        {
            var opened = Preflight(path, extension);
            if (opened.Failure is { } refused)
            {
                return Refused(refused);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The engine gets the full path and an empty byte array; `WriteSource` sends only the
            // path whenever one is given.
            decoded = Decode(Array.Empty<byte>(), IO.Path.GetFullPath(path), extension, cancellationToken);
            // Only a successful decode is checked for a change. If the length or last-write time
            // now differs from the preflight snapshot, the text may come from a mix of versions
            // and is discarded.
            if (decoded.Failure is null && !Unchanged(path, opened))
            {
                decoded = new Decoded(null, Fail(FileImportErrorKind.SourceChanged, extension));
            }
        }
        else
        {
            var loaded = ReadBounded(path, extension, cancellationToken);
            if (loaded.Data is not { } data)
            {
                // A load that returns neither data nor a failure is refused as an unsafe source.
                return Refused(loaded.Failure ?? Fail(FileImportErrorKind.UnsafeSource, extension));
            }
            cancellationToken.ThrowIfCancellationRequested();
            decoded = Decode(data, null, extension, cancellationToken);
        }

        if (decoded.Text is not { } text)
        {
            // A decode that returns neither text nor a failure becomes a plain read failure.
            return Refused(decoded.Failure ?? Fail(FileImportErrorKind.ReadFailed, extension));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Text made only of whitespace counts as empty, so a blank document is refused rather than
        // imported.
        if (text.AsSpan().Trim().IsEmpty)
        {
            return Refused(Fail(FileImportErrorKind.EmptyContent, extension));
        }
        return new FileImportResult(fileName, TitleOf(fileName), text, null);
    }

    /// <summary>
    /// Takes the name without its last extension and asks the engine for a limited title, for
    /// example "Keynote.final.pptx" becomes "Keynote.final" before that request.
    /// </summary>
    private string TitleOf(string fileName)
    {
        var extension = IO.Path.GetExtension(fileName);
        // If the extension is the whole name, as with ".docx", the whole name is kept as the stem
        // rather than an empty string.
        var stem = fileName.Length <= extension.Length
            ? fileName
            : fileName.Substring(0, fileName.Length - extension.Length);
        try
        {
            using var response = JsonDocument.Parse(_call("title.limited", TextServices.Request(writer =>
                writer.WriteString("title", Utf16Text.Clean(stem)))));
            // A null title in the response falls back to the stem. A missing "title" property
            // throws `KeyNotFoundException`, which is caught below.
            return response.RootElement.GetProperty("title").GetString() ?? stem;
        }
        catch (Exception exception) when (exception is TextServiceException
                                              or DllNotFoundException
                                              or EntryPointNotFoundException
                                              or BadImageFormatException
                                              or JsonException
                                              or KeyNotFoundException
                                              or InvalidOperationException)
        {
            // Any listed engine or JSON failure falls back to the stem, so a title problem never
            // fails an import whose text decoded.
            return stem;
        }
    }

    private static bool IsPlaceholder(string path)
    {
        try
        {
            // Any one of the recall or offline flags is enough to treat the file as not present
            // locally.
            return (IO.File.GetAttributes(path) & CloudPlaceholder) != 0;
        }
        catch (Exception exception) when (exception is IO.IOException or UnauthorizedAccessException)
        {
            // If the attributes cannot be read, the file is treated as local, and the read that
            // follows reports its own error.
            return false;
        }
    }

    // Touching the first byte asks the cloud provider to recall the file; the read itself is not
    // waited on, only the placeholder state is polled.
    private static FileImportFailure? EnsureDownloaded(string path, string extension, CancellationToken cancellationToken)
    {
        if (!IsPlaceholder(path))
        {
            return null;
        }
        // The recall read is started without the import's token, so cancelling the import does not
        // stop a recall already requested. Its IO errors are ignored because only the attribute
        // polling decides the outcome.
        _ = Task.Run(() =>
        {
            try
            {
                using var stream = IO.File.OpenRead(path);
                stream.ReadByte();
            }
            catch (Exception exception) when (exception is IO.IOException or UnauthorizedAccessException)
            {
            }
        }, CancellationToken.None);

        var started = Stopwatch.GetTimestamp();
        // The loop sleeps before each check, so even a fast recall waits at least one poll
        // interval. Cancellation is checked each round and throws instead of returning a failure.
        while (Stopwatch.GetElapsedTime(started) < CloudWait)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Thread.Sleep(CloudPoll);
            if (!IsPlaceholder(path))
            {
                return null;
            }
        }
        // The file is still a placeholder after `CloudWait`, so the import is refused as not
        // downloaded.
        return Fail(FileImportErrorKind.NotDownloaded, extension);
    }

    /// <summary>
    /// Loads the whole file into memory, refusing it if it is too large, a link or a directory, or
    /// if it changes while being read.
    /// </summary>
    private static Loaded ReadBounded(string path, string extension, CancellationToken cancellationToken)
    {
        var limit = IsPresentation(extension) ? MaxPresentationSourceBytes : MaxSourceBytes;
        try
        {
            // The checks run in a fixed order: directory, missing, link, then size. A directory
            // and a link are refused as unsafe, while a missing file is a read failure.
            if (IO.Directory.Exists(path))
            {
                return new Loaded(null, Fail(FileImportErrorKind.UnsafeSource, extension));
            }
            var info = new IO.FileInfo(path);
            if (!info.Exists)
            {
                return new Loaded(null, Fail(FileImportErrorKind.ReadFailed, extension, "open failed"));
            }
            if (info.LinkTarget != null)
            {
                return new Loaded(null, Fail(FileImportErrorKind.UnsafeSource, extension));
            }
            if (info.Length > limit)
            {
                return new Loaded(null, Fail(FileImportErrorKind.SourceTooLarge, extension));
            }

            var length = info.Length;
            var writeUtc = info.LastWriteTimeUtc;
            // The buffer is presized to the file's length; the cap keeps that length well within
            // `int`.
            using var buffer = new IO.MemoryStream((int)Math.Min(length, int.MaxValue));
            // Other processes may still write to or delete the file while it is read. Any change
            // is therefore caught afterwards by comparing the file's state, not by locking it.
            using (var stream = new IO.FileStream(
                       path,
                       IO.FileMode.Open,
                       IO.FileAccess.Read,
                       IO.FileShare.Read | IO.FileShare.Write | IO.FileShare.Delete,
                       1,
                       IO.FileOptions.SequentialScan))
            {
                var chunk = new byte[64 * 1024];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The cap is enforced again while reading, because the file can grow after the
                    // size check. A 16 MiB limit stops the read as soon as the next chunk would
                    // pass it.
                    if (buffer.Length + read > limit)
                    {
                        return new Loaded(null, Fail(FileImportErrorKind.SourceTooLarge, extension));
                    }
                    buffer.Write(chunk, 0, read);
                }
            }

            info.Refresh();
            // The length, last-write time and byte count must all match the state seen before
            // reading, or the bytes may mix two versions.
            if (!info.Exists || info.Length != length || info.LastWriteTimeUtc != writeUtc || buffer.Length != length)
            {
                return new Loaded(null, Fail(FileImportErrorKind.SourceChanged, extension));
            }
            return new Loaded(buffer.ToArray(), null);
        }
        catch (Exception exception) when (exception is IO.IOException or UnauthorizedAccessException)
        {
            return new Loaded(null, Fail(FileImportErrorKind.ReadFailed, extension, "open failed"));
        }
    }

    /// <summary>
    /// "doc" is loaded as bytes too, even though `Decode` then refuses it with the legacy-format
    /// reason.
    /// </summary>
    private static bool ReadsByPath(string extension) =>
        !(extension is "doc" or "rtf" or "odt" or "pdf");

    /// <summary>
    /// Runs the same directory, missing-file, link and size checks as `ReadBounded` without reading
    /// any content. On success, it keeps the length and last-write time for `Unchanged`.
    /// </summary>
    private static Opened Preflight(string path, string extension)
    {
        var limit = IsPresentation(extension) ? MaxPresentationSourceBytes : MaxSourceBytes;
        try
        {
            if (IO.Directory.Exists(path))
            {
                return new Opened(0, default, Fail(FileImportErrorKind.UnsafeSource, extension));
            }
            var info = new IO.FileInfo(path);
            if (!info.Exists)
            {
                return new Opened(0, default, Fail(FileImportErrorKind.ReadFailed, extension, "open failed"));
            }
            if (info.LinkTarget != null)
            {
                return new Opened(0, default, Fail(FileImportErrorKind.UnsafeSource, extension));
            }
            if (info.Length > limit)
            {
                return new Opened(0, default, Fail(FileImportErrorKind.SourceTooLarge, extension));
            }
            return new Opened(info.Length, info.LastWriteTimeUtc, null);
        }
        catch (Exception exception) when (exception is IO.IOException or UnauthorizedAccessException)
        {
            return new Opened(0, default, Fail(FileImportErrorKind.ReadFailed, extension, "open failed"));
        }
    }

    /// <summary>
    /// If the file can no longer be inspected, the result is false, so the import reports a changed
    /// source.
    /// </summary>
    private static bool Unchanged(string path, Opened opened)
    {
        try
        {
            var info = new IO.FileInfo(path);
            return info.Exists && info.Length == opened.Length && info.LastWriteTimeUtc == opened.WriteUtc;
        }
        catch (Exception exception) when (exception is IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ----- decoding -----------------------------------------------------------------------------

    private static void WriteSource(Utf8JsonWriter writer, byte[] data, string? path)
    {
        // A path takes precedence and the bytes are ignored. Path-routed formats pass an empty
        // array, and byte-routed formats pass a null path.
        if (path != null)
        {
            writer.WriteString("path", Utf16Text.Clean(path));
            return;
        }
        writer.WriteBase64String("base64", data);
    }

    /// <summary>
    /// Each extension picks an engine function. Word variants and decks are decoded by the engine,
    /// "doc" is refused, RTF and OpenDocument are extracted locally, and PDFs go through line
    /// reflow. Markdown and any other extension, such as "txt", use the plain decoder with the
    /// markdown flag set accordingly.
    /// </summary>
    private Decoded Decode(byte[] data, string? path, string extension, CancellationToken cancellationToken)
    {
        switch (extension)
        {
            case "docx":
            case "docm":
            case "dotx":
            case "dotm":
                return FromEngine("import.docx", TextServices.Request(writer => WriteSource(writer, data, path)), extension);
            case "doc":
                return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, LegacyWordReason));
            case "rtf":
                return FromPlainText(() => RtfText.Extract(data), extension, "the RTF text could not be read");
            case "odt":
                return FromPlainText(() => OdtText.Extract(data), extension, "the OpenDocument text could not be read");
            case "pdf":
                return FromPdf(data, extension, cancellationToken);
            case "pptx":
            case "ppsx":
            case "pptm":
            case "ppsm":
            case "potx":
                return FromEngine("import.pptx", TextServices.Request(writer => WriteSource(writer, data, path)), extension);
            case "md":
            case "markdown":
                return FromEngine("import.plain", TextServices.Request(writer =>
                {
                    WriteSource(writer, data, path);
                    writer.WriteBoolean("markdown", true);
                }), extension);
            default:
                return FromEngine("import.plain", TextServices.Request(writer =>
                {
                    WriteSource(writer, data, path);
                    writer.WriteBoolean("markdown", false);
                }), extension);
        }
    }

    /// <summary>
    /// Only the listed extraction exceptions become a read failure carrying the given reason; any
    /// other exception propagates to the caller. Extracted text is then split into paragraphs by
    /// the engine.
    /// </summary>
    private Decoded FromPlainText(Func<string> read, string extension, string failure)
    {
        string text;
        try
        {
            text = read();
        }
        catch (Exception exception) when (exception is IO.InvalidDataException
                                              or System.Xml.XmlException
                                              or IO.IOException
                                              or ArgumentException)
        {
            return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, failure));
        }
        return FromEngine("import.paragraphs", TextServices.Request(writer =>
            writer.WriteString("text", Utf16Text.Clean(text))), extension);
    }

    private Decoded FromPdf(byte[] data, string extension, CancellationToken cancellationToken)
    {
        if (_pdf == null)
        {
            return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, MacCopy.ImportUnreadablePDF));
        }
        var read = _pdf.Read(data, cancellationToken);
        if (read.Status == PdfReadStatus.Unreadable)
        {
            return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, MacCopy.ImportUnreadablePDF));
        }
        if (read.Status == PdfReadStatus.Locked)
        {
            return new Decoded(null, Fail(FileImportErrorKind.LockedPdf, extension));
        }
        // Pages without lines are dropped, so a PDF with a blank first page uses its second page
        // for the "page" geometry below.
        var pages = read.Pages.Where(page => page.Lines.Count > 0).ToList();
        if (pages.Count == 0)
        {
            // Reached when the file has no text layer at all, for example a scanned PDF.
            return new Decoded(null, Fail(FileImportErrorKind.NoExtractableText, extension));
        }
        cancellationToken.ThrowIfCancellationRequested();

        var request = TextServices.Request(writer =>
        {
            var first = pages[0];
            writer.WriteStartObject("page");
            writer.WriteNumber("x", first.X);
            writer.WriteNumber("y", first.Y);
            writer.WriteNumber("w", first.Width);
            writer.WriteNumber("h", first.Height);
            writer.WriteEndObject();
            writer.WriteStartArray("pages");
            foreach (var page in pages)
            {
                writer.WriteStartArray();
                foreach (var line in page.Lines)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("x", line.X);
                    writer.WriteNumber("y", line.Y);
                    writer.WriteNumber("w", line.Width);
                    writer.WriteNumber("h", line.Height);
                    writer.WriteNumber("fw", line.FirstWordWidth);
                    // Each line sends its box, the width of its first word and its cleaned text,
                    // in page order.
                    writer.WriteString("text", Utf16Text.Clean(line.Text));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        });

        var decoded = FromEngine("import.pdf_reflow", request, extension);
        // A successful reflow that produced empty text is reported as having no extractable text,
        // rather than falling through to the empty-content refusal in `ReadFile`.
        if (decoded.Failure is null && string.IsNullOrEmpty(decoded.Text))
        {
            return new Decoded(null, Fail(FileImportErrorKind.NoExtractableText, extension));
        }
        return decoded;
    }

    /// <summary>
    /// Works in two stages. A failed call is reported as the engine not starting. A reply is then
    /// read either as an "error" code, with an optional "message", or as a "text" property.
    /// </summary>
    private Decoded FromEngine(string fn, string request, string extension)
    {
        string response;
        try
        {
            response = _call(fn, request);
        }
        catch (Exception exception) when (exception is TextServiceException
                                              or DllNotFoundException
                                              or EntryPointNotFoundException
                                              or BadImageFormatException)
        {
            return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, EngineMissingReason));
        }

        try
        {
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                var message = root.TryGetProperty("message", out var detail) && detail.ValueKind == JsonValueKind.String
                    ? detail.GetString()
                    : null;
                // Known error codes map to their own kinds. "noSlides" becomes a read failure
                // flagged so that its row reads as no text, and unknown codes become read failures
                // that carry the engine's message.
                return error.GetString() switch
                {
                    "noExtractableText" => new Decoded(null, Fail(FileImportErrorKind.NoExtractableText, extension)),
                    "noSlides" => new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, message, noSlides: true)),
                    "sourceTooLarge" => new Decoded(null, Fail(FileImportErrorKind.SourceTooLarge, extension)),
                    "unsafeSource" => new Decoded(null, Fail(FileImportErrorKind.UnsafeSource, extension)),
                    "sourceChanged" => new Decoded(null, Fail(FileImportErrorKind.SourceChanged, extension)),
                    _ => new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, message)),
                };
            }
            // A null "text" value becomes an empty string, which `ReadFile` then refuses as empty
            // content. A missing or non-string "text" throws and is caught below.
            return new Decoded(root.GetProperty("text").GetString() ?? string.Empty, null);
        }
        catch (Exception exception) when (exception is JsonException
                                              or KeyNotFoundException
                                              or InvalidOperationException)
        {
            return new Decoded(null, Fail(FileImportErrorKind.ReadFailed, extension, EngineMissingReason));
        }
    }

    /// <summary>
    /// Holds either the loaded bytes or the failure that stopped loading.
    /// </summary>
    private readonly record struct Loaded(byte[]? Data, FileImportFailure? Failure);

    private readonly record struct Decoded(string? Text, FileImportFailure? Failure);

    /// <summary>
    /// A snapshot of the file's size and last-write time from the preflight, compared again after
    /// decoding; both values are zero or default when the preflight failed.
    /// </summary>
    private readonly record struct Opened(long Length, DateTime WriteUtc, FileImportFailure? Failure);
}
