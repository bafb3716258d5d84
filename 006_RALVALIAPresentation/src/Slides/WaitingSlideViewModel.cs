using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// A single entry in the filmstrip's "needs your input" section, carrying just a number and
/// the engine's sentence verbatim. <see cref="GoToWordsCommand"/> opens the Words editor for
/// that slide.
/// </summary>
/// <remarks>
/// The model's stable <c>id</c> is carried (rather than just an index), so the jump targets the
/// slide even if the roster shifts underneath.
/// </remarks>
public sealed partial class WaitingSlideViewModel(SlideNeedingClick waiting, SlidesEditorViewModel editor) : ObservableObject
{
    private readonly SlideNeedingClick _waiting = waiting;
    private readonly SlidesEditorViewModel _editor = editor;

    /// <summary>The visible face: 1-based number, dot, title. Never the id.</summary>
    public string TitleLine => $"{_waiting.SlideIndex + 1} · {_waiting.Title}";
    public string ReasonLine => _waiting.Text;

    /// <summary>Name and reason together, so a screen reader gets the whole warning sign.</summary>
    public string AutomationName => $"{TitleLine}, {ReasonLine}";

    /// <summary>
    /// Shown as the 1-based position, so index 0 reads "1", formatted with the user's culture for
    /// display.
    /// </summary>
    public string NumberText => (_waiting.SlideIndex + 1).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Tooltip text; same pieces as the automation name but joined as two sentences.
    /// </summary>
    public string Help => $"{TitleLine}. {ReasonLine}";

    /// <summary>
    /// Jumps by the stable id, not the index, so the target stays right if slides are reordered
    /// before the command runs.
    /// </summary>
    [RelayCommand]
    private Task GoToWordsAsync() => _editor.FocusWordsAsync(_waiting.Id);
}
