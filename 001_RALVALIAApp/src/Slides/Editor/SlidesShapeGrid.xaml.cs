/*
 * Raises ShapeChosen with the clicked button's string Tag when OnShapeClick handles a click.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesShapeGrid : UserControl
{
    public SlidesShapeGrid()
    {
        InitializeComponent();
    }

    public event EventHandler<string>? ShapeChosen;

    private void OnShapeClick(object sender, RoutedEventArgs args)
    {
        // Senders that are not Buttons, and Tags that are not strings, are ignored, so no event is
        // raised.
        if (sender is Button b && b.Tag is string id) ShapeChosen?.Invoke(this, id);
    }
}
