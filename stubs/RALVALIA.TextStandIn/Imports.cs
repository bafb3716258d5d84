// Stands in for the native engine's import decoders (behind ralvalia_text_call): plain text and Markdown,
// Word (.docx) text and PowerPoint (.pptx) speaker notes read with System.IO.Compression and XML, the
// paragraphs of RTF and OpenDocument text, and PDF lines reflowed into paragraphs.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RALVALIA.TextStandIn;

/// <summary>A decoded text, or the error code and message FileImport reads for a file that cannot be read.</summary>
internal readonly record struct Decoded(string? Text, string? Error = null, string? Message = null);

internal static class Imports
{
    /// <summary>The largest XML part of a document unpacked, so a crafted archive cannot fill the memory.</summary>
    private const long MaxPartBytes = 64L * 1024 * 1024;

    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Slides = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace Drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace Relation = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";

    private sealed class PartTooLarge : Exception;

    /// <summary>A text file: its encoding from a byte-order mark, else UTF-8 when valid, else Windows-1252.</summary>
    internal static Decoded Plain(JsonElement request) => Guard("the text could not be read", () =>
    {
        using var stream = Open(request);
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        if (Decode(bytes.ToArray()) is not { } text) return new Decoded(null, "readFailed", "the text encoding is not recognized");
        var lines = Lines(text);
        return new Decoded(request.TryGetProperty("markdown", out var markdown) && markdown.ValueKind == JsonValueKind.True
            ? TextRules.CleanMarkdown(lines) : lines);
    });

    /// <summary>A Word document's paragraphs in order; deleted revisions and field codes are not text.</summary>
    internal static Decoded Docx(JsonElement request) => Guard("the Word document could not be read", () =>
    {
        using var stream = Open(request);
        using var package = new ZipArchive(stream, ZipArchiveMode.Read);
        if (Load(package, "word/document.xml") is not { } document) return new Decoded(null, "readFailed", "the Word document has no text");
        return new Decoded(Join(document.Descendants(Word + "p").Select(paragraph => Text(paragraph, Word + "p", Word + "r", Word + "t",
            [Word + "br", Word + "cr"], Word + "tab"))));
    });

    /// <summary>A deck's speaker notes, slide by slide in the deck's order; hidden slides are not presented.</summary>
    internal static Decoded Pptx(JsonElement request) => Guard("the presentation could not be read", () =>
    {
        using var stream = Open(request);
        using var package = new ZipArchive(stream, ZipArchiveMode.Read);
        if (Load(package, "ppt/presentation.xml") is not { } presentation) return new Decoded(null, "readFailed", "the presentation could not be read");
        var parts = Relationships(package, "ppt/presentation.xml");
        var slides = presentation.Descendants(Slides + "sldId")
            .Select(slide => parts.GetValueOrDefault((string?)slide.Attribute(Relation + "id") ?? "").Part)
            .OfType<string>().ToList();
        if (slides.Count == 0) return new Decoded(null, "noSlides", "the presentation has no slides");

        var notes = new List<string>();
        foreach (var slide in slides)
        {
            if ((string?)Load(package, slide)?.Root?.Attribute("show") is "0" or "false") continue;
            var notesPart = Relationships(package, slide).Values.FirstOrDefault(link => link.Type.EndsWith("/notesSlide", StringComparison.Ordinal)).Part;
            if (notesPart is null || Load(package, notesPart) is not { } page) continue;
            var body = page.Descendants(Slides + "sp")
                .Where(shape => shape.Descendants(Slides + "ph").Any(placeholder => (string?)placeholder.Attribute("type") == "body"));
            notes.AddRange(body.SelectMany(shape => shape.Descendants(Drawing + "p"))
                .Select(paragraph => Text(paragraph, Drawing + "p", Drawing + "r", Drawing + "t", [Drawing + "br"], null)));
        }
        return new Decoded(Join(notes));
    });

    /// <summary>Text from RTF or OpenDocument, one source paragraph a line: each becomes a script paragraph.</summary>
    internal static Decoded Paragraphs(JsonElement request) =>
        new(Join(Lines(request.GetProperty("text").GetString() ?? "").Split('\n')));

