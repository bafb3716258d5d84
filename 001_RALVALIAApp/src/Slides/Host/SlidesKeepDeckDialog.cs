/*
 * Builds a ContentDialog with no standard buttons: its body is two square tiles, keep and discard,
 * above a detail line, with every text taken from the SlidesDeckDropQuestion. Clicking a tile
 * stores that tile's choice in Choice and hides the dialog. Escape also hides the dialog but
 * leaves Choice untouched. The caller shows Dialog and reads Choice once it has closed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Presentation.Slides;
using Windows.System;

namespace RALVALIA.App.Slides.Host;

/// <summary>A keep-or-discard question rendered as two large, glanceable tiles:
/// each choice is a big icon, one word, a screen-reader name and help text
/// that restates the consequence.</summary>
internal sealed class SlidesKeepDeckDialog
{
    private const string SaveGlyph = "\uE74E";
    private const string DeleteGlyph = "\uE74D";

    public SlidesKeepDeckDialog(XamlRoot root, SlidesDeckDropQuestion question)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(question);

        var tiles = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Keep is added before discard, so it comes first in layout and tab order. Each help
        // string restates what the choice does.
        tiles.Children.Add(Tile(SaveGlyph, question.SaveText, "SlidesKeepDeck",
            "Keep: save this presentation, then leave", SlidesDeckDropChoice.SaveAndProceed));
        tiles.Children.Add(Tile(DeleteGlyph, question.DropText, "SlidesDiscardDeck",
            "Discard: leave without saving (RALVALIA keeps a recovery copy)",
            SlidesDeckDropChoice.DiscardAndProceed));

        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(tiles);
        body.Children.Add(new TextBlock
        {
            Text = question.Detail,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 320
        });

        // The dialog has no primary, secondary or close button, so the tiles and Escape are the
        // only ways to close it. DefaultButton None leaves neither tile marked as default.
        Dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = ElementTheme.Dark,
            Title = question.Title,
            Content = body,
            DefaultButton = ContentDialogButton.None
        };
        AutomationProperties.SetAutomationId(Dialog, "SlidesDeckQuestion");
        // The preview event catches Escape before the dialog's own key handling.
        Dialog.PreviewKeyDown += OnPreviewKeyDown;
    }

    public ContentDialog Dialog { get; }

    /// <summary>
    /// Only a tile click sets this value. After an Escape close it keeps its earlier value, which
    /// is the enum default if no tile was ever clicked.
    /// </summary>
    public SlidesDeckDropChoice Choice { get; private set; }

    private Button Tile(string glyph, string word, string automationId, string tooltip, SlidesDeckDropChoice choice)
    {
        var content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 40,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = word,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords
        });

        // Both tiles share one fixed 132-by-132 square, so they look the same whatever their word
        // length.
        var tile = new Button
        {
            Width = 132,
            Height = 132,
            Padding = new Thickness(8),
            Content = content
        };
        AutomationProperties.SetName(tile, word);
        AutomationProperties.SetAutomationId(tile, automationId);
        // The tooltip argument is used only as automation help text; no visual ToolTip is
        // attached.
        AutomationProperties.SetHelpText(tile, tooltip);
        tile.Click += (_, _) =>
        {
            // Choice is set before Hide, so it is already in place when the caller resumes after
            // the dialog closes.
            Choice = choice;
            Dialog.Hide();
        };
        return tile;
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Escape) return;
        // Marking the key handled stops it from routing further once this handler has closed the
        // dialog.
        args.Handled = true;
        Dialog.Hide();
    }
}
