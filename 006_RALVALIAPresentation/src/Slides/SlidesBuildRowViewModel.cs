/*
 * A view model for one row in a slide's list of builds, exposing that build's fields, readable
 * labels and edit permissions for binding. The row keeps no expansion state of its own: IsExpanded
 * and the toggle command both go to the owner, and NotifyExpanded raises the property change
 * bindings need when that state changes. Whether the row can move depends on its position and the
 * owner's build count.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed class SlidesBuildRowViewModel : ObservableObject
{
    private readonly SlidesBuildsViewModel _owner;
    private readonly PresentBuild _build;
    /// <summary>
    /// Zero-based position; labels add one, so index 2 reads "◆3" and "Build 3".
    /// </summary>
    private readonly int _index;
    public IReadOnlyList<SlidesBuildChoice> Effects { get; } =
    [
        new("appear", "Appear"), new("fade", "Fade"), new("fly", "Fly"),
        new("wipe", "Wipe"), new("zoom", "Zoom"), new("disappear", "Disappear")
    ];
    public IReadOnlyList<SlidesBuildChoice> Triggers { get; } =
    [
        new("onClick", "On click"), new("withPrevious", "With previous"),
        new("afterPrevious", "After previous"), new("onWords", "On words ◆")
    ];
    internal SlidesBuildRowViewModel(SlidesBuildsViewModel owner, PresentBuild build, int index, IReadOnlyList<SlidesBuildObject> objects)
    {
        _owner = owner;
        _build = build;
        _index = index;
        Objects = objects;
        ToggleExpandedCommand = new RelayCommand(() => owner.ToggleExpanded(Id));
    }
    public string Id => _build.BuildId;
    public string ElementId => _build.ElementId;
    public string NumberLine => $"◆{_index + 1}";
    /// <summary>
    /// Empty when no object's Id matches ElementId, which makes AutomationName fall back to just
    /// "Build n".
    /// </summary>
    public string ObjectName => Objects.FirstOrDefault(o => o.Id == ElementId)?.Name ?? "";
    public string AutomationName => ObjectName.Length is 0 ? $"Build {_index + 1}" : $"Build {_index + 1}, {ObjectName}";
    public string Effect => _build.Effect;
    public string Trigger => _build.Trigger;
    /// <summary>
    /// A trigger value outside the four known ones is shown as its raw string.
    /// </summary>
    public string TriggerName => Trigger switch { "onClick" => "On click", "withPrevious" => "With previous", "afterPrevious" => "After previous", "onWords" => "On words ◆", _ => Trigger };
    /// <summary>
    /// The invariant title casing turns an effect such as "fade" into "Fade", giving "Fade · On
    /// click".
    /// </summary>
    public string SummaryLine => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Effect) + " · " + TriggerName;
    public bool IsExpanded => _owner.IsExpanded(Id);
    public bool IsWordTriggered => Trigger == "onWords";
    public string BeatPhrase => _build.BeatPhrase;
    public string PhraseLine => BeatPhrase.Length > 0 ? "At “" + BeatPhrase + "”" : "Choose trigger words";
    public double Duration => _build.Duration;
    public double Delay => _build.Delay;
    public bool CanEdit => _owner.CanEditBuilds;
    public bool CanMoveEarlier => CanEdit && _index > 0;
    /// <summary>
    /// Count - 1 is the last row, so the last build cannot move later, just as index 0 cannot move
    /// earlier.
    /// </summary>
    public bool CanMoveLater => CanEdit && _index < _owner.Builds.Count - 1;
    public bool CanBindWords => CanEdit;
    public IReadOnlyList<SlidesBuildObject> Objects { get; }
    public IRelayCommand ToggleExpandedCommand { get; }
    internal void NotifyExpanded() => OnPropertyChanged(nameof(IsExpanded));
}
