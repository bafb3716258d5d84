/*
 * Holds three gates (feature enabled, consent given, talk running) under one lock and gives out
 * cancellation tokens tied to the current gate state. Each real gate change replaces the
 * generation token source and cancels the old one after leaving the lock, so anything started
 * under the earlier state is aborted; a talk change also replaces a separate talk source.
 * StartAsync dispatches only when every gate allows sending, and FinishAsync checks again after
 * the reply arrives. StartTalkNetworkAsync dispatches only while no talk is running and disposed
 * is false. Dispose cancels both sources, and later gate changes throw.
 */
using System.Threading;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>Per-Talk policy: local gates are primary and process-local, so every gate fails closed.</summary>
public sealed class SmartSlidesAccessPolicy : IDisposable
{
    /// <summary>
    /// Selects which flag Change reads and writes.
    /// </summary>
    private enum GateKind
    {
        Feature,
        Consent,
        Talk
    }

    private readonly object _gate = new();
    /// <summary>
    /// Replaced on every gate change; StartAsync captures the current instance so FinishAsync can
    /// detect a change by reference.
    /// </summary>
    private CancellationTokenSource _generation = new();
    /// <summary>
    /// Replaced only when the talk gate changes, so only talk-bound network calls are cancelled by
    /// it.
    /// </summary>
    private CancellationTokenSource _talkGeneration = new();
    private bool _enabled;
    private bool _consented;
    private bool _talkRunning;
    private bool _disposed;

    public bool FeatureEnabled { get { lock (_gate) return _enabled; } }
    public bool HasConsent { get { lock (_gate) return _consented; } }
    public bool IsTalkRunning { get { lock (_gate) return _talkRunning; } }
    /// <summary>
    /// True only when not disposed, enabled, consented and no talk is running.
    /// </summary>
    public bool CanSend { get { lock (_gate) return BlockedReasonLocked() == SmartSlidesFallback.None; } }

    public void SetFeatureEnabled(bool enabled) => Change(enabled, GateKind.Feature);
    public void SetConsent(bool consented) => Change(consented, GateKind.Consent);
    public void SetTalkRunning(bool running) => Change(running, GateKind.Talk);

    private void Change(bool value, GateKind kind)
    {
        CancellationTokenSource? oldTalk = null;
        CancellationTokenSource old;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Setting a gate to its current value is a no-op, so repeated calls do not cancel
            // in-flight requests.
            if ((kind == GateKind.Feature ? _enabled : kind == GateKind.Consent ? _consented : _talkRunning) == value) return;
            if (kind == GateKind.Feature) _enabled = value;
            else if (kind == GateKind.Consent) _consented = value;
            else _talkRunning = value;
            old = _generation;
            _generation = new CancellationTokenSource();
            if (kind == GateKind.Talk)
            {
                oldTalk = _talkGeneration;
                _talkGeneration = new CancellationTokenSource();
            }
        }
        // Cancel runs registered callbacks synchronously; doing it after releasing _gate keeps
        // those callbacks outside the lock.
        old.Cancel();
        old.Dispose();
        oldTalk?.Cancel();
        oldTalk?.Dispose();
    }

    internal Task<HttpResponseMessage> StartTalkNetworkAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> dispatch, CancellationToken cancel)
    {
        lock (_gate)
        {
            // An already-cancelled task is returned instead of throwing, so callers see one
            // failure shape.
            if (_disposed || _talkRunning) return Task.FromCanceled<HttpResponseMessage>(new CancellationToken(true));
            // FinishTalkNetworkAsync owns and disposes the linked source; the catch disposes it
            // only if dispatch throws before returning a task.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, _talkGeneration.Token);
            try { return FinishTalkNetworkAsync(dispatch(linked.Token), linked); }
            catch { linked.Dispose(); throw; }
        }
    }

    private static async Task<HttpResponseMessage> FinishTalkNetworkAsync(Task<HttpResponseMessage> request, CancellationTokenSource linked)
    {
        using (linked)
        {
            var response = await request.ConfigureAwait(false);
            try
            {
                // Buffers the body with a 16 KiB limit while the talk token is still live.
                await response.Content.LoadIntoBufferAsync(
                    16 * 1024, linked.Token).ConfigureAwait(false);
                // A talk change that lands after buffering still rejects the response, which is
                // then disposed.
                linked.Token.ThrowIfCancellationRequested();
                return response;
            }
            catch { response.Dispose(); throw; }
        }
    }

    internal Task<SmartSlidesReply> StartAsync(Func<CancellationToken, Task<SmartSlidesReply>> dispatch, CancellationToken cancel)
    {
        lock (_gate)
        {
            var blocked = BlockedReasonLocked();
            if (blocked != SmartSlidesFallback.None) return Task.FromResult(SmartSlidesReply.Failed(blocked));
            // A caller token that is already cancelled becomes a Cancelled reply without
            // dispatching.
            if (cancel.IsCancellationRequested) return Task.FromResult(SmartSlidesReply.Failed(SmartSlidesFallback.Cancelled));
            var generation = _generation;
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, generation.Token);
            try { return FinishAsync(dispatch(linked.Token), linked, generation); }
            catch { linked.Dispose(); throw; }
        }
    }

    private async Task<SmartSlidesReply> FinishAsync(Task<SmartSlidesReply> request, CancellationTokenSource linked, CancellationTokenSource generation)
    {
        using (linked)
        {
            var reply = await request.ConfigureAwait(false);
            lock (_gate)
            {
                // The reply is replaced by Cancelled if either token fired, a gate changed
                // meanwhile (new generation), or a gate is now closed.
                return linked.IsCancellationRequested || !ReferenceEquals(generation, _generation) ||
                       BlockedReasonLocked() != SmartSlidesFallback.None
                    ? SmartSlidesReply.Failed(SmartSlidesFallback.Cancelled) : reply;
            }
        }
    }

    private SmartSlidesFallback BlockedReasonLocked()
    {
        // The order fixes which reason wins: disabled and unconsented reports FeatureOff, and
        // disposed also reports FeatureOff.
        if (_disposed || !_enabled) return SmartSlidesFallback.FeatureOff;
        if (!_consented) return SmartSlidesFallback.ConsentRequired;
        return _talkRunning ? SmartSlidesFallback.TalkRunning : SmartSlidesFallback.None;
    }

    public void Dispose()
    {
        CancellationTokenSource generation;
        CancellationTokenSource talk;
        lock (_gate)
        {
            // A second Dispose returns without cancelling or disposing anything again.
            if (_disposed) return;
            _disposed = true;
            generation = _generation;
            talk = _talkGeneration;
        }
        generation.Cancel();
        generation.Dispose();
        talk.Cancel();
        talk.Dispose();
    }
}
