using System.Threading;

namespace RALVALIA.App.Platform;

/// <summary>
/// The UI thread's synchronization context: every callback posted through it hands an exception
/// it throws to <c>onException</c> before the exception goes on.
/// </summary>
internal sealed class GuardedSynchronizationContext(SynchronizationContext inner, Action<Exception> onException)
    : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) =>
        inner.Post(s => Guard(d, s), state);

    public override void Send(SendOrPostCallback d, object? state) =>
        inner.Send(s => Guard(d, s), state);

    public override SynchronizationContext CreateCopy() => new GuardedSynchronizationContext(inner.CreateCopy(), onException);

    private void Guard(SendOrPostCallback d, object? state)
    {
        try
        {
            d(state);
        }
        catch (Exception exception)
        {
            onException(exception);
            throw;
        }
    }
}
