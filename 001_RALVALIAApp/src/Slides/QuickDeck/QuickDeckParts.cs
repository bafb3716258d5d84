/*
 * Defines event payloads for a boolean writer choice, an accepted suggestion's id and kind, and a
 * requested look id, plus a card that wraps a look preview set and reads its id, name and up to
 * four previews by position.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using System.Text.Json;

namespace RALVALIA.App.Slides.QuickDeck;

public sealed class QuickDeckWriterChoiceEventArgs : EventArgs
{
    public QuickDeckWriterChoiceEventArgs(bool useSmart) => UseSmart = useSmart;
    public bool UseSmart { get; }
}

public sealed class QuickDeckSuggestionAcceptedEventArgs : EventArgs
{
    public QuickDeckSuggestionAcceptedEventArgs(string suggestionId, string kind)
    {
        SuggestionId = suggestionId;
        Kind = kind;
    }

    public string SuggestionId { get; }
    public string Kind { get; }
}

public sealed class QuickDeckMakeRequestedEventArgs : EventArgs
{
    public QuickDeckMakeRequestedEventArgs(string lookId) => LookId = lookId;
    public string LookId { get; }
}

public sealed class QuickDeckDesignCard
{
    private readonly LookPreviewSet previews;

    public QuickDeckDesignCard(LookPreviewSet preview) => previews = preview;

    public string Id => previews.Id;
    public string Name => previews.Name;
    /// <summary>
    /// Prefixes "Open " to the name, so a look named Bold reads as "Open Bold".
    /// </summary>
    public string AccessibleName => "Open " + Name;
    /// <summary>
    /// Each preview is picked by position 0 to 3, and ElementAtOrDefault gives null when the set is
    /// shorter. A two-item set has null QuotePreview and ChartPreview.
    /// </summary>
    public DisplayList? Preview => previews.Previews.ElementAtOrDefault(0);
    public DisplayList? NumberPreview => previews.Previews.ElementAtOrDefault(1);
    public DisplayList? QuotePreview => previews.Previews.ElementAtOrDefault(2);
    public DisplayList? ChartPreview => previews.Previews.ElementAtOrDefault(3);
}
