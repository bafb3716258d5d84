/*
 * Ties one annotation session to every ink surface and recorded frame that shows it. The session
 * calls back through PrepareFrameAsync, Invalidated and Cleared, and each callback fans out to the
 * currently registered inputs or frames. Both lists are guarded by one lock, because registration
 * and session callbacks can overlap.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Annotation;
using RALVALIA.Slides.Rendering.Annotation;

namespace RALVALIA.App.Slides.Annotation;

/// <summary>
/// The annotation session of one show over the deck's native model, and the ink surfaces and
/// recorded frames that draw it: prepared text, invalidation and clearing reach each of them.
/// </summary>
internal sealed class AnnotationWorkspaceBinding : IDisposable
{
    /// <summary>
    /// Guards _inputs and _frames together.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<AnnotationInputSurface> _inputs = [];
    private readonly List<AnnotatedSlideFrameDecorator> _frames = [];
    private readonly AnnotationSceneGeometryBuilder _scenes = new();

    public AnnotationWorkspaceBinding(ISlidesDocument document)
    {
        Session = new AnnotationSession(new NativeAnnotationModel(document));
        // The session pushes prepared ink and effects through this hook rather than surfaces
        // pulling them.
        Session.PrepareFrameAsync = PrepareFrameAsync;
        Session.Invalidated += OnInvalidated;
        Session.Cleared += OnCleared;
    }

    public AnnotationSession Session { get; }

    public void AttachInput(AnnotationInputSurface input)
    {
        lock (_gate) _inputs.Add(input);
    }

    /// <summary>Ink drawn over a recording's clean frames, until <see cref="ReleaseFrames"/>.</summary>
    public AnnotatedSlideFrameDecorator DecorateFrames(IRecordFrameSource clean, int width, int height)
    {
        var frame = new AnnotatedSlideFrameDecorator(clean, Session);
        frame.Prepare(width, height);
        // Binds the new frame to the epoch current at creation, so it does not start out of step
        // with the session.
        frame.BindEpoch(Session.Epoch);
        lock (_gate) _frames.Add(frame);
        return frame;
    }

    public void ReleaseFrames(AnnotatedSlideFrameDecorator frame)
    {
        lock (_gate) _frames.Remove(frame);
        frame.Dispose();
    }

    /// <summary>Gives the session the geometry of the scene now shown.</summary>
    public void SceneShown(DisplayList list) =>
        _ = Session.UpdateSceneAsync(Session.Epoch, _scenes.Build(list));

    private Task PrepareFrameAsync(AnnotationSlideEpoch epoch, AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect> effects)
    {
        AnnotationInputSurface[] inputs;
        AnnotatedSlideFrameDecorator[] frames;
        // Snapshots under the lock, then calls out unlocked, so a slow PrepareText never blocks
        // attaching or releasing.
        lock (_gate) { inputs = [.. _inputs]; frames = [.. _frames]; }
        foreach (var input in inputs) input.PrepareText(epoch, ink, effects);
        // Frames receive only the epoch's Generation, while inputs receive the whole epoch.
        foreach (var frame in frames) frame.PrepareText(epoch.Generation, ink, effects);
        return Task.CompletedTask;
    }

    private void OnInvalidated(AnnotationSlideEpoch epoch)
    {
        lock (_gate) foreach (var frame in _frames) frame.Invalidate(epoch);
    }

    private void OnCleared(AnnotationSlideEpoch epoch)
    {
        lock (_gate) foreach (var frame in _frames) frame.ClearAnnotations(epoch);
    }

    public void Dispose()
    {
        Session.Invalidated -= OnInvalidated;
        Session.Cleared -= OnCleared;
        // Detached before disposal so no later session callback reaches surfaces being torn down.
        Session.PrepareFrameAsync = null;
        AnnotatedSlideFrameDecorator[] frames;
        // Inputs are only forgotten, not disposed; frames are disposed outside the lock, and the
        // session last.
        lock (_gate) { frames = [.. _frames]; _frames.Clear(); _inputs.Clear(); }
        foreach (var frame in frames) frame.Dispose();
        Session.Dispose();
    }
}
