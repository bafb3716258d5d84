/*
 * Data records for table requests on a slide: each names a table and its slide by string ids and
 * carries an expected revision, while the apply request's optional inputs stay null until set.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TableApplyRequest
{
    public string Id { get; set; } = "";
    public string SlideId { get; set; } = "";
    public long ExpectedRevision { get; set; }
    public string Operation { get; set; } = "";
    public TableRangeValue? Range { get; set; }
    public int? Row { get; set; }
    public int? Column { get; set; }
    public int? Index { get; set; }
    public int? Count { get; set; }
    public TableTextValue? Text { get; set; }
    /// <summary>
    /// Record equality compares these list properties by reference, not by their elements.
    /// </summary>
    public List<List<TableTextValue>>? Cells { get; set; }
    public TableClipboardValue? Clipboard { get; set; }
    public List<double>? Sizes { get; set; }
    public TableCellFormatValue? Format { get; set; }
    public TableStyleValue? Style { get; set; }
}

public sealed record TablePreviewRequest
{
    public string Id { get; set; } = "";
    public string SlideId { get; set; } = "";
    public long ExpectedRevision { get; set; }
    /// <summary>
    /// Style and Range here start as new instances, so unlike the apply request's inputs they are
    /// not null by default.
    /// </summary>
    public TableStyleValue Style { get; set; } = new();
}

public sealed record TableCopyRequest
{
    public string Id { get; set; } = "";
    public string SlideId { get; set; } = "";
    public long ExpectedRevision { get; set; }
    public TableRangeValue Range { get; set; } = new();
}
