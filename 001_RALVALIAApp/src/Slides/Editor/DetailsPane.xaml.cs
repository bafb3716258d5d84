using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Editor;

/// <summary>The talk's details beside the canvas, bound to a DetailsViewModel.</summary>
public sealed partial class DetailsPane : UserControl
{
    /// <summary>
    /// All content is declared in XAML.
    /// </summary>
    public DetailsPane()
    {
        InitializeComponent();
    }
}
