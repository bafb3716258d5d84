using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs one editor operation at a time. With <paramref name="withSnapshot"/> pending typing
    /// and staged drafts are written first, so the action sees the deck as the person sees it
    /// (<paramref name="flushTyping"/> ends the typing burst and writes it even without), then the
    /// action runs, then with <paramref name="refresh"/> the deck is read again. A failure shows on the editor's error line and
    /// reports false, or is thrown to the caller with <paramref name="throwOnFailure"/>.
    /// <paramref name="requireClean"/> refuses to run the action over edits that could not be
    /// written; <paramref name="canRetry"/> asks for a fresh read so the next try starts from the
    /// deck as it is; <paramref name="clearsDraft"/> clears the error line of an earlier failed
    /// try once this one succeeds; <paramref name="withDraft"/> and
    /// <paramref name="retriesDraft"/> take the typing still in open editors into the flush;
    /// <paramref name="protectWorkingFile"/> stops before the action when the document closed.
    /// An operation started from inside another runs within it, without waiting for it.
    /// </summary>
    private async Task<bool> RunAsync(
        Func<Task>? action = null,
        bool withSnapshot = true,
        bool refresh = true,
        bool throwOnFailure = false,
        bool flushTyping = false,
        bool refreshAfterFailure = false,
        CancellationToken cancellationToken = default,
        bool requireClean = false,
        bool canRetry = false,
        bool clearsDraft = false,
        bool retriesDraft = false,
        bool withDraft = false,
        bool protectWorkingFile = true)
    {
        lock (_lifetime)
        {
            if (_disposed || _document.IsDisposed) return false;
            _activeOperations++;
        }
        var entered = false;
        var nested = ReferenceEquals(_running.Value, this);
        try
        {
            if (!nested)
            {
                await _operations.WaitAsync(cancellationToken).ConfigureAwait(true);
                entered = true;
                _running.Value = this;
                SetBusy(true);
            }
            if (withSnapshot || flushTyping)
                await FlushCoreAsync(flushTyping || withDraft || retriesDraft).ConfigureAwait(true);
            if (requireClean && HasPendingEditorEdits)
                throw new SlidesStateException("Your last changes could not be written yet. Try again in a moment.");
            cancellationToken.ThrowIfCancellationRequested();
            if (protectWorkingFile && _document.IsDisposed)
                throw new ObjectDisposedException(nameof(ISlidesDocument));
            if (action is not null) await action().ConfigureAwait(true);
            if (refresh && !_disposed && !_document.IsDisposed)
                await LoadSnapshotAsync().ConfigureAwait(true);
            if (clearsDraft && _recoveryError is not null)
            {
                _recoveryError = null;
                OnPropertyChanged(nameof(HasRecoveryError));
                OnPropertyChanged(nameof(RecoveryError));
            }
            return true;
        }
        catch (Exception exception) when (exception is SlidesException or IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            if (canRetry) _refreshRequested = true;
            if (refreshAfterFailure && (entered || nested) && !_disposed && !_document.IsDisposed)
            {
                try { await LoadSnapshotAsync().ConfigureAwait(true); }
                catch (Exception reload) when (reload is SlidesException or IOException or System.Text.Json.JsonException or ObjectDisposedException) { }
            }
            if (throwOnFailure) throw;
            if (!_disposed && exception is not OperationCanceledException)
            {
                _recoveryError = exception.Message;
                OnPropertyChanged(nameof(HasRecoveryError));
                OnPropertyChanged(nameof(RecoveryError));
            }
            return false;
        }
        finally
        {
            if (entered)
            {
                _running.Value = null;
                SetBusy(false);
                _operations.Release();
            }
            lock (_lifetime)
            {
                _activeOperations--;
                if (_disposed && _activeOperations == 0) DisposeResources();
            }
            if (!nested) QueuePendingRefresh();
        }
    }

    /// <summary>The editor whose operation the current flow runs inside.</summary>
    private static readonly AsyncLocal<SlidesEditorViewModel?> _running = new();

    private sealed partial class CanvasFramesCommitState
    {
        public SlidesEditorViewModel owner;
        public CancellationToken cancellationToken;
        public SlidesCanvasGesture gesture;
        public Dictionary<string, RectValue> committed;
    }
}
