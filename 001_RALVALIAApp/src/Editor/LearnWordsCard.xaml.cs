/*
 * Builds a card of word rows from a LearnWordsViewModel and keeps it in step with the model. The
 * constructor renders once, then listens to the model. A row's status and feedback text update in
 * place through a per-row handler. The whole list is rebuilt only when the visible row sequence
 * changes, or when the more/fewer button is clicked. Row handlers are recorded so that Render and
 * Disconnect can unsubscribe them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Core.LearnWords;
using RALVALIA.Presentation.LearnWords;
using System.ComponentModel;
using Windows.System;

namespace RALVALIA.App.Editor;

/// <summary>The Learn this Script questions bound to a
/// <see cref="LearnWordsViewModel"/> with attached accessibility.
/// Disconnect before replacing the host's content.</summary>
public sealed partial class LearnWordsCard : UserControl
{
    private readonly LearnWordsViewModel _model;
    /// <summary>
    /// Each row is paired with the exact delegate subscribed to it, because a local function or
    /// lambda can only be removed with the same instance.
    /// </summary>
    private readonly List<(LearnWordRow Row, PropertyChangedEventHandler Handler)> _rowHandlers = [];

    public LearnWordsCard(LearnWordsViewModel model)
    {
        _model = model;
        InitializeComponent();
        Render();
        _model.PropertyChanged += OnModelChanged;
    }

    public void Disconnect()
    {
        _model.PropertyChanged -= OnModelChanged;
        DetachRows();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Rebuilds only when the rendered rows differ in order or identity from VisibleRows;
        // otherwise an open typing field and its text would be discarded on every Rows
        // notification.
        if (args.PropertyName == nameof(LearnWordsViewModel.Rows)
            && !_rowHandlers.Select(entry => entry.Row).SequenceEqual(_model.VisibleRows))
        {
            Render();
        }
    }

    private void DetachRows()
    {
        foreach (var (row, handler) in _rowHandlers)
        {
            row.PropertyChanged -= handler;
        }

        _rowHandlers.Clear();
    }

    private void Render()
    {
        // Detaches old handlers first so that rows dropped from the list no longer update controls
        // that have been removed.
        DetachRows();
        RowsPanel.Children.Clear();
        if (_model.Rows.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "No more words for this script.", TextWrapping = TextWrapping.Wrap });
        }

        foreach (var row in _model.VisibleRows)
        {
            AddRow(row);
        }

        // For example, with HiddenCount 3 and ShowsAll false the button shows "3 more…"; with
        // HiddenCount 0 it is collapsed whatever its label.
        MoreButton.Visibility = _model.HiddenCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreButton.Content = _model.ShowsAll ? "Show Fewer" : $"{_model.HiddenCount} more…";
    }

    private void AddRow(LearnWordRow row)
    {
        var panel = new StackPanel { Spacing = 6 };
        AutomationProperties.SetName(panel, "Word: " + row.Text);
        panel.Children.Add(new TextBlock { Text = row.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { Text = row.StatusText };
        panel.Children.Add(status);
        var feedback = new TextBlock { Text = row.Feedback, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);

        var shortcuts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var typing = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        var field = new TextBox
        {
            PlaceholderText = "Sounds like…",
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(field, "Sounds like " + row.Text);
        // Automation ids use row.Fold, so each row's controls get distinct ids only while folds
        // differ between rows.
        AutomationProperties.SetAutomationId(field, "LearnWords.Spelling." + row.Fold);
        typing.Children.Add(field);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var keepTyped = new Button { Content = "Keep", IsEnabled = false };
        AutomationProperties.SetName(keepTyped, "Keep spelling for " + row.Text);
        AutomationProperties.SetAutomationId(keepTyped, "LearnWords.Keep." + row.Fold);
        keepTyped.Click += (_, _) => SaveTyped(row, field, typing);
        // Keep is enabled only once LearnWordRules.TypedSpellings finds at least one spelling in
        // the field.
        field.TextChanged += (_, _) => keepTyped.IsEnabled = LearnWordRules.TypedSpellings(field.Text).Count > 0;
        field.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Marking Enter handled stops the key from routing further after the spelling is
                // submitted.
                e.Handled = true;
                SaveTyped(row, field, typing);
            }
        };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => { typing.Visibility = Visibility.Collapsed; field.Text = ""; };
        actions.Children.Add(keepTyped);
        actions.Children.Add(cancel);
        typing.Children.Add(actions);

        // The shortcut Keep button appears only for rows that already carry prefilled spellings.
        if (row.Prefilled.Count > 0)
        {
            var keep = new Button { Content = "Keep" };
            AutomationProperties.SetName(keep, "Keep saved spelling for " + row.Text);
            keep.Click += (_, _) => _model.Keep(row);
            shortcuts.Children.Add(keep);
        }

        var type = new Button { Content = "Type" };
        AutomationProperties.SetName(type, "Type how " + row.Text + " sounds");
        AutomationProperties.SetAutomationId(type, "LearnWords.Type." + row.Fold);
        ToolTipService.SetToolTip(type, "Type how it sounds (e.g. Nguyen → win)");
        type.Click += (_, _) => { typing.Visibility = Visibility.Visible; field.Focus(FocusState.Programmatic); };
        var skip = new Button { Content = "Skip" };
        AutomationProperties.SetName(skip, "Skip " + row.Text);
        ToolTipService.SetToolTip(skip, "Won’t ask about this word again for this script");
        skip.Click += (_, _) => _model.Skip(row);
        shortcuts.Children.Add(type);
        shortcuts.Children.Add(skip);
        panel.Children.Add(shortcuts);
        panel.Children.Add(feedback);

        panel.Children.Add(typing);
        // Copies the row's current feedback and status into this row's text blocks whenever the
        // row raises any property change.
        void Synchronize(object? sender, PropertyChangedEventArgs args)
        {
            feedback.Text = row.Feedback;
            status.Text = row.StatusText;
        }

        row.PropertyChanged += Synchronize;
        _rowHandlers.Add((row, Synchronize));
        RowsPanel.Children.Add(panel);
    }

    private void SaveTyped(LearnWordRow row, TextBox field, StackPanel typing)
    {
        // A rejected spelling leaves the field open with its text intact so it can be corrected.
        if (!_model.Type(row, field.Text))
        {
            return;
        }

        typing.Visibility = Visibility.Collapsed;
        field.Text = "";
    }

    private void OnMore(object sender, RoutedEventArgs e)
    {
        // Rendered explicitly after More, so the list and button label reflect the new visible
        // count even when OnModelChanged sees no change.
        _model.More();
        Render();
    }
}
