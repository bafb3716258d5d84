/*
 * Immutable annotation data: a mark holds its stroke paths, bounds, style, fade timing and
 * optional text placement, and a render frame groups marks under one slide id and size. Both
 * constructors copy the incoming lists into read-only arrays, so later edits to a caller's list do
 * not reach the record. The elements themselves are not copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.Core.Slides.Annotation
{
    /// <summary>
    /// The mark constructor swaps Quad for a read-only copy, but a geometry built on its own keeps
    /// whatever list it was given.
    /// </summary>
    public sealed record AnnotationTextGeometry(
        IReadOnlyList<AnnotationPoint> Quad,
        double Width,
        double Height,
        double FontSize,
        bool Bold = false);

    public sealed record AnnotationMark
    {
        public AnnotationMark(
            string id,
            AnnotationMarkKind kind,
            IReadOnlyList<AnnotationPath> paths,
            AnnotationBounds bounds,
            AnnotationColor color,
            double width,
            double opacity = 1,
            string? anchorId = null,
            bool pinned = false,
            string? text = null,
            string? stamp = null,
            double liftedAt = 0,
            double fadeDelay = 3,
            double fadeDuration = 0.4,
            AnnotationColor? halo = null,
            double haloWidth = 0,
            AnnotationColor? textColor = null,
            AnnotationTextGeometry? textGeometry = null)
        {
            // Only paths is null-checked here. The remaining arguments are stored as given.
            ArgumentNullException.ThrowIfNull(paths);
            Id = id;
            Kind = kind;
            // Each mark gets its own new array, so the default record equality, which compares
            // Paths by reference, treats two marks built from the same list as unequal.
            Paths = Array.AsReadOnly(paths.ToArray());
            Bounds = bounds;
            Color = color;
            Width = width;
            Opacity = opacity;
            AnchorId = anchorId;
            Pinned = pinned;
            Text = text;
            Stamp = stamp;
            LiftedAt = liftedAt;
            FadeDelay = fadeDelay;
            FadeDuration = fadeDuration;
            Halo = halo;
            HaloWidth = haloWidth;
            TextColor = textColor;
            // A null geometry stays null. Otherwise the with-expression copies the record and
            // replaces only Quad, so a null Quad throws from ToArray.
            TextGeometry = textGeometry is null ? null : textGeometry with
            {
                Quad = Array.AsReadOnly(textGeometry.Quad.ToArray()),
            };
        }

        public string Id { get; }
        public AnnotationMarkKind Kind { get; }
        public IReadOnlyList<AnnotationPath> Paths { get; }
        /// <summary>
        /// Only the first path's points are returned. With two paths, the second is ignored, and
        /// with none an empty array is returned.
        /// </summary>
        public IReadOnlyList<AnnotationPoint> Points => Paths.Count == 0 ? Array.Empty<AnnotationPoint>() : Paths[0].Points;
        public AnnotationBounds Bounds { get; }
        public AnnotationColor Color { get; }
        public double Width { get; }
        public double Opacity { get; }
        public string? AnchorId { get; }
        public bool Pinned { get; }
        public string? Text { get; }
        public string? Stamp { get; }
        public double LiftedAt { get; }
        public double FadeDelay { get; }
        public double FadeDuration { get; }
        public AnnotationColor? Halo { get; }
        public double HaloWidth { get; }
        public AnnotationColor? TextColor { get; }
        public AnnotationTextGeometry? TextGeometry { get; }
    }

    public sealed record AnnotationRenderFrame
    {
        public AnnotationRenderFrame(
            string? slideId,
            double width,
            double height,
            IReadOnlyList<AnnotationMark> marks)
        {
            ArgumentNullException.ThrowIfNull(marks);
            SlideId = slideId;
            Width = width;
            Height = height;
            // This is copied for the same reason as Paths in AnnotationMark.
            Marks = Array.AsReadOnly(marks.ToArray());
        }

        public string? SlideId { get; }
        public double Width { get; }
        public double Height { get; }
        public IReadOnlyList<AnnotationMark> Marks { get; }
    }
}
