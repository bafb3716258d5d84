using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// PDF page data to be turned into slides: document metadata, the original PDF bytes
/// (base64) and the per-page metadata.
/// </summary>

public sealed record PdfPagesRequest
{
    /// <summary>
    /// Title.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// File name.
    /// </summary>
    public string FileName { get; set; } = "";

    /// <summary>
    /// Producer.
    /// </summary>
    public string Producer { get; set; } = "";

    /// <summary>
    /// PDF bytes encoded as base64.
    /// </summary>
    public string? PdfBase64 { get; set; }

    /// <summary>
    /// Ordered page list. Element index N corresponds to source page N.
    /// </summary>
    public List<PdfPageInfo> Pages { get; set; } = new();
}

/// <summary>
/// Per-page metadata of a PDF page.
/// </summary>

public sealed record PdfPageInfo
{
    /// <summary>
    /// Page width in PDF user space.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Page height in PDF user space.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Crop x in PDF user space.
    /// </summary>
    public double CropX { get; set; }

    /// <summary>
    /// Crop y in PDF user space.
    /// </summary>
    public double CropY { get; set; }

    /// <summary>
    /// Rotation in degrees.
    /// </summary>
    public int Rotation { get; set; }

    /// <summary>
    /// Page label, if any.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Plain text extracted from the page.
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// Optional notes for the page.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Link targets extracted from the page.
    /// </summary>
    public List<PdfLinkInfo> Links { get; set; } = new();

    /// <summary>
    /// Optional pre-rendered page PNG.
    /// </summary>
    public string? Png { get; set; }

    /// <summary>
    /// Optional ink annotation data.
    /// </summary>
    public string? Ink { get; set; }
}

/// <summary>
/// One link target extracted from a PDF page.
/// </summary>

public sealed record PdfLinkInfo
{
    /// <summary>
    /// X in PDF user space.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y in PDF user space.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Width in PDF user space.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Height in PDF user space.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Target URL or page reference.
    /// </summary>
    public string Target { get; set; } = "";

    /// <summary>
    /// Optional link contents/label.
    /// </summary>
    public string? Contents { get; set; }
}

/// <summary>
/// Response shape carrying one stored asset's bytes as base64 with the name and MIME type needed to
/// serve or decode them; the properties default to empty strings, so an unset field serializes as
/// "" rather than null.
/// </summary>
public sealed record AssetBytes
{
    /// <summary>
    /// Asset id.
    /// </summary>
    public string AssetId { get; set; } = "";

    /// <summary>
    /// Asset name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Asset MIME type.
    /// </summary>
    public string MimeType { get; set; } = "";

    /// <summary>
    /// Asset bytes encoded as base64.
    /// </summary>
    public string Bytes { get; set; } = "";
}

/// <summary>
/// Request to fetch one stored asset by id; AssetId defaults to an empty string when the caller
/// omits it.
/// </summary>
public sealed record AssetRequest
{
    /// <summary>
    /// Asset id.
    /// </summary>
    public string AssetId { get; set; } = "";
}

/// <summary>
/// Request to store a new asset; Bytes holds the raw content as base64, so the decoded payload is
/// about three quarters of the string length, e.g. 4 base64 characters carry 3 bytes.
/// </summary>
public sealed record AssetAddRequest
{
    /// <summary>
    /// Asset name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Asset MIME type.
    /// </summary>
    public string MimeType { get; set; } = "";

    /// <summary>
    /// Raw bytes encoded as base64.
    /// </summary>
    public string Bytes { get; set; } = "";
}

/// <summary>
/// Response to an add request, returning only the id assigned to the new asset; that id is what an
/// AssetRequest later sends to fetch the bytes back.
/// </summary>
public sealed record AssetAdded
{
    /// <summary>
    /// Id of the added asset.
    /// </summary>
    public string AssetId { get; set; } = "";
}
