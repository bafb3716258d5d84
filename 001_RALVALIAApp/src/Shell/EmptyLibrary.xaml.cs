/*
 * Sizes the first-launch library empty state from the control's width and shows or hides an "asked
 * for script" emphasis. The nested record computes clamped metrics, and Apply pushes them onto the
 * padding, the stack, the title and a card grid that is rebuilt each time. Apply runs once with a
 * 640 default in the constructor, then again on every nonzero size change. Card clicks only raise
 * events, and FormatList only writes text into the import card.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RALVALIA.App.Shell;

/// <summary>Width metrics for the first-launch library empty state.</summary>
internal readonly record struct EmptyLibraryMetrics(
    double Padding,
    double Spacing,
    double TitleSize,
    double ContentWidth,
    int Columns)
{
    /// <summary>Computes a calm empty-state layout without scaling below legibility.</summary>
    public static EmptyLibraryMetrics For(double width)
    {
        double padding = Math.Min(32, Math.Max(16, width * 0.04));
        double spacing = Math.Min(20, Math.Max(12, width * 0.025));
        double titleSize = Math.Min(22, Math.Max(18, width / 28));
        double contentWidth = Math.Min(720, Math.Max(0, width - 2 * padding));
        int columns = Math.Max(1, Math.Min(3, (int)((contentWidth + 12) / 192)));
        return new EmptyLibraryMetrics(padding, spacing, titleSize, contentWidth, columns);
    }
}

/// <summary>
/// The library's first-launch empty state: what the app does, and three intent cards —
/// new script, import, sample. Purely presentational; every action is a host callback.
/// </summary>
public sealed partial class EmptyLibrary : UserControl
{
    /// <summary>
    /// The property callback fires only when the value actually changes, so with the default false,
    /// ShowAsked first runs when the value becomes true.
    /// </summary>
    public static readonly DependencyProperty AskedForScriptProperty =
        DependencyProperty.Register(
            nameof(AskedForScript),
            typeof(bool),
            typeof(EmptyLibrary),
            new PropertyMetadata(false, OnAskedForScriptChanged));

    public EmptyLibrary()
    {
        InitializeComponent();
        // Gives a full layout before the first SizeChanged arrives.
        Apply(640.0);
    }

    /// <summary>The "New script" card was chosen.</summary>
    public event System.EventHandler? NewScriptRequested;

    /// <summary>The "Import file" card was chosen.</summary>
    public event System.EventHandler? ImportRequested;

    /// <summary>The "Try a sample" card was chosen.</summary>
    public event System.EventHandler? TrySampleRequested;

    /// <summary>True when the user asked for a script: an intent line joins the three cards.</summary>
    public bool AskedForScript
    {
        get => (bool)GetValue(AskedForScriptProperty);
        set => SetValue(AskedForScriptProperty, value);
    }

    /// <summary>The importable formats shown on the import card.</summary>
    public string FormatList
    {
        set { ImportBody.Text = value + "."; }
    }

    private static void OnAskedForScriptChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((EmptyLibrary)d).ShowAsked((bool)e.NewValue);
    }

    /// <summary>
    /// Applies the same border treatment to all three cards.
    /// </summary>
    private void ShowAsked(bool asked)
    {
        AskedLine.Visibility = asked ? Visibility.Visible : Visibility.Collapsed;
        foreach (Button card in new[] { NewCard, ImportCard, SampleCard })
        {
            if (asked)
            {
                card.BorderBrush = (Brush)Resources["AskedBorderBrush"];
                card.BorderThickness = new Thickness(2);
            }
            else
            {
                // ClearValue removes the local value, so the style or template border comes back
                // instead of a fixed value.
                card.ClearValue(Control.BorderBrushProperty);
                card.ClearValue(Control.BorderThicknessProperty);
            }
        }
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width, as when the control is collapsed or not yet measured, would give one
        // column and a zero content width, so the previous layout is kept.
        if (e.NewSize.Width > 0)
        {
            Apply(e.NewSize.Width);
        }
    }

    private void Apply(double width)
    {
        EmptyLibraryMetrics metrics = EmptyLibraryMetrics.For(width);
        Padding = new Thickness(metrics.Padding);
        Stack.Spacing = metrics.Spacing;
        Stack.Width = metrics.ContentWidth;
        TitleText.FontSize = metrics.TitleSize;

        // The grid definitions are rebuilt from scratch each call because the column count can
        // change between calls.
        Cards.ColumnDefinitions.Clear();
        Cards.RowDefinitions.Clear();
        for (int column = 0; column < metrics.Columns; column++)
        {
            Cards.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
        }
        // Ceiling of 3 / columns: 1 column gives 3 rows, 2 gives 2, 3 gives 1.
        int rows = (3 + metrics.Columns - 1) / metrics.Columns;
        for (int row = 0; row < rows; row++)
        {
            Cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        Button[] buttons = { NewCard, ImportCard, SampleCard };
        for (int index = 0; index < buttons.Length; index++)
        {
            // Cards fill row by row. With 2 columns, the sample card lands in row 1, column 0.
            Grid.SetColumn(buttons[index], index % metrics.Columns);
            Grid.SetRow(buttons[index], index / metrics.Columns);
        }
    }

    private void OnNewClick(object sender, RoutedEventArgs e) => NewScriptRequested?.Invoke(this, System.EventArgs.Empty);
    private void OnImportClick(object sender, RoutedEventArgs e) => ImportRequested?.Invoke(this, System.EventArgs.Empty);
    private void OnSampleClick(object sender, RoutedEventArgs e) => TrySampleRequested?.Invoke(this, System.EventArgs.Empty);
}
