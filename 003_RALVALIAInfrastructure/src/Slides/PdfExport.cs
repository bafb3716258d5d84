/*
 * Renders a deck to a PDF with SkiaSharp, in one of two layouts chosen by the options: one page
 * per slide or per build stage, with link annotations, or notes pages that put a scaled slide
 * above its wrapped script. ExportAsync reads the deck summary and drops hidden slides unless
 * asked to keep them. It gathers either click-step counts or script text and passes them to the
 * matching writer, which streams pages into a temporary file beside the target. On success that
 * file replaces the target; the finally block then deletes any leftover temporary file.
 */
using System.Globalization;
using System.Text;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>Writes RALVALIA display lists to PDF files, either as slides with build stages or as speaker notes pages.</summary>
public sealed class PdfExport : IPdfExport
{
    /// <summary>
    /// Called as drawSlide(canvas, list, scale); slide pages pass 1f, notes pages pass the
    /// thumbnail scale.
    /// </summary>
    private readonly SlideDrawer drawSlide;
    /// <summary>
    /// The slide writer checks its full page total up front, while the notes writer checks before
    /// each page because wrapping decides its count.
    /// </summary>
    private const int MaxPages = 20_000;
    /// <summary>
    /// Notes pages are US Letter in PDF points: 612 × 792 is 8.5 × 11 inches.
    /// </summary>
    private const float NotesPageWidth = 612;
    private const float NotesPageHeight = 792;
    /// <summary>
    /// Half an inch on every side of a notes page.
    /// </summary>
    private const float NotesMargin = 36;

    public PdfExport(SlideDrawer drawSlide)
    {
        this.drawSlide = drawSlide;
    }

