using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

// One slide as the filmstrip shows it: its three-line risk state
// (Contract hidden-skip rule) — current slide, highlighted risk target, and
// the picked set — and its lazily rendered thumbnail. Hidden stays surfaced.
public sealed class SlideThumbnailViewModel : ObservableObject
{
    public SlideThumbnailViewModel(string id)
    {
        Id = id;
        Title = "";
        ThumbKey = "";
    }

    public string Id { get; }
    public int Index { get; private set; }
    public int Number { get; private set; }
    public string Title { get; private set; }
    public string ThumbKey { get; private set; }
    public bool Hidden { get; private set; }
    public bool IsSelected { get; private set; }

    private bool _isHighlighted;
    public bool IsHighlighted { get => _isHighlighted; set => SetProperty(ref _isHighlighted, value); }

    // The slides concept's own multi-selection, separate from IsSelected's
    // current slide; only the filmstrip's Selection writer changes it.
    private bool _isPicked;
    /// <summary>
    /// Read-only here; only SetPicked and Update change it.
    /// </summary>
    public bool IsPicked => _isPicked;

    // A card that is both current and picked reads as the current slide —
    // the accent states need only the picked-but-not-current case.
    public bool IsAlsoPicked => _isPicked && !IsSelected;

    public DisplayList? DisplayList { get; private set; }

    // A thumbnail is ~128px wide; rendering the content slide at that width
    // rather than the authoring size keeps tall decks cheap to keep in step.
    // Until the first snapshot lands the nominal width.
    public double PreviewScale => 128d / Math.Max(1d, DisplayList?.Width ?? 1280d);

    public string AutomationName =>
        $"Slide {Number}, {Title}{(Hidden ? ", skipped when presenting" : "")}";

    internal void SetPicked(bool picked)
    {
        // An unchanged value raises nothing, so a refresh over all cards notifies only the ones
        // that changed.
        if (_isPicked == picked)
        {
            return;
        }

        _isPicked = picked;
        OnPropertyChanged(nameof(IsPicked));
        OnPropertyChanged(nameof(IsAlsoPicked));
    }

    internal void Update(SlideSummary slide, DisplayList display, bool selected, bool highlighted, bool picked = false)
    {
        // Set without its own notification because the empty-name change below covers every
        // property.
        _isPicked = picked;
        Index = slide.Index;
        Number = slide.Number;
        Title = slide.Title;
        Hidden = slide.Hidden;
        ThumbKey = slide.ThumbKey;
        IsSelected = selected;
        DisplayList = display;
        IsHighlighted = highlighted;
        // An empty property name tells bindings that all properties changed, covering Index, Title
        // and IsAlsoPicked together.
        OnPropertyChanged(string.Empty);
    }
}
