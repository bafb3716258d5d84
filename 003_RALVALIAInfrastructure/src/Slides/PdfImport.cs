/*
 * Turns a PDF, given as a file path or in memory, into a PdfPagesRequest holding each page's size,
 * rotation, label, reading-order text, links and, when asked and available, a base64 PNG. Both
 * ReadAsync overloads check the size limit, then run Read on a worker thread. Read opens the
 * document with PdfPig and checks the page count. It then fills each page through ReadPage, which
 * uses ReadWords and LinesOf for text, LinksOf for annotations and PageLabels for printed page
 * numbers. When the first page looks like a wide Beamer slide with a notes screen, every page's
 * words are split into slide text and notes at the horizontal middle.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Tokens;

namespace RALVALIA.Infrastructure.Slides;

public sealed class PdfImport : IPdfImport
{
    /// <summary>
    /// Byte ceiling, 256 MiB, enforced before any parsing, by the file length or by the length of
    /// the memory buffer.
    /// </summary>
    private const long MaxBytes = 256L * 1024 * 1024;
    private const int MaxPages = 2000;
    /// <summary>
    /// Visible width-to-height ratio at or above which a Beamer first page counts as slide plus
    /// notes screen; a page twice as wide as a 4:3 slide gives 8:3, about 2.67, and qualifies.
    /// </summary>
    private const double SecondScreenAspect = 2.5;
    private const string InvalidReason = "The PDF is empty, locked, or exceeds 2,000 pages.";

    /// <summary>
    /// Existence and size are checked inside Task.Run, so a missing or oversized file shows up as a
    /// faulted task rather than a synchronous throw.
    /// </summary>
    public Task<PdfPagesRequest> ReadAsync(string path, PdfImportOptions? options = null, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var file = new FileInfo(path);
            if (!file.Exists) throw new SlidesException(SlidesErrorCode.NotFound, "The file " + file.Name + " was not found.", "notFound", 0, "pdf.import", null);
            if (file.Length > MaxBytes) throw TooBig();
            return Read(File.ReadAllBytes(path), Path.GetFileName(path), options ?? new PdfImportOptions(), cancellationToken);
        }, cancellationToken);

    public Task<PdfPagesRequest> ReadAsync(ReadOnlyMemory<byte> pdf, string fileName, PdfImportOptions? options = null, CancellationToken cancellationToken = default)
    {
        // An oversized buffer yields an already faulted task without copying anything.
        if (pdf.Length > MaxBytes) return Task.FromException<PdfPagesRequest>(TooBig());
        // The bytes are copied before the work is queued, so the caller may reuse or release its
        // buffer as soon as this returns.
        var copy = pdf.ToArray();
        return Task.Run(() => Read(copy, fileName, options ?? new PdfImportOptions(), cancellationToken), cancellationToken);
    }

    private static SlidesException TooBig()
        => new(SlidesErrorCode.PdfTooLarge, "This presentation was rejected: The PDF exceeds 256 MB.", "unsafeArchive", 0, "pdf.import", null);
    private static SlidesException Invalid(string reason)
        => new(SlidesErrorCode.PdfInvalid, "This presentation could not be opened: " + reason, "invalidDocument", 0, "pdf.import", null);

    private static PdfPagesRequest Read(byte[] bytes, string fileName, PdfImportOptions options, CancellationToken cancellationToken)
    {
        PdfDocument document;
        // An encrypted file and the listed parser failures all become the same PdfInvalid error;
        // any other exception type propagates unchanged.
        try { document = PdfDocument.Open(bytes); }
        catch (PdfDocumentEncryptedException) { throw Invalid(InvalidReason); }
        catch (Exception exception) when (exception is PdfDocumentFormatException or InvalidOperationException or ArgumentException or NotSupportedException or IndexOutOfRangeException)
        {
            throw Invalid(InvalidReason);
        }
        using (document)
        {
            // A document with zero pages or more than MaxPages pages is rejected before any page
            // is read.
            if (document.NumberOfPages < 1 || document.NumberOfPages > MaxPages) throw Invalid(InvalidReason);
            var response = new PdfPagesRequest { Title = Path.GetFileNameWithoutExtension(fileName), FileName = fileName, Producer = ProducerOf(document),
                PdfBase64 = options.IncludeOriginalBytes ? Convert.ToBase64String(bytes) : null };
            var first = document.GetPage(1);
            var visible = VisibleSize(first);
            // The Producer string is lowercased by ProducerOf, so this ordinal match on "beamer"
            // ignores the case in the metadata. The decision uses the first page only and applies
            // to every page.
            var secondScreenNotes = response.Producer.Contains("beamer", StringComparison.Ordinal) && first.Rotation.Value % 360 == 0
                && visible.Width / Math.Max(visible.Height, 1d) >= SecondScreenAspect;
            var labels = PageLabels.TryRead(document);
            // When the renderer cannot be opened it is null, so no page gets a PNG, but text and
            // links are still returned.
            var renderer = options.RenderPages ? TryOpenRenderer(bytes) : null;
            try
            {
                // Cancellation is checked once per page, so a cancelled import stops between
                // pages, and the renderer is still disposed by the finally block.
                for (var page = 1; page <= document.NumberOfPages; page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    response.Pages.Add(ReadPage(document.GetPage(page), page - 1, labels, secondScreenNotes, renderer, options));
                }
                return response;
            }
            finally { renderer?.Dispose(); }
        }
    }

    /// <summary>
    /// Index is zero-based, matching the page-label ranges and the renderer. A failure while
    /// rendering only leaves this page's Png null.
    /// </summary>
    private static PdfPageInfo ReadPage(Page page, int index, PageLabels? labels, bool secondScreenNotes,
        WindowsPdfRenderer? renderer, PdfImportOptions? options)
    {
        var box = page.CropBox.Bounds;
        // Rotation is normalised into 0 to 359, so a rotation of -90 becomes (-90 + 360) % 360 =
        // 270.
        var result = new PdfPageInfo { Width = box.Width, Height = box.Height,
            Rotation = (page.Rotation.Value % 360 + 360) % 360, Label = labels?.LabelOf(index) };
        var words = ReadWords(page);
        if (secondScreenNotes)
        {
            // The split point is half of page.Width. Words centred left of it become slide text,
            // and words at or right of it become notes.
            var middle = page.Width / 2d;
            result.Text = LinesOf(words.Where(word => word.VisualCenterX < middle));
            result.Notes = LinesOf(words.Where(word => word.VisualCenterX >= middle));
        }
        else result.Text = LinesOf(words);
        result.Links.AddRange(LinksOf(page));

        if (renderer is not null)
        {
            try
            {
                // A missing or non-positive scale falls back to 2, so a 612 by 792 point page
                // renders at 1224 by 1584 pixels.
                var scale = options?.RenderScale is > 0 ? options.RenderScale : 2d;
                var width = (int)Math.Round(page.Width * scale);
                var height = (int)Math.Round(page.Height * scale);
                result.Png = Convert.ToBase64String(renderer.RenderPng(index, null, width, height));
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException
                or ArgumentException or IOException) { result.Png = null; }
        }
        return result;
    }

    private static string ProducerOf(PdfDocument document)
    {
        // Creator and Producer are joined with a space and lowercased, and whichever is null is
        // skipped. With neither present the result is empty, so the Beamer check fails.
        var information = document.Information;
        var values = new List<string>();
        if (information.Creator is not null) values.Add(information.Creator);
        if (information.Producer is not null) values.Add(information.Producer);
        return string.Join(' ', values).ToLowerInvariant();
    }

    /// <summary>
    /// Rotations of 90 or 270, including negative ones such as -270, whose remainder is -90, swap
    /// the crop-box sides to give the size as displayed.
    /// </summary>
    private static (double Width, double Height) VisibleSize(Page page)
    {
        var box = page.CropBox.Bounds;
        return Math.Abs(page.Rotation.Value % 180) == 90 ? (box.Height, box.Width) : (box.Width, box.Height);
    }

    /// <summary>
    /// Any of the listed platform or load failures yields null, so rendering is skipped rather than
    /// failing the import.
    /// </summary>
    private static WindowsPdfRenderer? TryOpenRenderer(byte[] bytes)
    {
        try { return WindowsPdfRenderer.Open(bytes); }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.Runtime.InteropServices.COMException or ArgumentException or IOException or PlatformNotSupportedException or TypeLoadException) { return null; }
    }

    /// <summary>
    /// Words are kept only when they are non-blank and their bounding-box centre lies within 0 to
    /// Width and 0 to Height. The Y centre is flipped to page.Height - centerY, so 0 is the top
    /// edge, and heights are floored at 1 to keep the line threshold in LinesOf positive.
    /// </summary>
    private static List<PageWord> ReadWords(Page page)
    {
        var words = new List<PageWord>();
        foreach (var word in page.GetWords())
        {
            if (string.IsNullOrWhiteSpace(word.Text)) continue;
            var box = word.BoundingBox;
            var centerX = (box.Left + box.Right) / 2;
            var centerY = (box.Bottom + box.Top) / 2;
            if (centerX is < 0 || centerX > page.Width || centerY is < 0 || centerY > page.Height) continue;
            words.Add(new PageWord(word.Text, centerX, page.Height - centerY, Math.Max(box.Height, 1d)));
        }
        return words;
    }

    private readonly record struct PageWord(string Text, double VisualCenterX, double VisualCenterY, double VisualHeight);

    /// <summary>
    /// Words are sorted top to bottom, then grouped greedily. A word joins the last line when its Y
    /// centre is within 0.75 × half the larger of that line's smallest height and its own height
    /// from the line's average Y. With height 10 the tolerance is 3.75, so centres at 100 and 103
    /// share a line, while 100 and 105 do not. Each line is then ordered left to right and joined
    /// with spaces, and lines are joined with '\n'.
    /// </summary>
    private static string LinesOf(IEnumerable<PageWord> words)
    {
        var ordered = words.OrderBy(word => word.VisualCenterY).ToList();
        var lines = new List<List<PageWord>>();
        foreach (var word in ordered)
        {
            if (lines.Count == 0)
            {
                lines.Add([word]); continue;
            }
            var current = lines[^1];
            var referenceY = current.Average(item => item.VisualCenterY);
            var threshold = 0.5 * Math.Max(current.Min(item => item.VisualHeight), word.VisualHeight);
            if (Math.Abs(word.VisualCenterY - referenceY) <= threshold * 0.75) current.Add(word);
            else lines.Add([word]);
        }

        var builder = new System.Text.StringBuilder();
        foreach (var line in lines)
        {
            if (builder.Length > 0) builder.Append('\n');
            builder.AppendJoin(' ', line.OrderBy(word => word.VisualCenterX).Select(word => word.Text));
        }
        return builder.ToString();
    }

    private sealed class PageLabels
    {
        /// <summary>
        /// Each entry is a zero-based starting page index with its numbering style, prefix and
        /// first number, taken from the Nums arrays of the catalog's PageLabels tree.
        /// </summary>
        private readonly List<(int Page, string Style, string Prefix, int Start)> _ranges = new();
        /// <summary>
        /// Any listed parsing failure, a missing tree or an empty result gives null, and ReadPage
        /// then leaves every Label null. Ranges are sorted by starting page because LabelOf depends
        /// on that order.
        /// </summary>
        public static PageLabels? TryRead(PdfDocument document)
        {
            try
            {
                var scanner = document.Structure.TokenScanner;
                if (!document.Structure.Catalog.CatalogDictionary.TryGet(NameToken.Create("PageLabels"), scanner, out DictionaryToken? tree) || tree is null) return null;
                var result = new PageLabels();
                Collect(tree, scanner, result._ranges, new HashSet<IndirectReference>(), 0);
                if (result._ranges.Count == 0) return null;
                result._ranges.Sort((a, b) => a.Page.CompareTo(b.Page));
                return result;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or NullReferenceException or PdfDocumentFormatException) { return null; }
        }

        /// <summary>
        /// The last range starting at or before pageIndex wins. With ranges (0, "r", start 1) and
        /// (4, "D", start 1), index 2 gives "iii", and index 6 gives 1 + (6 - 4) = "3". Pages
        /// before the first range get pageIndex + 1, and an unknown style yields the prefix alone.
        /// </summary>
        public string LabelOf(int pageIndex)
        {
            (int Page, string Style, string Prefix, int Start)? value = null;
            foreach (var item in _ranges) { if (item.Page > pageIndex) break; value = item; }
            if (value is null) return (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var number = value.Value.Start + (pageIndex - value.Value.Page);
            return value.Value.Prefix + value.Value.Style switch
            {
                "D" => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "R" => Roman(number).ToUpperInvariant(),
                "r" => Roman(number),
                "A" => Alpha(number).ToUpperInvariant(),
                "a" => Alpha(number),
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Entries in Nums are read in pairs of page index and label dictionary, and a trailing odd
        /// element is ignored. Kids are walked recursively. Repeated indirect references are
        /// visited once and depth is capped at 16, so cyclic or deeply nested trees still
        /// terminate.
        /// </summary>
        private static void Collect(DictionaryToken node, UglyToad.PdfPig.Tokenization.Scanner.IPdfTokenScanner scanner,
            List<(int, string, string, int)> ranges, HashSet<IndirectReference> visited, int depth)
        {
            if (depth > 16) return;
            if (node.TryGet(NameToken.Create("Nums"), scanner, out ArrayToken? nums) && nums is not null)
                for (var index = 0; index + 1 < nums.Data.Count; index += 2)
                {
                    if (nums.Data[index] is not NumericToken page) continue;
                    var label = Resolve(nums.Data[index + 1], scanner) as DictionaryToken;
                    var style = label?.TryGet(NameToken.Create("S"), scanner, out NameToken? s) == true && s is not null ? s.Data : "";
                    var prefix = label?.TryGet(NameToken.Create("P"), scanner, out IDataToken<string>? p) == true && p is not null ? p.Data : "";
                    // A missing style or prefix becomes an empty string, and a missing St starts
                    // numbering at 1.
                    var start = label?.TryGet(NameToken.Create("St"), scanner, out NumericToken? st) == true && st is not null ? st.Int : 1;
                    ranges.Add((page.Int, style, prefix, start));
                }
            if (node.TryGet(NameToken.Create("Kids"), scanner, out ArrayToken? kids) && kids is not null)
                foreach (var child in kids.Data)
                    if ((child is not IndirectReferenceToken reference || visited.Add(reference.Data))
                        && Resolve(child, scanner) is DictionaryToken childNode) Collect(childNode, scanner, ranges, visited, depth + 1);
        }

        /// <summary>
        /// An indirect reference is looked up through the scanner; any other token is returned as
        /// it is.
        /// </summary>
        private static UglyToad.PdfPig.Tokens.IToken? Resolve(UglyToad.PdfPig.Tokens.IToken? token, UglyToad.PdfPig.Tokenization.Scanner.IPdfTokenScanner scanner)
            => token is UglyToad.PdfPig.Tokens.IndirectReferenceToken reference ? scanner.Get(reference.Data)?.Data : token;
        private const int MaxLetterNumber = 3999;

        /// <summary>
        /// Below 1 the result is empty, and above 3999 the plain decimal number is returned.
        /// Otherwise the greedy subtraction turns 1994 into m, cm, xc, iv.
        /// </summary>
        private static string Roman(int number)
        {
            if (number < 1) return string.Empty;
            if (number > MaxLetterNumber) return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            (int Value, string Symbol)[] symbols =
            [
                (1000, "m"),(900, "cm"),(500, "d"),(400, "cd"),(100, "c"),(90, "xc"),(50, "l"),(40, "xl"),(10, "x"),(9, "ix"),(5, "v"),(4, "iv"),(1, "i"),
            ];
            var builder = new System.Text.StringBuilder();
            foreach (var (value, symbol) in symbols) while (number >= value) { builder.Append(symbol); number -= value; }
            return builder.ToString();
        }
        /// <summary>
        /// Letters repeat rather than carry over: 1 gives "a", 26 gives "z", and 27 gives (27 - 1)
        /// % 26 = 0, so 'a', repeated (26 / 26) + 1 = 2 times, "aa".
        /// </summary>
        private static string Alpha(int number) => number < 1 ? string.Empty
            : number > MaxLetterNumber ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : new string((char)('a' + ((number - 1) % 26)), ((number - 1) / 26) + 1);
    }

    /// <summary>
    /// Only URI actions with non-blank targets and go-to actions with explicit destinations produce
    /// links, and every other annotation is skipped. The rectangle is reported in the page's own
    /// coordinates, with Y at the bottom edge and not flipped as words are.
    /// </summary>
    private static IEnumerable<PdfLinkInfo> LinksOf(Page page)
    {
        foreach (var annotation in page.GetAnnotations())
        {
            string? target;
            // Destination page numbers are one-based, so a link to page 3 becomes "pdf-page:2",
            // matching the zero-based page indexes used elsewhere.
            if (annotation.Action is UglyToad.PdfPig.Actions.UriAction uri) target = string.IsNullOrWhiteSpace(uri.Uri) ? null : uri.Uri;
            else if (annotation.Action is UglyToad.PdfPig.Actions.AbstractGoToAction go && go.Destination is ExplicitDestination dest) target = FormattableString.Invariant($"pdf-page:{dest.PageNumber - 1}");
            else target = null;
            if (target is null) continue;
            var box = annotation.Rectangle;
            yield return new PdfLinkInfo { X = box.Left, Y = box.Bottom, Width = box.Width, Height = box.Height, Target = target,
                Contents = string.IsNullOrEmpty(annotation.Content) ? null : annotation.Content };
        }
    }
}
