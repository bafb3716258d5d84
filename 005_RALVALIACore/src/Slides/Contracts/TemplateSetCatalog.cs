/*
 * Mutable data records for a template-set catalog, where fields and collections share one
 * id-and-name record and every list starts empty rather than null.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TemplateSetCatalog
{
    public List<TemplateSetInfo> Sets { get; set; } = [];
    public List<TemplateSetField> Fields { get; set; } = [];
    public List<TemplateSetField> Collections { get; set; } = [];
}

public sealed record TemplateSetField
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
