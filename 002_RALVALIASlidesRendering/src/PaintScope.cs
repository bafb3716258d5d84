/*
 * Keeps one repaint callback per thread: Enter installs a new one and returns a scope whose
 * Dispose puts the earlier value back. Invoke runs a batch of callbacks and swallows
 * InvalidOperationException and COMException from each one, so one failing callback does not stop
 * the others.
 */
using System.Runtime.InteropServices;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// Holds the current thread's repaint callback.
/// Scopes nest, so disposing one restores the previous callback.
/// </summary>
public static class PaintScope
{
    /// <summary>
    /// ThreadStatic gives each thread its own slot, so a scope entered on one thread is never seen
    /// by another.
    /// </summary>
    [ThreadStatic] private static Action? t_repaint;

    public static bool IsActive => t_repaint is not null;
    public static Action? Current => t_repaint;

    public static IDisposable Enter(Action repaint)
    {
        ArgumentNullException.ThrowIfNull(repaint);
        var scope = new Scope(t_repaint);
        t_repaint = repaint;
        return scope;
    }

    public static void Invoke(IEnumerable<Action> repaints)
    {
        ArgumentNullException.ThrowIfNull(repaints);
        foreach (var repaint in repaints)
        {
            try
            {
                repaint();
            }
            catch (Exception exception) when (exception is InvalidOperationException or COMException)
            {
            }
        }
    }

    private sealed class Scope(Action? previous) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // A second Dispose does nothing, so the older callback is restored only once.
            if (_disposed) return;
            _disposed = true;
            t_repaint = previous;
        }
    }
}
