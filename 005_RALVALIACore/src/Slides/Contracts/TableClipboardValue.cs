/*
 * Serializable snapshot of copied table cells and their sizes, with merges, cell formats and style
 * kept as raw JSON elements.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record TableClipboardValue
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// System.Text.Json reads and writes this under the name rows rather than Cells.
    /// </summary>
    [JsonPropertyName("rows")]
    public List<List<TableTextValue>> Cells { get; set; } = [];
    public List<double> ColumnWidths { get; set; } = [];
    public List<double> RowHeights { get; set; } = [];
    public List<JsonElement> Merges { get; set; } = [];
    public List<JsonElement> CellFormats { get; set; } = [];
    public JsonElement? Style { get; set; }
    public bool IncludesWholeRows { get; set; }
    public bool IncludesWholeColumns { get; set; }
}
