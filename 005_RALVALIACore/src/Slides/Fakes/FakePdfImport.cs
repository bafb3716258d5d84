/*
 * Stands in for PDF import and export. Import ignores the file's bytes and options and returns
 * three 960 by 540 pages named after the file. Export waits for TalkFlushAsync, reads the deck
 * summary and writes a minimal PDF: a catalog as object 1, a page tree as object 2, and one empty
 * page object per counted slide, numbered from 3.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>Returns three synthetic pages for any input.</summary>
public sealed class FakePdfImport : IPdfImport
{
    /// <inheritdoc />
    public Task<PdfPagesRequest> ReadAsync(string path, PdfImportOptions? options = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Pages(Path.GetFileNameWithoutExtension(path), Path.GetFileName(path)));

    /// <inheritdoc />
    public Task<PdfPagesRequest> ReadAsync(ReadOnlyMemory<byte> pdf, string fileName, PdfImportOptions? options = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Pages(Path.GetFileNameWithoutExtension(fileName), fileName));

    /// <summary>
    /// Page labels are "1" to "3" in invariant culture, and each page's text embeds the title.
    /// </summary>
    private static PdfPagesRequest Pages(string title, string fileName)
    {
        var result = new PdfPagesRequest { Title = title, FileName = fileName, Producer = "fake" };
        for (var page = 1; page <= 3; page++)
            result.Pages.Add(new PdfPageInfo
            {
                Width = 960, Height = 540, Label = page.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Text = $"Page {page} of {title}. Some words to say."
            });
        return result;
    }
}

/// <summary>Writes a minimal hand-built PDF with one empty page per exported slide.</summary>
public sealed class FakePdfExport : IPdfExport
{
    /// <inheritdoc />
    public async Task<PdfExportReport> ExportAsync(ISlidesDocument document, string path, PdfExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        // TalkFlushAsync is awaited before the summary is read, so the summary is taken only after
        // that call completes.
        await document.TalkFlushAsync(cancellationToken).ConfigureAwait(false);
        var summary = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        // Hidden slides are counted unless IncludeHidden is explicitly false.
        var pages = summary.Slides.Count(slide => (options?.IncludeHidden ?? true) || !slide.Hidden);
        // The directory is taken from the full path, so a bare file name creates the current
        // directory rather than failing on an empty name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Page objects are numbered from 3; three pages give "3 0 R 4 0 R 5 0 R".
        var pageRefs = string.Join(' ', Enumerable.Range(0, pages).Select(i => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{3 + i} 0 R")));
        var content = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[{pageRefs}]/Count {pages}>>endobj\n");
        // The format "0" rounds the deck width and height to whole numbers for each MediaBox.
        for (var i = 0; i < pages; i++)
            content += string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{3 + i} 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 {summary.Width:0} {summary.Height:0}]>>endobj\n");
        await File.WriteAllTextAsync(path, content + "trailer<</Root 1 0 R>>\n%%EOF\n", cancellationToken).ConfigureAwait(false);
        // The report gives the page count and a note that the pages are empty.
        return new PdfExportReport(pages, new[] { "The fake PDF has empty pages." });
    }
}