    /// <inheritdoc />
    public async Task<PdfExportReport> ExportAsync(ISlidesDocument document, string path, PdfExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new PdfExportOptions();
        DeckSummary summary = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        // Keeps deck order; hidden slides stay only when IncludeHidden is set.
        List<SlideSummary> selected = [.. summary.Slides.Where(slide => options.IncludeHidden || !slide.Hidden)];
        // Writing to a sibling file means an existing PDF at path is replaced only once a complete
        // new one exists.
        string temporary = path + ".export.tmp";
        try
        {
            int pages;
            if (!options.IncludeScript)
            {
                // Build counts are fetched only when builds are wanted; ToDictionary throws if the
                // plan repeats a slide id.
                Dictionary<string, int> clickSteps = options.IncludeBuilds ? (await document.PresentPlanAsync(cancellationToken).ConfigureAwait(false)).Slides.ToDictionary(slide => slide.SlideId, slide => slide.ClickSteps, StringComparer.Ordinal) : [];
                pages = await WriteSlidesAsync(document, summary, selected, clickSteps, options.IncludeBuilds, temporary, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Dictionary<string, string> scripts = new(StringComparer.Ordinal);
                // A slide's paragraphs keep their order and are joined with a blank line, which
                // Wrap later turns into a short gap.
                foreach (IGrouping<string, string> group in (await document.TalkProjectionAsync(cancellationToken).ConfigureAwait(false)).Paragraphs.ToLookup(paragraph => paragraph.SlideId, paragraph => paragraph.Text, StringComparer.Ordinal))
                    scripts[group.Key] = string.Join("\n\n", group);
                pages = await WriteNotesAsync(document, summary, selected, scripts, temporary, cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporary, path, overwrite: true);
            return new PdfExportReport(pages, []);
        }
        catch (IOException exception) { throw new SlidesException(SlidesErrorCode.WriteFailure, "File could not be written: The PDF could not be finished.", "writeFailure", 0, "pdf.export", exception); }
        finally
        {
            // Runs after success as well, when the move has already taken the file away;
            // File.Delete does nothing for a missing file.
            File.Delete(temporary);
        }

    }

    private async Task<int> WriteSlidesAsync(ISlidesDocument document, DeckSummary summary, List<SlideSummary> selected, Dictionary<string, int> clickSteps, bool includeBuilds, string temporary, CancellationToken cancellationToken)
    {
        // Uses the same stage formula as the loop below: ClickSteps 3 gives 4 pages (stages 0–3),
        // and 0, a negative count or no entry gives 1.
        if (selected.Sum(slide => includeBuilds && clickSteps.TryGetValue(slide.Id, out int click) ? Math.Max(1, click + 1) : 1) > MaxPages) throw new SlidesException(SlidesErrorCode.UnsafeArchive, "This presentation was rejected: PDF export exceeds 20,000 build-stage pages.", "unsafeArchive", function: "pdf.export");
        // Pages match the deck size, so slides are drawn at scale 1 and element frames map
        // straight to page coordinates.
        float width = (float)summary.Width;
        float height = (float)summary.Height;
        int pages = 0;
        using var file = new SKFileWStream(temporary);
        using var pdf = SKDocument.CreatePdf(file, new SKDocumentPdfMetadata { Title = summary.Title, Creator = "RALVALIA Slides" });
        foreach (SlideSummary slide in selected)
        {
            int steps = includeBuilds && clickSteps.TryGetValue(slide.Id, out int click) ? Math.Max(1, click + 1) : 1;
            for (int step = 0; step < steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A single-page slide passes no build step rather than step 0, so it is rendered
                // in its default state.
                DisplayList list = await document.SlideDisplayListAsync(slide.Id, buildStep: steps <= 1 ? null : step, cancellationToken: cancellationToken).ConfigureAwait(false);
                SKCanvas canvas = pdf.BeginPage(width, height);
                drawSlide(canvas, list, 1f);
                // Links are added after drawing, using the unscaled element frames.
                AddLinks(canvas, list);
                pdf.EndPage();
                pages++;
            }
        }
        // Close finishes the PDF before the using statements dispose the document and stream.
        pdf.Close();
        return pages;
    }

    private async Task<int> WriteNotesAsync(ISlidesDocument document, DeckSummary summary, List<SlideSummary> selected, Dictionary<string, string> scripts, string temporary, CancellationToken cancellationToken)
    {
        float contentWidth = NotesPageWidth - NotesMargin * 2;
        // Fits the slide to the content width and to 45% of the page height. For a 960 × 540 deck
        // this gives min(540/960, 356.4/540) = 0.5625, a 540 × 303.75 thumbnail at x = 36.
        // Math.Max guards against a zero size.
        float scale = (float)Math.Min(contentWidth / Math.Max(1, summary.Width), NotesPageHeight * 0.45 / Math.Max(1, summary.Height));
        float slideWidth = (float)(summary.Width * scale);
        float slideHeight = (float)(summary.Height * scale);
        float slideX = (NotesPageWidth - slideWidth) / 2;
        using var file = new SKFileWStream(temporary);
        using var pdf = SKDocument.CreatePdf(file, new SKDocumentPdfMetadata { Title = summary.Title, Creator = "RALVALIA Slides" });
        using SKTypeface typeface = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 12);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var gray = new SKPaint { Color = SKColors.Gray, IsAntialias = true };
        using var border = new SKPaint { Color = new SKColor(191, 191, 191), IsStroke = true, StrokeWidth = .5f };
        int pageCount = 0;
        for (int slideIndex = 0; slideIndex < selected.Count; slideIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SlideSummary slide = selected[slideIndex];
            DisplayList list = await document.SlideDisplayListAsync(slide.Id, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A slide with no or blank script gets placeholder text, drawn in gray further down.
            string script = scripts.TryGetValue(slide.Id, out string? text) ? text.Trim() : "";
            List<string> lines = Wrap(script.Length == 0 ? "No script for this slide." : script, font, contentWidth);
            float lineHeight = font.Spacing + 3;
            // Each pass writes one page. The first page of a slide carries the thumbnail and
            // continuation pages carry a header line. offset advances only in the inner loop.
            for (int offset = 0; offset < lines.Count; )
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (pageCount >= MaxPages) throw new SlidesException(SlidesErrorCode.UnsafeArchive, "This presentation was rejected: Notes PDF export exceeds 20,000 pages.", "unsafeArchive", function: "pdf.export");
                bool first = offset == 0;
                SKCanvas canvas = pdf.BeginPage(NotesPageWidth, NotesPageHeight);
                if (first)
                {
                    canvas.Save(); canvas.Translate(slideX, NotesMargin); drawSlide(canvas, list, scale); canvas.Restore();
                    canvas.DrawRect(slideX, NotesMargin, slideWidth, slideHeight, border);
                }
                else canvas.DrawText($"Slide {slideIndex + 1} — script continued", NotesMargin, NotesMargin + font.Size, SKTextAlign.Left, font, ink);
                // Text starts 36 points below the thumbnail, or below the continuation header;
                // adding font.Size moves the first baseline down.
                float y = first ? NotesMargin + slideHeight + 36 + font.Size : NotesMargin + 28 + font.Size;
                int before = offset;
                while (offset < lines.Count)
                {
                    string line = lines[offset];
                    // Empty lines from paragraph breaks advance only 8 points instead of a full
                    // line.
                    float step = line.Length == 0 ? 8 : lineHeight;
                    // Stops before a line would cross the bottom margin; the remaining lines go to
                    // the next page.
                    if (y + step > NotesPageHeight - NotesMargin) break;
                    canvas.DrawText(line, NotesMargin, y, SKTextAlign.Left, font, script.Length == 0 ? gray : ink);
                    y += step;
                    offset++;
                }
                // If not one line fit, offset would never advance and the loop would repeat
                // forever, so the export fails instead.
                if (offset == before) throw new SlidesException(SlidesErrorCode.InvalidDocument, "This presentation could not be opened: The speaker script could not be laid out for PDF export.", "invalidDocument", function: "pdf.export");
                pdf.EndPage();
                pageCount++;
            }
        }
        pdf.Close();
        return pageCount;
    }

    /// <summary>
    /// Greedy wrap by grapheme cluster, so surrogate pairs and combining marks are never split. It
    /// breaks at the last space in the line, and a run without a usable space is broken wherever it
    /// overflows.
    /// </summary>
    internal static List<string> Wrap(string text, SKFont font, float width)
    {
        List<string> output = [];
        foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Whitespace-only paragraphs become empty strings, which the notes writer treats as
            // short gaps.
            if (paragraph.Trim().Length == 0) { output.Add(""); continue; }
            StringBuilder line = new();
            var enumerator = StringInfo.GetTextElementEnumerator(paragraph);
            while (enumerator.MoveNext())
            {
                string element = enumerator.GetTextElement();
                string candidate = line + element;
                // The line.Length check lets a single element wider than width still form its own
                // line instead of stalling.
                if (line.Length > 0 && font.MeasureText(candidate) > width)
                {
                    // A space at index 0 does not count as a break point, so the whole line is
                    // emitted as is.
                    int space = line.ToString().LastIndexOf(' ');
                    if (space > 0)
                    {
                        output.Add(line.ToString(0, space));
                        string retained = line.ToString(space + 1, line.Length - space - 1);
                        // If the word carried over after the space still cannot take the new
                        // element, it gets its own line and the element starts a fresh one.
                        if (retained.Length > 0 && font.MeasureText(retained + element) > width) { output.Add(retained); line.Clear().Append(element); continue; }
                        line.Clear().Append(retained);
                    }
                    else { output.Add(line.ToString()); line.Clear(); }
                }
                // After a break, the element joins the carried-over word or the now empty line.
                line.Append(element);
            }
            if (line.Length > 0) output.Add(line.ToString());
        }
        return output;
    }

    private static void AddLinks(SKCanvas canvas, DisplayList list)
    {
        foreach (DisplayElement element in list.Elements)
        {
            // A new set for each element drops a URL repeated on the element and its runs, giving
            // one annotation per distinct link over the element's whole frame.
            HashSet<string?> links = new(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(element.Hyperlink)) links.Add(element.Hyperlink);
            if (element.Text is not null)
                foreach (DisplayRun run in element.Text.Paragraphs.SelectMany(paragraph => paragraph.Runs))
                    if (!string.IsNullOrEmpty(run.Hyperlink)) links.Add(run.Hyperlink);
            RectValue frame = element.Frame;
            SKRect rect = SKRect.Create((float)frame.X, (float)frame.Y, (float)frame.Width, (float)frame.Height);
            foreach (string? link in links)
            {
                // Only absolute http, https and mailto links get annotations; anything else is
                // skipped without error.
                if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) || (uri.Scheme is not ("http" or "https" or "mailto"))) continue;
                using SKData? annotation = canvas.DrawUrlAnnotation(rect, uri.AbsoluteUri);
            }
        }
    }
}
