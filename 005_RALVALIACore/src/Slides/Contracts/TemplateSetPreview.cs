/*
 * Records for requesting a template-set preview by set id and for describing one layout, with its
 * page index, within a set.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TemplateSetPreviewRequest
{
    public string SetId { get; set; } = "";
}

public sealed record TemplateSetLayout
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Layout { get; set; } = "";
    public int PageIndex { get; set; }
}
