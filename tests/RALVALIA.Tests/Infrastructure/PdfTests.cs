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
    public async Task BytesThatAreNoPdfAreRefusedAsInvalid()
    {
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

        var report = await new PdfExport(SlideRenderer.Shared.DrawForDocument)
            .ExportAsync(document, path, new PdfExportOptions { IncludeBuilds = false, IncludeScript = notes });

        using var pdf = PdfDocument.Open(path);
        Assert.Equal(report.PageCount, pdf.NumberOfPages);
        Assert.Equal(slides, pdf.NumberOfPages);
        Assert.Equal(notes ? 612 : (await document.DeckSummaryAsync()).Width, pdf.GetPage(1).Width, 1);
        Assert.False(File.Exists(path + ".export.tmp"));
    }
}
