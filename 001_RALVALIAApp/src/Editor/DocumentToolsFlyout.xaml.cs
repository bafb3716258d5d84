/*
 * Builds the document tools panel at runtime and switches it to a list of spoken-form suggestions
 * when the reading-suggestions row's action is clicked. Populate stores the suggestions and
 * rebuilds the tool rows. ShowSpokenForm later renders from those stored suggestions, so its list
 * is empty until Populate has run. The control never edits document text itself: clean-up, outline
 * jumps and applying suggestions are raised as events for the host, carrying an outline range or a
 * list of suggestion ids.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Library;
using RALVALIA.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.App.Editor;

// The document tools panel: one row per document tool, plus the spoken-form
// suggestions. Applying a suggestion is always the user's click.

public sealed partial class DocumentToolsFlyout : UserControl
{
    /// <summary>
    /// Starts empty so ShowSpokenForm and Apply All work before the first Populate; each Populate
    /// replaces this reference.
    /// </summary>
    private IReadOnlyList<SpeechFormSuggestion> _speechForms = Array.Empty<SpeechFormSuggestion>();

    public DocumentToolsFlyout()
    {
        InitializeComponent();
        SpokenFormTitle.Text = "Spoken form";
        SpokenFormHelp.Text = "Dates, abbreviations and symbols that are not read as written. Applying shows the spoken form on the Prompter, matching what RALVALIA hears. Nothing is applied automatically. Numbers are matched as they are spoken; web addresses and symbols may not be.";
        ApplyAllButton.Content = "Apply All";
        AutomationProperties.SetName(ApplyAllButton, "Apply All");
    }

    public event Action? CleanUpRequested;
    public event Action<Utf16Range>? OutlineSelected;
    /// <summary>
    /// Carries the ids of the suggestions to apply: one id from a row's Apply button, or every
    /// stored id from Apply All.
    /// </summary>
    public event Action<IReadOnlyList<string>>? SpeechFormsApplyRequested;

    public void Populate(
        IReadOnlyList<DocumentToolRow> rows,
        IReadOnlyList<OutlineHeading> outline,
        IReadOnlyList<SpeechFormSuggestion> speechForms)
    {
        _speechForms = speechForms;
        // Resetting to the rows view means a refresh while the spoken-form list is open returns
        // the user to the tool rows; clearing first keeps rows from piling up across calls.
        SpokenForm.Visibility = Visibility.Collapsed;
        Rows.Visibility = Visibility.Visible;
        Rows.Children.Clear();
        foreach (var row in rows)
        {
            Rows.Children.Add(RowView(row, outline));
        }
    }

    /// <summary>One tool row: its title and detail, its action when it has one, and for the outline
    /// one link per part.</summary>
    private UIElement RowView(DocumentToolRow row, IReadOnlyList<OutlineHeading> outline)
    {
        var panel = new StackPanel { Spacing = 4 };
        var line = new Grid { ColumnSpacing = 10 };
        // The star column takes the remaining width for the texts, and the auto column sizes to
        // the action button placed in column 1.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (row.Warning)
        {
            texts.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        }
        texts.Children.Add(new TextBlock { Text = row.Title, VerticalAlignment = VerticalAlignment.Center });
        // An empty detail adds no secondary text and is also left out of the automation name
        // below.
        if (row.Detail.Length > 0) texts.Children.Add(Secondary(row.Detail));
        line.Children.Add(texts);
        // Rows without an action label get no button; a label with ActionEnabled false still
        // shows, but disabled.
        if (row.ActionLabel is { } label)
        {
            var action = new Button { Content = label, IsEnabled = row.ActionEnabled, VerticalAlignment = VerticalAlignment.Center };
            action.Click += (_, _) =>
            {
                // Only these two kinds act on click; a button on a row of any other kind does
                // nothing.
                if (row.Kind == DocumentToolKind.ReadingSuggestions) ShowSpokenForm();
                else if (row.Kind == DocumentToolKind.MarkdownCleanUp) CleanUpRequested?.Invoke();
            };
            Grid.SetColumn(action, 1);
            line.Children.Add(action);
        }
        if (row.Tooltip is { } tip) ToolTipService.SetToolTip(line, tip);
        // For example, title "Outline" with detail "3 parts" is announced as "Outline, 3 parts".
        AutomationProperties.SetName(line, row.Detail.Length > 0 ? row.Title + ", " + row.Detail : row.Title);
        panel.Children.Add(line);
        // Only the outline row lists headings; the outline argument is ignored for every other
        // row.
        if (row.Kind == DocumentToolKind.Outline)
        {
            foreach (var heading in outline)
            {
                // A heading without a range shows as a disabled link, and the handler checks
                // again, so a null range is never raised.
                var link = new HyperlinkButton { Content = heading.Text, IsEnabled = heading.Range is not null };
                link.Click += (_, _) => { if (heading.Range is { } range) OutlineSelected?.Invoke(range); };
                panel.Children.Add(link);
            }
        }
        return panel;
    }

    private static TextBlock Secondary(string text) => new()
    {
        Text = text,
        Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Falls back to the secondary brush when the tertiary resource is missing or is not a brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Tertiary() =>
        Application.Current.Resources.TryGetValue(
            "TextFillColorTertiaryBrush", out var brush) && brush is Microsoft.UI.Xaml.Media.Brush value
            ? value
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

    private void ShowSpokenForm()
    {
        // Rebuilt on every open, so the list reflects the suggestions from the latest Populate.
        SuggestionRows.Children.Clear();
        foreach (var suggestion in _speechForms)
        {
            SuggestionRows.Children.Add(SuggestionRow(suggestion));
        }

        // With no suggestions, Apply All is disabled and cannot raise an empty id list.
        ApplyAllButton.IsEnabled = _speechForms.Count > 0;
        Rows.Visibility = Visibility.Collapsed;
        SpokenForm.Visibility = Visibility.Visible;
        // Layout is forced because the panel was collapsed until now, so Apply All has been laid
        // out before it takes focus; this keeps keyboard focus inside the control once the rows,
        // including the clicked button, are hidden.
        UpdateLayout();
        ApplyAllButton.Focus(FocusState.Programmatic);
    }

    private Grid SuggestionRow(SpeechFormSuggestion suggestion)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var forms = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var original = Secondary(suggestion.Original);
        // The struck-through original next to the plain replacement shows what will change.
        original.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        forms.Children.Add(original);
        var arrow = new FontIcon
        {
            Glyph = "\uE72A",
            FontSize = 11,
            Foreground = Tertiary(),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The arrow is kept out of the accessibility tree because the grid's automation name
        // already describes the change.
        AutomationProperties.SetAccessibilityView(arrow, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        forms.Children.Add(arrow);
        forms.Children.Add(new TextBlock
        {
            Text = suggestion.Replacement,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(forms);
        texts.Children.Add(new TextBlock
        {
            Text = EditorMeta.SpeechFormKindLabel(suggestion.Kind),
            Foreground = Tertiary(),
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        });
        grid.Children.Add(texts);

        var apply = new Button
        {
            Content = "Apply",
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(apply, "Apply " + suggestion.Original);
        // Copying the id into a local lets the click handler capture just the id, not the whole
        // suggestion.
        var id = suggestion.Id;
        apply.Click += (_, _) => SpeechFormsApplyRequested?.Invoke(new[] { id });
        Grid.SetColumn(apply, 1);
        grid.Children.Add(apply);
        AutomationProperties.SetName(
            grid, EditorMeta.SpeechFormRowName(suggestion));
        return grid;
    }

    private void OnApplyAllClick(object sender, RoutedEventArgs e)
    {
        // Reading the event once means the check and the call use the same handler; with no
        // subscriber, no list is built.
        var handler = SpeechFormsApplyRequested;
        if (handler is null)
        {
            return;
        }
        var ids = new List<string>();
        // Ids keep the order of the stored suggestions, which matches the order of the rows shown.
        ids.AddRange(_speechForms.Select(suggestion => suggestion.Id));
        handler(ids);
    }
}
