/*
 * Record of optional title, look and set id strings, plus a width and height defaulting to 1280 by
 * 720.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record NewDeckOptions
{
    public string? Title { get; set; }
    public string? Look { get; set; }
    public string? SetId { get; set; }
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 720;
}
