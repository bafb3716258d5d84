using RALVALIA.Core.Reading;
using RALVALIA.Core.Session;
using RALVALIA.Presentation;

namespace RALVALIA.App.Shell;

/// <summary>
/// Keeps the reading log of each talk — the script it read and every position it committed —
/// when saving reading logs was on at launch.
/// </summary>
internal sealed class ReadingLogs : IDisposable
{
    private readonly MainViewModel _viewModel;
    private readonly SessionLogWriter _writer;
    private ReadingSession? _session;

    public ReadingLogs(MainViewModel viewModel, string logsFolder)
    {
        _viewModel = viewModel;
        _writer = new SessionLogWriter(logsFolder);
        viewModel.TalkStarted += OnTalkStarted;
        viewModel.TalkClosed += OnTalkClosed;
    }

    public void Dispose()
    {
        _viewModel.TalkStarted -= OnTalkStarted;
        _viewModel.TalkClosed -= OnTalkClosed;
        OnTalkClosed();
    }

    private void OnTalkStarted(ReadingSession session, Guid scriptId, string content)
    {
        OnTalkClosed();
        _session = session;
        // The log names the script by a hash of its text, never by the text itself.
        _writer.Begin(ContentHash.Of(content), session.Progress.WordCount);
        session.CursorApplied += OnCursorApplied;
    }

    private void OnCursorApplied()
    {
        if (_session is { } session) _writer.CursorApplied(session.Progress.Cursor);
    }

    private void OnTalkClosed()
    {
        if (_session is { } session) session.CursorApplied -= OnCursorApplied;
        _session = null;
        _writer.End();
    }
}
