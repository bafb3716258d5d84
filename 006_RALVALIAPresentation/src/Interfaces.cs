/*
 * Contracts for a talk's transport, the prompter window, the Pro lock notice and a source of
 * global shortcut view models.
 */
using RALVALIA.Core.Reading;

namespace RALVALIA.Presentation;

public interface ITalkTransport
{
    TalkStage Stage { get; }
    int TransportGeneration { get; }

    void Pause(TalkPauseCause cause);
    void Resume(TalkResumeCause cause);
    void CancelOpening();
    void Stop();
    void PlayPause();
}

public interface IPrompterPresenter
{
    /// <summary>
    /// Open is handed a closed callback alongside the reading session for the prompter it shows.
    /// </summary>
    void Open(ReadingSession session, Action closed);

    void BringForward();

    void Close();

    Task<bool> CountdownAsync(int seconds);

    bool RequestStop();

    void ShowStopHint(string line);
}

public interface IProWorkLockPresenter
{
    void ShowLocked(RALVALIA.Core.Licensing.ProWorkDoor door, ProWorkPlace place, string title, string message);
}

public interface IShortcutHost
{
    GlobalShortcutsViewModel CreateViewModel();
}
