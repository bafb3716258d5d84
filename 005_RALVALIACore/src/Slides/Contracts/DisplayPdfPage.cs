namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// A single rendered page extracted from a PDF and registered as a raster image asset.
/// </summary>
public sealed record DisplayPdfPage
{
    /// <summary>Asset identifier registered in <see cref="RALVALIA.Core.Slides.Dom.SlideDocument.Assets"/>.</summary>
    public string AssetId { get; set; } = "";
    /// <summary>Zero-based page index within the source PDF.</summary>
    public int PageIndex { get; set; }
    /// <summary>Natural size of this page in points (width/height from PDF CropBox). Null if not yet known.</summary>
    public RectValue? CropBox { get; set; }
}
