/*
 * Code-behind for the slides outline view; it only loads its XAML.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Outline;

public sealed partial class SlidesOutlineView : UserControl
{
    public SlidesOutlineView()
    {
        InitializeComponent();
    }
}
