/*
 * Defines the annotation data records (points, bounds, colors, paths, underlayer frames and save
 * results) and two ways to run work at reduced thread priority. Run lowers the calling thread only
 * for "annotation."-prefixed function names and restores it in a finally block, while the scope
 * struct lowers on Enter and restores on Dispose. Both change priority only when it is above
 * BelowNormal.
 */
namespace RALVALIA.Core.Slides.Annotation;

public sealed record AnnotationUnderlayerFrame(string UnderlayerId,
    AnnotationBounds Region,
    RALVALIA.Core.Slides.Contracts.DisplayList DisplayList,
    IReadOnlyList<AnnotationAuthoredUnderlayer>? AuthorizedRegions = null);
public sealed record AnnotationSaveResult(AnnotationSlideEpoch Epoch,
    bool Accepted,
    long Revision,
    IReadOnlyList<string> SavedIds);

// One-shot wrapper used for annotation staging without creating a thread.
internal static class AnnotationNativePriority
{
    public static T Run<T>(string function, Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The prefix test is ordinal and case-sensitive; any other name runs the action directly
        // at the current priority.
        if (!function.StartsWith("annotation.", StringComparison.Ordinal))
        {
            return action();
        }

        var thread = Thread.CurrentThread;
        var previous = thread.Priority;
        // Normal, AboveNormal or Highest gives true; a thread already at BelowNormal or Lowest is
        // left unchanged, so it is never raised.
        var lower = previous > ThreadPriority.BelowNormal;
        try
        {
            if (lower)
            {
                thread.Priority = ThreadPriority.BelowNormal;
            }

            return action();
        }
        finally
        {
            // Because this runs in finally, the priority is restored even when the action throws.
            if (lower)
            {
                thread.Priority = previous;
            }
        }
    }
}

// Scope that lowers the current thread to BelowNormal priority until disposed.
public readonly ref struct AnnotationPriorityScope
{
    private readonly Thread? _thread;
    private readonly ThreadPriority _original;

    private AnnotationPriorityScope(Thread thread)
    {
        _original = thread.Priority;
        // A null thread means nothing to restore, and a default-constructed scope also has a null
        // thread, so its Dispose does nothing.
        _thread = _original > ThreadPriority.BelowNormal ? thread : null;
        if (_thread != null)
        {
            thread.Priority = ThreadPriority.BelowNormal;
        }
    }

    public static AnnotationPriorityScope Enter()
    {
        return new AnnotationPriorityScope(Thread.CurrentThread);
    }

    public void Dispose()
    {
        if (_thread != null)
        {
            _thread.Priority = _original;
        }
    }
}

public readonly record struct AnnotationPoint(double X, double Y, double Pressure = 1, double Time = 0);
public readonly record struct AnnotationBounds(double X, double Y, double Width, double Height);
public record struct AnnotationColor(byte R, byte G, byte B, byte A = 255);
public sealed record AnnotationPath
{
    public AnnotationPath(IReadOnlyList<AnnotationPoint> points, bool closed = false, bool filled = false)
    {
        ArgumentNullException.ThrowIfNull(points);
        // The points are copied into an array, so later changes to the caller's list do not alter
        // the path.
        Points = Array.AsReadOnly(points.ToArray());
        Closed = closed;
        Filled = filled;
    }

    public IReadOnlyList<AnnotationPoint> Points { get; }
    public bool Closed { get; }

    public bool Filled { get; }
}
