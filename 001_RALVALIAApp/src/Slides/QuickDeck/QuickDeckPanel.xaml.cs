/*
 * Runs the panel for making a presentation in three views: a gallery of designs, a progress view
 * while work runs, and a list of data suggestions that can be inserted as tables or charts. The
 * panel does no work itself. A design click switches to progress and raises MakeRequested, and the
 * host then calls SetBusy, ShowError, ShowDesigns or SetSuggestions to move between views. The
 * flags _isBusy and _cancelRequested are shared by those view methods and by the cancel, close and
 * Escape handlers, so a cancel is raised at most once until ShowDesigns clears it. Suggestion
 * buttons are tracked by suggestion id, so the host can mark one suggestion inserted or remove it,
 * which re-enables the buttons of the rest.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Slides.Home;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.QuickDeck;
using RALVALIA.Slides.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;

namespace RALVALIA.App.Slides.QuickDeck;

public sealed partial class QuickDeckPanel : UserControl, ISlidesPreviewOwner
{
    /// <summary>
    /// When the renderer changes, OnRendererChanged hands the new value to SlidesPreviewHost; a
    /// value that is not a SlideRenderer reaches it as null.
    /// </summary>
    public static readonly DependencyProperty RendererProperty = DependencyProperty.Register(
        nameof(Renderer),
        typeof(SlideRenderer),
        typeof(QuickDeckPanel),
        new PropertyMetadata(null, OnRendererChanged));

    private bool _isBusy;
    private bool _cancelRequested;
    /// <summary>
    /// True only while SetWriterChoice changes the picker, so OnWriterChanged does not echo that
    /// change back as a WriterChoiceRequested event.
    /// </summary>
    private bool _changingWriter;
    /// <summary>
    /// Keyed by suggestion id, so a later suggestion with the same id overwrites the earlier entry.
    /// CanInsert is stored so that re-enabling buttons still respects a suggestion that cannot be
    /// inserted at all.
    /// </summary>
    private readonly Dictionary<string, (
        FrameworkElement Card,
        StackPanel Actions,
        IReadOnlyList<Button> Buttons,
        bool CanInsert)> _suggestionCards = new();

    public event EventHandler<QuickDeckMakeRequestedEventArgs>? MakeRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler? DismissRequested;
    public event EventHandler<QuickDeckSuggestionAcceptedEventArgs>? SuggestionAccepted;
    public event EventHandler<QuickDeckWriterChoiceEventArgs>? WriterChoiceRequested;

    public QuickDeckPanel()
    {
        InitializeComponent();
        Heading.Text = "Make Presentation";
        CancelButton.Content = "Cancel";
        DesignSubtitle.Text = QuickDeckCopy.DesignSubtitle(string.Empty);
        DesignInstruction.Text = "Choose any design to begin.";
        WriterPicker.Header = "Writer";
        QuickWriterItem.Content = "Quick slides";
        SmartWriterItem.Content = "Smart slides (needs internet)";
    }

    public SlideRenderer? Renderer
    {
        get => (SlideRenderer?)GetValue(RendererProperty);
        set => SetValue(RendererProperty, value);
    }

    public string? SelectedLookId => (DesignGrid.SelectedItem as QuickDeckDesignCard)?.Id;

    public bool IsBusy => _isBusy;

    public void SetScriptTitle(string title)
        => DesignSubtitle.Text = QuickDeckCopy.DesignSubtitle(title);

    /// <summary>
    /// Index 0 is Quick and index 1 is Smart. Smart is selected only when it is offered, so
    /// SetWriterChoice(true, false) hides the Smart item and selects Quick.
    /// </summary>
    public void SetWriterChoice(bool smart, bool offered = true)
    {
        _changingWriter = true;
        SmartWriterItem.Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
        WriterPicker.SelectedIndex = smart && offered ? 1 : 0;
        _changingWriter = false;
    }

    public void SetDesigns(IReadOnlyList<LookPreviewSet> designs, string? selectedLook = null)
    {
        ArgumentNullException.ThrowIfNull(designs);
        // The cards are rebuilt on every call. If selectedLook is null or matches no card,
        // FirstOrDefault yields null and nothing is selected.
        var cards = designs.Select(design => new QuickDeckDesignCard(design)).ToArray();
        DesignGrid.ItemsSource = cards;
        DesignGrid.SelectedItem = cards.FirstOrDefault(card => card.Id == selectedLook);
        ShowDesigns();
    }

    /// <summary>
    /// This is the only place _cancelRequested is cleared, so after returning to the gallery the
    /// next run can be cancelled again.
    /// </summary>
    public void ShowDesigns()
    {
        _isBusy = false;
        _cancelRequested = false;
        ErrorBar.IsOpen = false;
        Heading.Text = "Make Presentation";
        GalleryPanel.Visibility = Visibility.Visible;
        DesignGrid.IsEnabled = true;
        ProgressPanel.Visibility = Visibility.Collapsed;
        Progress.IsIndeterminate = false;
        SuggestionsPanel.Visibility = Visibility.Collapsed;
        CloseButton.IsEnabled = true;
        CloseButton.Visibility = Visibility.Visible;
        CloseButton.Content = "Cancel";
        AutomationProperties.SetName(CloseButton, "Cancel");
    }

    /// <summary>
    /// If total is zero or less, the bar is indeterminate with Maximum 1. Otherwise the value is
    /// clamped into range: completed 7 with total 5 shows 5 of 5, and completed -2 with total 10
    /// shows 0.
    /// </summary>
    public void SetBusy(string message, int completed = 0, int total = 0)
    {
        _isBusy = true;
        ErrorBar.IsOpen = false;
        Heading.Text = "Make Presentation";
        ProgressMessage.Text = message;
        AutomationProperties.SetHelpText(Progress, message);
        GalleryPanel.Visibility = Visibility.Collapsed;
        DesignGrid.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        SuggestionsPanel.Visibility = Visibility.Collapsed;
        Progress.Maximum = Math.Max(1, total);
        Progress.Value = Math.Clamp(completed, 0, Math.Max(1, total));
        Progress.IsIndeterminate = total <= 0;
        // Once a cancel has been requested, later progress updates keep the Cancel button disabled
        // instead of turning it back on.
        CancelButton.IsEnabled = !_cancelRequested;
        CloseButton.Visibility = Visibility.Collapsed;
    }

    public void ShowError(string message)
    {
        // ShowDesigns closes the error bar, so it has to run first. The bar is then reopened with
        // the new message over the gallery.
        ShowDesigns();
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    /// <summary>
    /// Replaces every earlier card and map entry. _isBusy is cleared here, but _cancelRequested is
    /// not.
    /// </summary>
    public void SetSuggestions(IReadOnlyList<QuickDeckDataSuggestion> suggestions)
    {
        ArgumentNullException.ThrowIfNull(suggestions);
        _isBusy = false;
        Heading.Text = "Data suggestions";
        ErrorBar.IsOpen = false;
        GalleryPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        Progress.IsIndeterminate = false;
        SuggestionsPanel.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
        CloseButton.Content = "Done";
        AutomationProperties.SetName(CloseButton, "Done");
        SuggestionsList.Children.Clear();
        _suggestionCards.Clear();
        SuggestionsList.Children.Add(new TextBlock
        {
            Text = "Review the exact values from your script. Insert a chart or a table, then arrange it on the slide.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
        });

        foreach (var suggestion in suggestions)
        {
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock
            {
                Text = suggestion.SourceParagraph,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
            });
            foreach (var row in suggestion.Rows)
            {
                var line = new Grid { ColumnSpacing = 12 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.Children.Add(new TextBlock
                {
                    Text = row.Label,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                });
                var value = new TextBlock
                {
                    Text = row.DisplayValue,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
                };
                Grid.SetColumn(value, 1);
                line.Children.Add(value);
                stack.Children.Add(line);
            }

            var actions = new StackPanel { Spacing = 8 };
            var buttons = new List<Button>();
            // Tag holds the per-kind flag, which lets SetSuggestionButtonsEnabled recompute each
            // button's state later. A button starts enabled only if both the suggestion and its
            // own kind allow insertion.
            void AddButton(string text, string kind, bool canInsert)
            {
                var button = new Button
                {
                    Content = text,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    IsEnabled = suggestion.CanInsert && canInsert,
                    Tag = canInsert
                };
                AutomationProperties.SetName(button, $"{text}: {suggestion.Title}");
                button.Click += (_, _) =>
                {
                    // Disables the buttons of every suggestion so that only one insert is pending.
                    // They come back on through MarkSuggestionInserted, RemoveSuggestion,
                    // ShowSuggestionError or SetSuggestionBusy(false).
                    SetSuggestionButtonsEnabled(false);
                    SuggestionAccepted?.Invoke(this, new QuickDeckSuggestionAcceptedEventArgs(
                        suggestion.Id,
                        kind));
                };
                actions.Children.Add(button);
                buttons.Add(button);
            }
            // The table button is always added, though it may be disabled. The chart button is
            // added only when the suggestion can make a chart.
            AddButton("Insert Table", "table", suggestion.CanInsertTable);
            if (suggestion.CanMakeChart)
                AddButton("Insert Chart", "chart", suggestion.CanInsertChart);
            // A reason at suggestion level wins. The table reason is shown only when the
            // suggestion is insertable but its table is not.
            if (!suggestion.CanInsert)
            {
                actions.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(suggestion.DisabledReason)
                        ? "Update the presentation to review this source again."
                        : suggestion.DisabledReason,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                });
            }
            else if (!suggestion.CanInsertTable &&
                     !string.IsNullOrEmpty(suggestion.TableDisabledReason))
            {
                actions.Children.Add(new TextBlock
                {
                    Text = suggestion.TableDisabledReason,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                });
            }
            stack.Children.Add(actions);
            var card = new Border
            {
                Child = stack,
                Style = (Style)Resources["SlidesCardStyle"],
                Padding = new Thickness(16)
            };
            SuggestionsList.Children.Add(card);
            _suggestionCards[suggestion.Id] = (card, actions, buttons, suggestion.CanInsert);
        }
    }

    public void RemoveSuggestion(string suggestionId)
    {
        // An unknown id returns early and leaves every button as it was, which may be disabled.
        if (!_suggestionCards.Remove(suggestionId, out var entry))
            return;
        SuggestionsList.Children.Remove(entry.Card);
        SetSuggestionButtonsEnabled(true);
    }

    public void MarkSuggestionInserted(string suggestionId)
    {
        if (!_suggestionCards.Remove(suggestionId, out var entry))
            return;
        // Clearing the actions removes this card's buttons from view while the card itself stays.
        // Because the entry is also gone from the map, later enable calls never touch those
        // buttons.
        entry.Actions.Children.Clear();
        var inserted = new TextBlock { Text = "Inserted" };
        // A polite live region, so screen readers announce "Inserted" without interrupting.
        AutomationProperties.SetLiveSetting(
            inserted,
            Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        entry.Actions.Children.Add(inserted);
        SetSuggestionButtonsEnabled(true);
    }

    public void ShowSuggestionError(string message)
    {
        // The error is shown while the suggestions view stays open, so the user can try another
        // insert.
        SetSuggestionButtonsEnabled(true);
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }

    public void SetSuggestionBusy(bool busy)
        => SetSuggestionButtonsEnabled(!busy);

    private void SetSuggestionButtonsEnabled(bool enabled)
    {
        foreach (var entry in _suggestionCards.Values)
        foreach (var button in entry.Buttons)
            button.IsEnabled = enabled && entry.CanInsert && button.Tag is true;
    }

    private static void OnRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => SlidesPreviewHost.UpdateRenderers(sender, args.NewValue as SlideRenderer);

    private void OnDesignContainerChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
        => SlidesContainerBindings.Apply(args, "AccessibleName", null, null);

    private void OnWriterChanged(object sender, SelectionChangedEventArgs args)
    {
        // An index of -1 appears while the selection is cleared and is ignored. Index 1 means
        // Smart.
        if (_changingWriter || WriterPicker.SelectedIndex < 0)
            return;
        WriterChoiceRequested?.Invoke(this, new QuickDeckWriterChoiceEventArgs(
            WriterPicker.SelectedIndex == 1));
    }

    private void OnDesignClick(object sender, ItemClickEventArgs args)
    {
        // Clicks are ignored while busy, so a second click cannot start a second run.
        if (_isBusy || args.ClickedItem is not QuickDeckDesignCard card)
            return;
        DesignGrid.SelectedItem = card;
        // The panel switches to busy before the event is raised, so a handler that fails right
        // away and calls ShowError leaves the gallery showing.
        SetBusy("Preparing presentation…");
        MakeRequested?.Invoke(this, new QuickDeckMakeRequestedEventArgs(card.Id));
    }

    private void OnCancelClick(object sender, RoutedEventArgs args)
    {
        RequestCancel();
    }

    private void RequestCancel()
    {
        // Repeated cancels from the button, close or Escape raise CancelRequested only once.
        if (_cancelRequested)
            return;
        _cancelRequested = true;
        CancelButton.IsEnabled = false;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDismissClick(object sender, RoutedEventArgs args)
    {
        // Closing while busy cancels first, so the host receives CancelRequested before
        // DismissRequested.
        if (_isBusy)
            RequestCancel();
        DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPanelKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Escape)
            return;
        // Escape behaves like the close button, cancelling any running work before dismissing the
        // panel.
        if (_isBusy)
            RequestCancel();
        DismissRequested?.Invoke(this, EventArgs.Empty);
        // Marking the key handled stops Escape from routing further up the element tree.
        args.Handled = true;
    }
}
