/*
 * Import outcome with a revision number, the ids of new elements (empty by default) and the
 * resulting selection.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record ClipImportResult
{
    public long Revision { get; set; }
    public List<string> NewElementIds { get; set; } = [];
    public SelectionState Selection { get; set; } = new();
}
