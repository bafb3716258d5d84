using Microsoft.UI.Dispatching;
using RALVALIA.App.Platform;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Presentation;

namespace RALVALIA.App;

/// <summary>
/// Joins the pace controller to the talks the home window starts: each talk prepares the
/// script's target, and while it is open the controller takes one look a second with the
/// current remaining-time estimate.
/// </summary>
internal sealed class PaceWiring
{
    private static readonly TimeSpan StepInterval = TimeSpan.FromSeconds(1);

    private readonly MainViewModel _viewModel;
    private readonly PaceController _pace;
    private readonly IPaceEtaSource _eta;
    private readonly DispatcherQueueTimer _steps;

    public PaceWiring(MainViewModel viewModel, PaceController pace, IPaceEtaSource eta, DispatcherQueue queue)
    {
        _viewModel = viewModel;
        _pace = pace;
        _eta = eta;
        _steps = queue.CreateTimer();
        _steps.Interval = StepInterval;
        _steps.IsRepeating = true;
        _steps.Tick += (_, _) => UiDispatch.Run(Step);
        viewModel.TalkStarted += OnTalkStarted;
        viewModel.TalkClosed += OnTalkClosed;
    }

    public void Detach()
    {
        _viewModel.TalkStarted -= OnTalkStarted;
        _viewModel.TalkClosed -= OnTalkClosed;
        _steps.Stop();
    }

    private void OnTalkStarted(ReadingSession session, Guid scriptId, string content)
    {
        _pace.Prepare(scriptId);
        _steps.Start();
    }

    private void OnTalkClosed() => _steps.Stop();

    private void Step()
    {
        var eta = _eta.Current;
        _pace.Step(TalkClock.Uptime(), eta?.P50Remaining, eta?.P90Remaining);
    }
}
