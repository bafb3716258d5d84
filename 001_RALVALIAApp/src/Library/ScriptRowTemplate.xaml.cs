using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Presentation;

namespace RALVALIA.App.Library;

/// <summary>Shared x:Bind helpers for the script row.</summary>
public static class UiFormat
{
    public static Visibility VisibleIf(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A null or empty duration collapses its caption, so the StackPanel spacing leaves no gap
    /// before a missing length.
    /// </summary>
    public static Visibility VisibleIfText(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Strong titles get SemiBold and all others Medium, so weight alone marks the difference
    /// without changing the title's size.
    /// </summary>
    public static Windows.UI.Text.FontWeight Weight(bool strong) =>
        strong ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Medium;
}

/// <summary>The row shows the LITERAL word count and length — no "X of Y", no progress bar. (FR-13)</summary>
public sealed partial class ScriptRowTemplate : ResourceDictionary
{
    /// <summary>
    /// Loading the XAML here registers the ScriptRowTemplate key, so the row template exists once
    /// this dictionary is merged.
    /// </summary>
    public ScriptRowTemplate() => InitializeComponent();
}
