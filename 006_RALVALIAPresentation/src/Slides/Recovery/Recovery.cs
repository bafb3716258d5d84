/*
 * Contracts for recovery copies of slide decks: a status with an error and a check that a copy
 * matches a revision, a store that writes, lists and retires copies per deck, and offer choices
 * and outcomes.
 */
namespace RALVALIA.Presentation.Slides.Recovery;

public interface ISlidesRecoveryStatus
{
    string Error { get; }
    bool CopyIsCurrent(long revision);
    event EventHandler Changed;
}

public interface ISlidesRecoveryStore
{
    string PathFor(string deckId);
    Task WriteAsync(string deckId, Func<string, Task> write, CancellationToken cancellationToken = default);
    IReadOnlyList<SlidesRecoveryCopy> Candidates();
    void Retire(string deckId);
}

public enum SlidesRecoveryChoice
{
    Later,
    Recover,
    Discard,
}

public enum SlidesRecoveryOfferOutcome
{
    NoCopy,
    Later,
    Discarded,
    Recovered,
    Declined,
    Failed,
}
