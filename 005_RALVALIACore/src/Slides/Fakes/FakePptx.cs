/*
 * Packs a deck into a zip-based PowerPoint package. Write lays down the content types, the root
 * relationship, the presentation part, one master, one blank layout and one theme coloured from
 * the deck's look. It then writes a slide part per slide from what FakeDisplay.Slide draws for it.
 * Relationship ids come from their position in each Rels call, so the presentation's rId1 is the
 * master, rId2 the theme and slides start at rId3, matching the ids in sldIdLst. Only drawn
 * elements that carry text become shapes; anything else drawn on a slide does not reach the file.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// Writes a deck as a plain PowerPoint package: one slide part per slide with its words as text
/// boxes where they are drawn, on one blank layout, one master and one theme in the deck's look.
/// </summary>
internal static class FakePptx
{
    /// <summary>
    /// The DrawingML, relationships and PresentationML namespaces, declared as the a, r and p
    /// prefixes on each part's root by Namespaces.
    /// </summary>
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    /// <summary>
    /// Package-level namespaces, used only by [Content_Types].xml and the .rels parts.
    /// </summary>
    private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Rels joins this prefix with short names such as "slide" or "theme" to form each
    /// relationship's Type.
    /// </summary>
    private const string OfficeRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    private const string PresentationType = "application/vnd.openxmlformats-officedocument.presentationml.";

    /// <summary>English Metric Units in one slide unit, a pixel at 96 per inch.</summary>
    private const long Emu = 9525;

    /// <summary>
    /// File.Create overwrites any file at path. The archive is flushed when zip is disposed at the
    /// end of the method. Each Part call closes its entry before the next is created, since a
    /// Create-mode archive has only one entry open for writing at a time.
    /// </summary>
    public static void Write(string path, FakeDeckState deck)
    {
        // The look supplies the theme's colours and the background of any slide whose drawing
        // gives no background colour.
        var look = FakeLooks.Find(deck.Look);
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        // count drives the content-type overrides, sldIdLst, the presentation's relationships and
        // the slide loop, so all four list the same slides.
        var count = deck.Slides.Count;
        // The two Defaults cover every .rels and plain .xml part; each PresentationML or theme
        // part also needs its own Override or its type is wrong.
        Part(zip, "[Content_Types].xml", new XElement(Types + "Types",
            new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            Override("/ppt/presentation.xml", PresentationType + "presentation.main+xml"),
            Override("/ppt/slideMasters/slideMaster1.xml", PresentationType + "slideMaster+xml"),
            Override("/ppt/slideLayouts/slideLayout1.xml", PresentationType + "slideLayout+xml"),
            Override("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml"),
            Enumerable.Range(1, count).Select(number => Override($"/ppt/slides/slide{number}.xml", PresentationType + "slide+xml"))));
        Part(zip, "_rels/.rels", Rels(("officeDocument", "ppt/presentation.xml")));

        // Master and layout ids start at 2147483648 and slide ids at 256, as PresentationML
        // requires, so slide 1 gets id 256 and rId3. The cast truncates before scaling: a 1280 by
        // 720 deck becomes 12192000 by 6858000 EMU. notesSz is a fixed 7.5 by 10 inches.
        Part(zip, "ppt/presentation.xml", new XElement(P + "presentation", Namespaces(),
            new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", 2147483648), new XAttribute(R + "id", "rId1"))),
            new XElement(P + "sldIdLst", Enumerable.Range(1, count).Select(number =>
                new XElement(P + "sldId", new XAttribute("id", 255 + number), new XAttribute(R + "id", $"rId{number + 2}")))),
            new XElement(P + "sldSz", new XAttribute("cx", (long)deck.Width * Emu), new XAttribute("cy", (long)deck.Height * Emu)),
            new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000))));
        // The order here fixes the ids: master rId1, theme rId2, slide n rId(n+2), which
        // sldMasterIdLst and sldIdLst above rely on.
        Part(zip, "ppt/_rels/presentation.xml.rels", Rels([("slideMaster", "slideMasters/slideMaster1.xml"), ("theme", "theme/theme1.xml"),
            .. Enumerable.Range(1, count).Select(number => ("slide", $"slides/slide{number}.xml"))]));

        // The master has an empty shape tree, maps bg1/tx1/bg2/tx2 to the theme's lt1/dk1/lt2/dk2
        // and passes accents and links through. Its one layout is referenced as rId1.
        Part(zip, "ppt/slideMasters/slideMaster1.xml", new XElement(P + "sldMaster", Namespaces(),
            new XElement(P + "cSld", Tree()),
            new XElement(P + "clrMap", new[] { ("bg1", "lt1"), ("tx1", "dk1"), ("bg2", "lt2"), ("tx2", "dk2"), ("accent1", "accent1"), ("accent2", "accent2"),
                ("accent3", "accent3"), ("accent4", "accent4"), ("accent5", "accent5"), ("accent6", "accent6"), ("hlink", "hlink"), ("folHlink", "folHlink") }
                .Select(pair => new XAttribute(pair.Item1, pair.Item2))),
            new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", 2147483649), new XAttribute(R + "id", "rId1"))),
            new XElement(P + "txStyles", new XElement(P + "titleStyle"), new XElement(P + "bodyStyle"), new XElement(P + "otherStyle"))));
        // The layout is listed first so it is rId1, the id sldLayoutIdLst above points at.
        Part(zip, "ppt/slideMasters/_rels/slideMaster1.xml.rels", Rels(("slideLayout", "../slideLayouts/slideLayout1.xml"), ("theme", "../theme/theme1.xml")));
        // The single blank layout every slide uses; clrMapOvr keeps the master's colour mapping.
        Part(zip, "ppt/slideLayouts/slideLayout1.xml", new XElement(P + "sldLayout", Namespaces(), new XAttribute("type", "blank"), new XAttribute("preserve", 1),
            new XElement(P + "cSld", new XAttribute("name", "Blank"), Tree()),
            new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
        Part(zip, "ppt/slideLayouts/_rels/slideLayout1.xml.rels", Rels(("slideMaster", "../slideMasters/slideMaster1.xml")));
        // Foreground, background and accent fill dk1/dk2, lt1/lt2 and accent1 of the colour
        // scheme.
        Part(zip, "ppt/theme/theme1.xml", Theme(look.Foreground, look.Background, look.Accent));

        // Slide parts are numbered from 1, matching the overrides and relationships written above.
        for (var index = 0; index < count; index++)
        {
            var slide = deck.Slides[index];
            // The slide is drawn as the display would draw it, so text frames, runs and background
            // in the file follow that drawing.
            var drawn = FakeDisplay.Slide(slide, deck.Width, deck.Height, deck.Look ?? "", 0, 1);
            // Shape ids start at 2 because id 1 belongs to the shape tree's group. The first text
            // element, id 2, is named "Title" in TextBox.
            var shapes = drawn.Elements.Where(element => element.Text is not null).Select((element, order) => TextBox(element, order + 2));
            // A hidden slide gets show="0"; for a shown slide the null is dropped by XElement, so
            // no attribute is written.
            Part(zip, $"ppt/slides/slide{index + 1}.xml", new XElement(P + "sld", Namespaces(), slide.Hidden ? new XAttribute("show", 0) : null,
                new XElement(P + "cSld",
                    new XElement(P + "bg", new XElement(P + "bgPr", Solid(drawn.Background.Color?.Hex ?? look.Background), new XElement(A + "effectLst"))),
                    Tree(shapes)),
                new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
            // Every slide links only to the one layout, as rId1.
            Part(zip, $"ppt/slides/_rels/slide{index + 1}.xml.rels", Rels(("slideLayout", "../slideLayouts/slideLayout1.xml")));
        }
    }

    /// <summary>A drawn text element as a text box at its frame, one paragraph per paragraph.</summary>
    private static XElement TextBox(DisplayElement element, int id) =>
        new(P + "sp",
            new XElement(P + "nvSpPr",
                new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", id == 2 ? "Title" : $"Text {id - 1}")),
                new XElement(P + "cNvSpPr", new XAttribute("txBox", 1)),
                new XElement(P + "nvPr")),
            new XElement(P + "spPr",
                new XElement(A + "xfrm", element.Rotation == 0 ? null : new XAttribute("rot", (long)(element.Rotation * 60000)),
                    new XElement(A + "off", new XAttribute("x", (long)(element.Frame.X * Emu)), new XAttribute("y", (long)(element.Frame.Y * Emu))),
                    new XElement(A + "ext", new XAttribute("cx", (long)(element.Frame.Width * Emu)), new XAttribute("cy", (long)(element.Frame.Height * Emu)))),
                new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))),
            new XElement(P + "txBody",
                new XElement(A + "bodyPr", new XAttribute("wrap", "square"),
                    new XAttribute("anchor", element.Text!.VerticalAlignment switch { "center" => "ctr", "bottom" => "b", _ => "t" })),
                new XElement(A + "lstStyle"),
                element.Text.Paragraphs.Select(paragraph => new XElement(A + "p",
                    new XElement(A + "pPr", new XAttribute("algn", paragraph.Alignment switch { "center" => "ctr", "right" => "r", "justify" => "just", _ => "l" }),
                        paragraph.Bullet is null && paragraph.Numbering is null ? null : new[] { new XAttribute("marL", 457200), new XAttribute("indent", -457200) },
                        paragraph.Numbering is not null ? new XElement(A + "buAutoNum", new XAttribute("type", "arabicPeriod"))
                            : paragraph.Bullet is { } bullet ? new XElement(A + "buChar", new XAttribute("char", bullet)) : new XElement(A + "buNone")),
                    paragraph.Runs.Select(run => new XElement(A + "r",
                        // A slide unit is three quarters of a point; sz counts hundredths of a point.
                        new XElement(A + "rPr", new XAttribute("lang", "en-US"), new XAttribute("sz", (int)Math.Round(run.FontSize * 75)),
                            new XAttribute("b", run.Bold ? 1 : 0), new XAttribute("i", run.Italic ? 1 : 0), Solid(run.Color.Hex)),
                        new XElement(A + "t", run.Text)))))));

    /// <summary>A shape tree holding the given shapes.</summary>
    private static XElement Tree(IEnumerable<XElement>? shapes = null) =>
        new(P + "spTree",
            new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")),
                new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
            new XElement(P + "grpSpPr", new XElement(A + "xfrm",
                new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", 0), new XAttribute("cy", 0)),
                new XElement(A + "chOff", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "chExt", new XAttribute("cx", 0), new XAttribute("cy", 0)))),
            shapes);

    /// <summary>The theme PowerPoint requires, its dark, light and first accent colours the look's.</summary>
    private static XElement Theme(string foreground, string background, string accent)
    {
        // A scheme colour slot holding one sRGB value.
        XElement Colour(string name, string hex) => new(A + name, new XElement(A + "srgbClr", new XAttribute("val", hex)));
        // Only the Latin typeface is set; the East Asian and complex-script faces are written
        // empty.
        XElement Font(string name, string typeface) => new(A + name, new XElement(A + "latin", new XAttribute("typeface", typeface)),
            new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
        // style is called three times so each list gets three separate elements.
        XElement Three(string name, Func<XElement> style) => new(A + name, style(), style(), style());
        // phClr lets each fill or line take whatever colour the shape that uses the style asks
        // for.
        XElement Scheme() => new(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
        // Only dk1, lt1, dk2, lt2 and accent1 follow the look; the other accents and the link
        // colours are the same in every package.
        return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute("name", "RALVALIA"),
            new XElement(A + "themeElements",
                new XElement(A + "clrScheme", new XAttribute("name", "RALVALIA"),
                    Colour("dk1", foreground), Colour("lt1", background), Colour("dk2", foreground), Colour("lt2", background),
                    Colour("accent1", accent), Colour("accent2", "4472C4"), Colour("accent3", "A5A5A5"), Colour("accent4", "FFC000"),
                    Colour("accent5", "5B9BD5"), Colour("accent6", "70AD47"), Colour("hlink", "0563C1"), Colour("folHlink", "954F72")),
                new XElement(A + "fontScheme", new XAttribute("name", "RALVALIA"), Font("majorFont", "Helvetica Neue"), Font("minorFont", "Helvetica Neue")),
                new XElement(A + "fmtScheme", new XAttribute("name", "RALVALIA"),
                    Three("fillStyleLst", Scheme),
                    Three("lnStyleLst", () => new XElement(A + "ln", new XAttribute("w", 6350), Scheme())),
                    Three("effectStyleLst", () => new XElement(A + "effectStyle", new XElement(A + "effectLst"))),
                    Three("bgFillStyleLst", Scheme))));
    }

    /// <summary>
    /// A solid fill of one six-digit RRGGBB value, used for slide backgrounds and text runs.
    /// </summary>
    private static XElement Solid(string hex) => new(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", hex)));

    /// <summary>
    /// Declares one part's content type by its absolute name in the package.
    /// </summary>
    private static XElement Override(string part, string type) =>
        new(Types + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type));

    /// <summary>
    /// Ids are positional, rId1 for the first link and so on, so callers must list links in the
    /// order the parts that reference them expect.
    /// </summary>
    private static XElement Rels(params (string Type, string Target)[] links) =>
        new(Relationships + "Relationships", links.Select((link, index) => new XElement(Relationships + "Relationship",
            new XAttribute("Id", $"rId{index + 1}"), new XAttribute("Type", OfficeRelationship + link.Type), new XAttribute("Target", link.Target))));

    /// <summary>
    /// A new array is built on each call, so each root gets its own attributes.
    /// </summary>
    private static XAttribute[] Namespaces() =>
        [new(XNamespace.Xmlns + "a", A), new(XNamespace.Xmlns + "r", R), new(XNamespace.Xmlns + "p", P)];

    /// <summary>
    /// The document is saved with a UTF-8, standalone declaration. Disposing the stream closes the
    /// entry before Write opens the next one.
    /// </summary>
    private static void Part(ZipArchive zip, string name, XElement root)
    {
        using var stream = zip.CreateEntry(name).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
    }
}
