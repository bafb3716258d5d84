/*
 * Colour record with double red, green and blue channels; alpha starts at 1 when not set.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record AutoStyleColor
{
    public double Red { get; set; }
    public double Green { get; set; }
    public double Blue { get; set; }
    public double Alpha { get; set; } = 1;
}
