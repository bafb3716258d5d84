/*
 * Offers the first recovery copy the store lists: it opens the copy through the core, asks the
 * user through the ask callback using QuestionFor, and acts on the choice. Recover needs
 * mayReplaceDeck to agree before the opened copy is handed to show. Discard retires the copy in
 * the store, and any other choice is reported as Later. Open and discard failures of the caught
 * types become a Failed result carrying a notice for the user. The opened document is disposed on
 * every path that does not hand it over.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Recovery;

/// <summary>Text of the recovery question and its three buttons. Pure copy; the dialog lives in the shell.</summary>
public sealed record SlidesRecoveryQuestion(
    string Title, string Detail, string RecoverText, string LaterText, string DiscardText);

/// <summary>The opened recovery copy handed over for display.</summary>
public sealed record SlidesRecoveryRestore(
    SlidesOpened Opened, SlidesRecoveryCopy Copy, long Revision);

/// <summary>What the offer did, with an optional notice for the user.</summary>
public sealed record SlidesRecoveryOfferResult(
    SlidesRecoveryOfferOutcome Outcome, string? Notice = null);

public static class SlidesRecoveryOffer
{
    public static SlidesRecoveryQuestion QuestionFor(string deckTitle)
    {
        // Only null is rejected; an empty title still produces a question.
        ArgumentNullException.ThrowIfNull(deckTitle);
        return new SlidesRecoveryQuestion(
            "Recover “" + deckTitle + "”?",
            "RALVALIA kept a recovery copy of this deck and its script. Recover opens a separate unsaved deck, so you can choose where to save it.",
            "Recover", "Later", "Discard Recovery Copy");
    }

    public static string CouldNotOpen(string reason)
        => "The recovery copy could not be opened: " + reason;

    public static string CouldNotDiscard(string reason)
        => "The recovery copy could not be discarded: " + reason;

    public static async Task<SlidesRecoveryOfferResult> RunAsync(ISlidesRecoveryStore store,
        ISlidesCore core, Func<SlidesRecoveryQuestion, Task<SlidesRecoveryChoice>> ask,
        Func<Task<bool>> mayReplaceDeck, Func<SlidesRecoveryRestore, Task> show,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(mayReplaceDeck);
        ArgumentNullException.ThrowIfNull(show);
        SlidesRecoveryCopy copy;
        SlidesOpened opened;
        try
        {
            var copies = store.Candidates();
            // With no copies, no question is asked.
            if (copies.Count == 0) return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.NoCopy);
            // Only the first candidate is offered in each run; the rest wait for a later run.
            copy = copies[0];
            opened = await core.OpenRecoveryCopyAsync(copy.Path, cancellationToken);
        }
        catch (Exception exception) when (exception is SlidesException or IOException or UnauthorizedAccessException)
        {
            return new SlidesRecoveryOfferResult(
                SlidesRecoveryOfferOutcome.Failed, CouldNotOpen(exception.Message));
        }
        bool handedOver = false;
        try
        {
            // The summary supplies the title for the question and the revision passed on with the
            // restore.
            var summary = await opened.Document.DeckSummaryAsync(cancellationToken);
            switch (await ask(QuestionFor(summary.Title)))
            {
                case SlidesRecoveryChoice.Recover:
                    // Declining leaves the copy in the store; the opened document is disposed
                    // below.
                    if (!await mayReplaceDeck())
                        return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.Declined);
                    await show(new SlidesRecoveryRestore(opened, copy, summary.Revision));
                    // Set only after show returns, so if show throws, the document is still
                    // disposed here.
                    handedOver = true;
                    return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.Recovered);
                case SlidesRecoveryChoice.Discard:
                    try { store.Retire(copy.Id); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        return new SlidesRecoveryOfferResult(
                            SlidesRecoveryOfferOutcome.Failed, CouldNotDiscard(exception.Message));
                    }
                    return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.Discarded);
                // Covers Later and any other choice value; the copy stays in the store.
                default:
                    return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.Later);
            }
        }
        catch (Exception exception) when (exception is SlidesException or IOException or UnauthorizedAccessException)
        {
            // Caught errors from the summary, the callbacks or show are also reported with the
            // open message.
            return new SlidesRecoveryOfferResult(SlidesRecoveryOfferOutcome.Failed, CouldNotOpen(exception.Message));
        }
        finally
        {
            // The opened copy is disposed unless it was handed over for display.
            if (!handedOver) opened.Document.Dispose();
        }
    }
}
