/*
 * Declares the async contracts for annotating slides: entering a slide; committing, clearing,
 * undoing and erasing marks; timed snapshots; playful effects; saving marks into the slide. Other
 * contracts build display lists for the audience, for previews and for underlayers. Most calls
 * take an AnnotationSlideEpoch and most return an AnnotationModelSnapshot, while overlay frames
 * are handed over through a callback.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Annotation
{
    public enum AnnotationMarkKind
    {
        Raw,
        Line,
        Ellipse,
        Rectangle,
        Arrow,
        Tick,
        Cross,
        Highlight,
        StickyNote,
        Stamp,
    }

    public enum AnnotationPointerEffect { None, Laser, Spotlight, Magnifier }

    public enum AnnotationUnderlayerMode { Scratch, Tear }

    public interface IAnnotationAudienceModel
    {
        Task<DisplayList> AudienceDisplayListAsync(AnnotationSlideEpoch epoch, int? buildStep = null,
            CancellationToken cancellationToken = default);

        Task<DisplayList> PreviewDisplayListAsync(AnnotationSlideEpoch sourceEpoch, string targetSlideId,
            int? buildStep = null, CancellationToken cancellationToken = default);

        Task<AnnotationUnderlayerFrame> UnderlayerDisplayListAsync(AnnotationSlideEpoch epoch, string underlayerId,
            CancellationToken cancellationToken = default);
    }

    public interface IAnnotationAuthoringModel
    {
        Task<AnnotationModelSnapshot> SetUnderlaysAsync(AnnotationSlideEpoch epoch,
            IReadOnlyList<AnnotationAuthoredUnderlayer> underlays, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Erases within a circle of the given radius around (x, y) on the epoch's slide.
    /// </summary>
    public interface IAnnotationEraseModel
    {
        Task<AnnotationModelSnapshot> EraseAsync(AnnotationSlideEpoch epoch, double x, double y, double radius,
            CancellationToken cancellationToken = default);
    }

    public interface IAnnotationFrameSource
    {
        /// <summary>
        /// The frame goes to reader instead of being returned; the bool tells whether a frame was
        /// read.
        /// </summary>
        bool TryReadFrame(Action<AnnotationOverlayFrame> reader);
    }

    /// <summary>
    /// The other interfaces here stand apart from this one, so a class may offer each extra ability
    /// on its own.
    /// </summary>
    public interface IAnnotationModel
    {
        Task<AnnotationModelSnapshot> EnterAsync(AnnotationSlideEpoch epoch, double width, double height,
            CancellationToken cancellationToken = default);
        Task<AnnotationModelSnapshot> CommitAsync(AnnotationStrokeSubmission stroke,
            CancellationToken cancellationToken = default);
        Task<AnnotationModelSnapshot> ClearAsync(AnnotationSlideEpoch epoch,
            CancellationToken cancellationToken = default);
        Task<AnnotationModelSnapshot> UndoAsync(AnnotationSlideEpoch epoch,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// nowSeconds passes the time in, so a snapshot depends on the caller's clock.
        /// </summary>
        Task<AnnotationModelSnapshot> SnapshotAsync(AnnotationSlideEpoch epoch, double nowSeconds,
            CancellationToken cancellationToken = default);
        Task<AnnotationModelSnapshot> UpdateAnchorsAsync(AnnotationSlideEpoch epoch, double nowSeconds,
            CancellationToken cancellationToken = default);
        Task<AnnotationModelSnapshot> ApplyPlayfulAsync(AnnotationPlayfulRequest request,
            CancellationToken cancellationToken = default);
        Task<AnnotationSaveResult> SaveToSlideAsync(AnnotationSlideEpoch epoch, IReadOnlyList<string> markIds = null,
            CancellationToken cancellationToken = default);
    }

    public interface IAnnotationSceneModel
    {
        Task<AnnotationModelSnapshot> UpdateSceneAsync(AnnotationSlideEpoch epoch, AnnotationSceneGeometry geometry,
            double nowSeconds, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Its SnapshotAsync adds reduceMotion to IAnnotationModel's signature; the differing parameter
    /// lists let one class implement both without a clash.
    /// </summary>
    public interface IAnnotationSnapshotOptionsModel
    {
        Task<AnnotationModelSnapshot> SnapshotAsync(AnnotationSlideEpoch epoch, double nowSeconds, bool reduceMotion,
            CancellationToken cancellationToken = default);
    }
}
