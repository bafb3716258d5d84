using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Story;

/// <summary>
/// The format panel's live-timing row: the reading speed the story preview times its reveals by.
/// </summary>
public sealed partial class SlidesLiveTimingPanel : UserControl
{
    public SlidesLiveTimingPanel(SlidesEditorViewModel editor)
    {
        var model = editor.Story;
        var speed = new NumberBox
        {
            Header = "Reading speed (words per minute)",
            Minimum = 40,
            Maximum = 400,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Value = model.ReadingWordsPerMinute,
        };
        speed.ValueChanged += (_, args) => model.ReadingWordsPerMinute = args.NewValue;
        Content = speed;
    }
}