    /// <summary>
    /// PDF lines (top-down, PDF coordinates growing upward) reflowed: a line joins the one above when it sits
    /// close below it and its first word would not have fitted at the end of that line; otherwise it starts
    /// a paragraph. Lines in the top or bottom twentieth of the page box (running heads, page numbers) go.
    /// </summary>
    internal static Decoded PdfReflow(JsonElement request)
    {
        var box = request.GetProperty("page");
        double bottom = box.GetProperty("y").GetDouble(), height = box.GetProperty("h").GetDouble();
        var paragraphs = new List<StringBuilder>();
        (double X, double Y, double W, double H, string Text)? above = null;
        var aboveRight = 0.0;
        foreach (var page in request.GetProperty("pages").EnumerateArray())
        {
            var lines = page.EnumerateArray()
                .Select(line => (X: line.GetProperty("x").GetDouble(), Y: line.GetProperty("y").GetDouble(), W: line.GetProperty("w").GetDouble(),
                    H: line.GetProperty("h").GetDouble(), First: line.GetProperty("fw").GetDouble(), Text: (line.GetProperty("text").GetString() ?? "").Trim()))
                .Where(line => line.Text.Length > 0 && line.Y >= bottom + height * 0.05 && line.Y + line.H <= bottom + height * 0.95)
                .ToList();
            if (lines.Count == 0) continue;
            var right = lines.Max(line => line.X + line.W);
            var pageTurn = true;
            foreach (var line in lines)
            {
                var joins = above is { } last
                    && (pageTurn || last.Y - (line.Y + line.H) <= line.H * 0.8)
                    && last.X + last.W + line.H * 0.3 + line.First > aboveRight;
                if (!joins) paragraphs.Add(new StringBuilder(line.Text));
                else if (paragraphs[^1] is var paragraph && paragraph.Length > 1 && paragraph[^1] == '-' && char.IsLetter(paragraph[^2]) && char.IsLower(line.Text[0]))
                    paragraph.Remove(paragraph.Length - 1, 1).Append(line.Text);
                else paragraphs[^1].Append(' ').Append(line.Text);
                above = (line.X, line.Y, line.W, line.H, line.Text);
                aboveRight = right;
                pageTurn = false;
            }
        }
        return new Decoded(Join(paragraphs.Select(paragraph => paragraph.ToString())));
    }

    private static Decoded Guard(string unreadable, Func<Decoded> decode)
    {
        try
        {
            return decode();
        }
        catch (PartTooLarge)
        {
            return new Decoded(null, "sourceTooLarge", "the document is too large");
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
        {
            return new Decoded(null, "readFailed", "open failed");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException or FormatException)
        {
            return new Decoded(null, "readFailed", unreadable);
        }
    }

    /// <summary>The file named by "path", or the bytes sent as "base64".</summary>
    private static Stream Open(JsonElement request) =>
        request.TryGetProperty("path", out var path) && path.GetString() is { } file
            ? new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)
            : new MemoryStream(request.GetProperty("base64").GetBytesFromBase64());

    private static string? Decode(byte[] bytes)
    {
        string text;
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 })) text = Encoding.UTF32.GetString(bytes, 4, bytes.Length - 4);
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        else
        {
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                text = (CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1).GetString(bytes);
            }
        }
        // Text holds no NUL: such bytes are binary, or text in an encoding this decoder does not know.
        return text.Contains('\0') ? null : text;
    }

    /// <summary>One kind of line break, no spaces at line ends, no blank lines at either end.</summary>
    private static string Lines(string text) =>
        string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n')
            .Select(line => line.TrimEnd())).Trim('\n');

    /// <summary>Non-empty paragraphs, trimmed, a blank line between them.</summary>
    private static string Join(IEnumerable<string> paragraphs) =>
        string.Join("\n\n", paragraphs.Select(paragraph => paragraph.Trim()).Where(paragraph => paragraph.Length > 0));

    /// <summary>A paragraph's own runs (not those of a paragraph nested in it, such as a text box).</summary>
    private static string Text(XElement paragraph, XName paragraphName, XName run, XName text, XName[] breaks, XName? tab)
    {
        var content = new StringBuilder();
        foreach (var element in paragraph.Descendants())
        {
            // Text and tabs sit in runs; a line break sits in a run (Word) or in the paragraph itself (slides).
            if ((element.Parent?.Name != run && element.Parent != paragraph) || element.Ancestors(paragraphName).First() != paragraph) continue;
            if (element.Name == text) content.Append(element.Value);
            else if (element.Name == tab) content.Append(' ');
            else if (breaks.Contains(element.Name)) content.Append('\n');
        }
        return content.ToString();
    }

    private static XDocument? Load(ZipArchive package, string part)
    {
        if (package.GetEntry(part) is not { } entry) return null;
        if (entry.Length > MaxPartBytes) throw new PartTooLarge();
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        return XDocument.Load(reader);
    }

    /// <summary>A part's internal relationships by id: their type and the part they point at.</summary>
    private static Dictionary<string, (string Type, string? Part)> Relationships(ZipArchive package, string part)
    {
        var slash = part.LastIndexOf('/');
        var folder = part[..Math.Max(0, slash)];
        var links = new Dictionary<string, (string, string?)>();
        var relationships = Load(package, (slash < 0 ? "" : folder + "/") + "_rels/" + part[(slash + 1)..] + ".rels");
        foreach (var link in relationships?.Root?.Elements(Package + "Relationship") ?? [])
        {
            if ((string?)link.Attribute("TargetMode") == "External" || (string?)link.Attribute("Id") is not { } id) continue;
            links[id] = ((string?)link.Attribute("Type") ?? "", Resolve(folder, (string?)link.Attribute("Target") ?? ""));
        }
        return links;
    }

    private static string Resolve(string folder, string target)
    {
        if (target.StartsWith('/')) return target[1..];
        var path = folder.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var segment in target.Split('/'))
        {
            if (segment == "..") { if (path.Count > 0) path.RemoveAt(path.Count - 1); }
            else if (segment is not ("." or "")) path.Add(segment);
        }
        return string.Join('/', path);
    }
}
