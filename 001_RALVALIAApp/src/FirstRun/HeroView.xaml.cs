/*
 * Hosts the first-run hero panel, which moves focus to its activate button once loaded and turns
 * the activate and continue clicks into two plain events for its owner to handle; QuietButton
 * builds a button whose content is a label plus an optional dimmed key hint.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RALVALIA.App.FirstRun;

public sealed partial class HeroView : UserControl
{
    public HeroView()
    {
        InitializeComponent();
        // Focus is set on Loaded, once the control is in the live tree, so keyboard input starts
        // on the activate button.
        Loaded += (_, _) => ActivateButton.Focus(FocusState.Programmatic);
    }

    public event EventHandler? ActivateRequested;
    public event EventHandler? ContinueRequested;

    private void OnActivateClick(object sender, RoutedEventArgs e)
        => ActivateRequested?.Invoke(this, EventArgs.Empty);

    private void OnContinueClick(object sender, RoutedEventArgs e)
        => ContinueRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>Button that shows a label and, when one is set, a dimmed key hint beside it.</summary>
public sealed class QuietButton : Button
{
    private string _label = "";
    private string _keyHint = "";

    public string Label
    {
        get => _label;
        // Each set rebuilds the whole content, so setting both Label and KeyHint builds it twice
        // and the last build wins.
        set { _label = value; Rebuild(); }
    }

    public string KeyHint
    {
        get => _keyHint;
        set { _keyHint = value; Rebuild(); }
    }

    private void Rebuild()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = _label });
        if (_keyHint.Length > 0)
        {
            stack.Children.Add(new TextBlock { Text = _keyHint, Opacity = 0.75 });
        }
        Content = stack;
        // The label is the accessible name; the key hint is its help text.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, _label);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(this, _keyHint);
    }
}
