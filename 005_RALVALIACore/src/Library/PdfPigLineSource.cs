using System.Linq;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace RALVALIA.Core.Library
{
    /// <summary>
    /// The concrete PDF source (REQ-IMP-018): extracts ordered text lines with
    /// page crop boxes through PdfPig (pure managed code). Words are
    /// grouped into lines by their vertical position (words on the same line share
    /// an almost identical baseline) and read left to right; lines come back
    /// top-down, the document's reading order.
    /// </summary>
    /// <remarks>
    /// An encrypted document is a distinct outcome, <see cref="PdfReadResult.Protected"/>;
    /// any other unreadable document parses as <see cref="PdfReadResult.NotReadable"/>.
    /// </remarks>
    public sealed class PdfPigLineSource : IPdfLineSource
    {
        /// <summary>
        /// Returns Opened with one page per document page, Protected for an encrypted file, or
        /// NotReadable for a format, state, argument or IO failure; cancellation is not caught and
        /// reaches the caller.
        /// </summary>
        public PdfReadResult Read(byte[] pdf, CancellationToken cancellationToken)
        {
            try
            {
                using var document = PdfDocument.Open(pdf);
                var pages = new List<PdfTextPage>();
                foreach (var page in document.GetPages())
                {
                    // Checked once per page, so cancellation takes effect between pages and never
                    // in the middle of grouping one page.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The crop box bounds, not the media box, are reported with each page, so line
                    // positions share the visible region's coordinate space.
                    var box = page.CropBox.Bounds;
                    pages.Add(new PdfTextPage(box.Left, box.Bottom, box.Width, box.Height, LinesOf(page)));
                }

                return new PdfReadResult(PdfReadStatus.Opened, pages);
            }
            catch (PdfDocumentEncryptedException)
            {
                return PdfReadResult.Protected;
            }
            catch (Exception exception) when (exception is PdfDocumentFormatException or InvalidOperationException
                or ArgumentException or IOException)
            {
                return PdfReadResult.NotReadable;
            }
        }

        /// <summary>Groups one page's words into top-down, left-to-right lines.</summary>
        private static List<PdfTextLine> LinesOf(Page page)
        {
            // Blank words are dropped first so they cannot seed a line; sorting by descending
            // bottom gives top-down order because PDF y grows upward.
            var words = page.GetWords()
                .Where(word => word.Text.Trim().Length > 0)
                .OrderByDescending(word => word.BoundingBox.Bottom)
                .ToList();

            var lines = new List<PdfTextLine>();
            var index = 0;
            while (index < words.Count)
            {
                // Words whose bottom lies within half the first word's height of it join its line.
                var seed = words[index];
                // The floor of 1 keeps a zero-height word from grouping only words at exactly its
                // bottom; a 12-high seed accepts bottoms within 6.
                var tolerance = Math.Max(1, seed.BoundingBox.Height * 0.5);

                var lineWords = new List<Word> { seed };
                index++;
                // Only the seed's bottom is compared, so a slowly drifting baseline cannot chain
                // words into one line; the first word outside tolerance seeds the next line.
                while (index < words.Count && Math.Abs(words[index].BoundingBox.Bottom - seed.BoundingBox.Bottom) <= tolerance)
                {
                    lineWords.Add(words[index]);
                    index++;
                }

                lineWords.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));

                var left = lineWords.Min(word => word.BoundingBox.Left);
                var right = lineWords.Max(word => word.BoundingBox.Right);
                var bottom = lineWords.Min(word => word.BoundingBox.Bottom);
                var top = lineWords.Max(word => word.BoundingBox.Top);
                // The line's vertical extent stands in for its font size, at least 1; with bottom
                // 700 and top 712 it is 12.
                var fontSize = Math.Max(1, top - bottom);

                // Words separated by a gap wider than a quarter of the font size join with a space; closer words join back-to-back.
                var text = new System.Text.StringBuilder(lineWords[0].Text.Trim());
                for (var i = 1; i < lineWords.Count; i++)
                {
                    // With font size 12 a gap above 3 inserts a space, so kerned fragments of one
                    // word join back-to-back.
                    if (lineWords[i].BoundingBox.Left - lineWords[i - 1].BoundingBox.Right > fontSize * 0.25)
                    {
                        text.Append(' ');
                    }

                    text.Append(lineWords[i].Text.Trim());
                }

                // The width of the leftmost word is passed through after the line height.
                lines.Add(new PdfTextLine(left, bottom, right - left, fontSize, lineWords[0].BoundingBox.Width, text.ToString()));
            }

            return lines;
        }
    }
}
