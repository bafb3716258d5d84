using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Setup;


// First-read readiness from the host's prepare task: a clear failure, a quiet
// preparing state or a ready engine — never a timeout of the assistant's own.
public sealed class EngineTaskReadiness : IEngineReadiness
{
    private readonly Task<RALVALIA.Engine.IEngine> _engine;

    public EngineTaskReadiness(IReadingEngine engines, Action<Action> post)
    {
        _engine = engines.Engine;
        // No continuation is needed for a task already finished; Changed then never fires.
        if (_engine.IsCompleted) return;
        // Changed is raised through post, on the poster's thread, not on the thread that completed
        // the task.
        _ = _engine.ContinueWith(_ => post(() => Changed?.Invoke()),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public event Action? Changed;

    /// <summary>
    /// A faulted or cancelled task both read as Failed.
    /// </summary>
    public EngineReadiness State => _engine.IsCompleted
        ? (_engine.IsCompletedSuccessfully ? EngineReadiness.Ready : EngineReadiness.Failed)
        : EngineReadiness.Preparing;
}

// Voice tracking is allowed for the setup assistant wherever the licence
// allows reading.
public sealed class LicenseServicePresence(LicenseService license) : ILicensePresence
{
    public bool AllowsVoiceTracking => license.Status.AllowsReading;
}

// First-read failure copy: the title, the sub line, the primary action and
// whether a quiet read-again is offered.
public sealed record FirstReadFailureView(
    string Title, string Sub, FirstReadFailureAction Primary, bool QuietReadAgain);
