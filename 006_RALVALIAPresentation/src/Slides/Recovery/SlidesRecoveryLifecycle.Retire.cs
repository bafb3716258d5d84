namespace RALVALIA.Presentation.Slides.Recovery;

public sealed partial class SlidesRecoveryLifecycle
{
    /// <summary>
    /// Removes a deck's recovery copy. While a copy is being written, retirement waits for the
    /// last write to end (RetireWhenWritten).
    /// </summary>
    private void RetireDeck(DeckRecovery deck)
    {
        lock (_gate)
        {
            if (deck.Writing > 0)
            {
                deck.RetireWhenWritten = true;
                return;
            }
            deck.CheckpointRevision = -1;
            deck.Error = null;
        }
        _store.Retire(deck.Id);
        RaiseStateChanged(deck);
    }
}
