/*
 * Describes a movable selection on one slide: the selected ids, each element's frame, overall
 * bounds and locked group ids.
 */
namespace RALVALIA.Core.Slides.Contracts;

using System.Collections.Generic;

public sealed record MovableElement
{
    public string Id { get; set; } = "";
    public RectValue Frame { get; set; } = new();
}

public sealed record SelectionMovable
{
    public string SlideId { get; set; } = "";
    public List<string> Ids { get; set; } = new();
    public List<MovableElement> Elements { get; set; } = new();
    /// <summary>
    /// Bounds has no initializer, unlike the other members, so it keeps RectValue's default until
    /// assigned.
    /// </summary>
    public RectValue Bounds { get; set; }
    public List<string> LockedGroupIds { get; set; } = new();
}
