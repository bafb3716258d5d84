/*
 * Names a slide and, optionally, the element ids to move; neither property has a default.
 */
namespace RALVALIA.Core.Slides.Contracts;

using System.Collections.Generic;

public sealed record SelectionMovableRequest
{
    public string SlideId { get; set; }
    public List<string>? Ids { get; set; }
}
