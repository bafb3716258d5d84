/*
 * Holds one slide tile's display state for an all-slides grid. The owning view model creates it
 * with a fixed id and refreshes it through Update, which recomputes every derived text and opacity
 * property in one go.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed class AllSlidesTileViewModel : ObservableObject
{
    public AllSlidesTileViewModel(string id)
    {
        Id = id;
        // Strings start empty rather than null so bindings have a value before the first Update.
        Title = string.Empty;
        ThumbKey = string.Empty;
    }

    public string Id { get; }
    public int Index { get; private set; }
    public int Number { get; private set; }
    public string Title { get; private set; }
    public string ThumbKey { get; private set; }
    public bool Hidden { get; private set; }
    public int ScriptWords { get; private set; }
    public bool IsSelected { get; private set; }
    public DisplayList? DisplayList { get; private set; }
    public string TitleLine => string.Create(CultureInfo.CurrentCulture,
        $"{Number} · {Title}");
    public string WordsLine => string.Create(CultureInfo.CurrentCulture,
        $"{ScriptWords} script words");
    public string AutomationName => string.Create(CultureInfo.CurrentCulture,
        $"Slide {Number}, {Title}{(Hidden ? ", hidden" : "")}");
    /// <summary>
    /// Hidden slides are drawn at half opacity but stay in the grid.
    /// </summary>
    public double TileOpacity => Hidden ? 0.5d : 1d;

    internal void Update(SlideSummary slide, DisplayList display, bool selected)
    {
        Index = slide.Index;
        Number = slide.Number;
        Title = slide.Title;
        ThumbKey = slide.ThumbKey;
        Hidden = slide.Hidden;
        ScriptWords = slide.Words;
        DisplayList = display;
        IsSelected = selected;
        // An empty property name tells listeners that every property changed, so TitleLine,
        // WordsLine, AutomationName and TileOpacity refresh without separate notifications.
        OnPropertyChanged(string.Empty);
    }
}
