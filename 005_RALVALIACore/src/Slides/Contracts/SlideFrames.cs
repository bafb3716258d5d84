/*
 * Defines a request carrying an optional slide id, and a response describing one slide's id,
 * revision, size, hidden flag and element list, each element with a rectangle, rotation, kind and
 * edit flags.
 */
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Contracts
{
    public sealed record SlideFramesRequest
    {
        /// <summary>
        /// Nullable here, whereas the response's SlideId starts as an empty string.
        /// </summary>
        public string? SlideId { get; set; }
    }

    public sealed record SlideFrameElement
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Starts as a fresh RectValue instead of null.
        /// </summary>
        public RectValue Frame { get; set; } = new();
        public double Rotation { get; set; }
        public string Kind { get; set; } = "";
        public bool Locked { get; set; }
        public string? PlaceholderRole { get; set; }
        public bool Editable { get; set; }
        public bool SupportsInlineText { get; set; }
    }

    public sealed record SlideFrames
    {
        public string SlideId { get; set; } = "";
        public long Revision { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Starts empty; record equality compares this list by reference.
        /// </summary>
        public List<SlideFrameElement> Elements { get; set; } = new();
    }
}
