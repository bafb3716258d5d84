/*
 * Code-behind for the builds inspector control; it only loads its XAML-defined content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace RALVALIA.App.Slides.Builds;

public sealed partial class BuildsInspector : UserControl
{
    public BuildsInspector()
    {
        InitializeComponent();
    }
}
