/*
 * Asks for a text model by its Id, which defaults to empty.
 */
namespace RALVALIA.Core.Slides.Contracts;


public sealed record TextModelRequest
{
    public string Id { get; set; } = "";
}
