using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RALVALIA.Presentation;

/// <summary>
/// One saved script as the Library draws it.
/// </summary>
public sealed partial class ScriptRowViewModel(Guid id) : ObservableObject
{
    /// <summary>The store's id.</summary>
    public Guid Id { get; } = id;

    /// <summary>
    /// The content revision and title the row's text was built from.
    /// </summary>
    internal (Guid Revision, string Title)? Basis { get; set; }

    /// <summary>
    /// Each field that feeds AutomationName also raises it, so the screen reader text stays
    /// current.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private string _title = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private string _preview = "";

    /// <summary>Display strings only.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private string _wordCountText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private string _durationText = "";

    /// <summary>
    /// Pinning affects both the strong title and the spoken name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleIsStrong))]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private bool _isPinned;

    /// <summary>
    /// Selection changes only emphasis, not the spoken name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleIsStrong))]
    private bool _isSelected;

    /// <summary>Pinned and selected cards show their title strong.</summary>
    public bool TitleIsStrong => IsPinned || IsSelected;

    /// <summary>One phrase per datum; the pin is part of what a screen reader hears.</summary>
    public string AutomationName => string.Join(", ", new[]
    {
        IsPinned ? "Pinned" : "", Title, Preview, WordCountText, DurationText,
    }.Where(part => part.Length > 0));

    /// <summary>
    /// List automation falls back to ToString, so it returns the same spoken name.
    /// </summary>
    public override string ToString() => AutomationName;
}

/// <summary>A Library list section: a bare collection with the two measured values
/// the section needs.</summary>
public sealed class ScriptGroupCollection(string id, string? title)
    : ObservableCollection<ScriptRowViewModel>
{
    public string Id { get; } = id;

    /// <summary>Empty for the unheaded root.</summary>
    public string Title { get; } = title ?? "";

    /// <summary>False for the unheaded root: no empty heading may take height.</summary>
    public bool HasHeader { get; } = title is not null;

    /// <summary>
    /// The unheaded root still gets a non-empty name for accessibility.
    /// </summary>
    public override string ToString() => Title.Length > 0 ? Title : "Scripts";
}
