/*
 * Tests the slide-side file work: PDF import page by page, page labels, SVG sizing, refusal of
 * non-PDF bytes, and PDF export. Input PDFs are built in memory, either with PdfPig's document
 * builder or by hand as raw objects. Exports are read back with PdfDocument to count and measure
 * their pages.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Slides.Rendering;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RALVALIA.Tests.Infrastructure;

public sealed class PdfTests
{
    [Fact]
    public async Task APdfIsImportedPageByPageWithItsText()
    {
        // Two A4 pages each carry one Helvetica line. The import should give one page per source
        // page with the text in order, and take the title from the file name without ".pdf".
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Opening words", 14, new PdfPoint(40, 700), font);
        builder.AddPage(PageSize.A4).AddText("Closing words", 14, new PdfPoint(40, 700), font);

        var pages = await new PdfImport().ReadAsync(builder.Build(), "talk.pdf");

        Assert.Equal("talk", pages.Title);
        Assert.Equal(["Opening words", "Closing words"], pages.Pages.Select(page => page.Text));
        Assert.NotNull(pages.PdfBase64);
    }

    [Fact]
    public async Task APageLabelNodeListedRepeatedlyInItsOwnKidsStillImports()
    {
        // Object 4 is the page-label tree, and its Kids array names object 4 itself four times, so
        // any walk of the tree meets a cycle.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /PageLabels 4 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            "<< /Nums [0 << /S /r >>] /Kids [4 0 R 4 0 R 4 0 R 4 0 R] >>",
        ];
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each object's start is recorded for the xref table. The text is ASCII only, so the
        // character count equals the byte offset.
        for (var index = 0; index < objects.Length; index++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{index + 1} 0 obj\n{objects[index]}\nendobj\n");
        }
        // startxref must give the position of the xref keyword, so that position is taken before
        // the table is appended.
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each xref entry is a 10-digit zero-padded offset, generation 00000 and the in-use flag
        // n.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        // The 20-second WaitAsync turns a label walk that never ends into a test failure instead
        // of a hang.
        var pages = await new PdfImport().ReadAsync(System.Text.Encoding.ASCII.GetBytes(pdf.ToString()), "labels.pdf")
            .WaitAsync(TimeSpan.FromSeconds(20));

        // In /Nums, page index 0 starts a range with style /r, lowercase roman numerals, so the
        // single page is labelled "i".
        Assert.Equal("i", Assert.Single(pages.Pages).Label);
    }

    [Fact]
    public void AnSvgIsSizedByItsWidthNotItsStrokeWidth()
    {
        // The root carries stroke-width="2" ahead of width, so a reader that matched attribute
        // names loosely would take 2 as the width.
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" stroke-width=\"2\" width=\"300\" height=\"150\"></svg>"u8.ToArray();

        var facts = ImageFacts.Read(svg);

        Assert.Equal((300, 150), (facts.Width, facts.Height));
    }

    [Fact]
    public async Task BytesThatAreNoPdfAreRefusedAsInvalid()
    {
        // Bytes that are not a PDF surface as a SlidesException with the PdfInvalid code, not as
        // an exception from the parsing library.
        var refusal = await Assert.ThrowsAsync<SlidesException>(() => new PdfImport().ReadAsync("not a pdf"u8.ToArray(), "x.pdf"));
        Assert.Equal(SlidesErrorCode.PdfInvalid, refusal.Code);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ADeckIsExportedAsSlidesOrNotesPages(bool notes)
    {
        using var folder = new TempFolder();
        using var core = new FakeSlidesCore();
        var document = await core.NewAsync();
        var slides = (await document.DeckSummaryAsync()).Slides.Count;
        var path = Path.Combine(folder.Path, "deck.pdf");

        // Builds are left out, and IncludeScript switches between slide pages and notes pages.
        var report = await new PdfExport(SlideRenderer.Shared.DrawForDocument)
            .ExportAsync(document, path, new PdfExportOptions { IncludeBuilds = false, IncludeScript = notes });

        using var pdf = PdfDocument.Open(path);
        Assert.Equal(report.PageCount, pdf.NumberOfPages);
        Assert.Equal(slides, pdf.NumberOfPages);
        // Notes pages are expected to be 612 points wide, while slide pages take the deck's own
        // width. The comparison allows 1 decimal place.
        Assert.Equal(notes ? 612 : (await document.DeckSummaryAsync()).Width, pdf.GetPage(1).Width, 1);
        // A successful export must leave no ".export.tmp" file beside the target.
        Assert.False(File.Exists(path + ".export.tmp"));
    }
}
