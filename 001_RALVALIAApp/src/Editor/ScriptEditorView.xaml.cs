/*
 * Connects the script editor's controls (the rich edit box, the tricky-spot margin, the tools and
 * tricky flyouts, and the pace target button) to a ScriptEditorViewModel. When the view model
 * raises ScriptShown, or the box loads, ShowCurrent pushes the title and content into the
 * controls. Edits flow back through OnTextEdited and the title handlers. The _syncingTitle flag
 * stops the view's own writes to the title box from being sent back to the view model.
 * MountQuickDeck and UnmountQuickDeck wrap and unwrap the root grid and share the _quickDeck
 * fields. Pace UI is updated only when a PaceController was passed in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.Core.Copy;
using RALVALIA.Core.Library;
using RALVALIA.Core.Pace;
using RALVALIA.Presentation;
using RALVALIA.Presentation.LearnWords;
using Windows.System;

namespace RALVALIA.App.Editor;

public sealed partial class ScriptEditorView : UserControl
{
    /// <summary>
    /// Root grid captured by MountQuickDeck so UnmountQuickDeck can make it the content again.
    /// </summary>
    private Grid? _quickDeckOriginal;
    private StackPanel? _quickDeckHeader;
    private Button? _quickDeckEntry;
    private MenuFlyoutItem? _quickDeckMenu;
    private MenuFlyoutItem? _quickDeckUpdateMenu;
    private MenuFlyoutSeparator? _quickDeckSeparator;
    /// <summary>
    /// Non-null only while a deck is mounted; MountQuickDeck refuses a second mount while it is
    /// set.
    /// </summary>
    private FrameworkElement? _quickDeckPanel;
    /// <summary>
    /// True while code writes TitleBox.Text, so OnTitleTextChanged does not copy that text back
    /// into the view model.
    /// </summary>
    private bool _syncingTitle;
    /// <summary>
    /// Null when no controller was supplied; RefreshPace and the pace flyout handlers then do
    /// nothing.
    /// </summary>
    private readonly PaceController? _pace;
    /// <summary>
    /// The learn-words dialog while it is open; it blocks a second dialog and lets script switches
    /// and locking hide it.
    /// </summary>
    private ContentDialog? _learnDialog;

    public ScriptEditorView(ScriptEditorViewModel viewModel, ITextServices text, PaceController? pace = null)
    {
        this.ViewModel = viewModel;
        _pace = pace;
        // XAML-named elements such as Box, SpotMargin, ToolsContent and PaceContent exist only
        // after this call, so every line below must follow it.
        this.InitializeComponent();
        this.Box.Services = new TextServicesAdapter(text);
        this.SpotMargin.Attach(this.Box, viewModel);
        this.Box.TextEdited += this.OnTextEdited;
        viewModel.ScriptShown += this.OnScriptShown;
        // The box's RegisterUndo handles title undo requests raised by the view model.
        viewModel.TitleUndoRequested += this.Box.RegisterUndo;
        viewModel.PropertyChanged += this.OnViewModelChanged;
        this.ToolsContent.CleanUpRequested += this.OnCleanUp;
        this.ToolsContent.SpeechFormsApplyRequested += this.OnSpeechFormsApply;
        // Picking an outline entry closes the tools flyout, then selects that range in the box.
        this.ToolsContent.OutlineSelected += range =>
        {
            this.ToolsFlyout.Hide();
            this.Box.SelectRange(range);
        };
        // Content is loaded into the box only once it has loaded, by way of ShowCurrent.
        this.Box.Loaded += (_, _) => this.ShowCurrent();
        if (pace is not null)
        {
            this.PaceContent.Saved += this.RefreshPace;
            pace.Changed += this.OnPaceChanged;
            // Removes the controller handler when the view unloads, so the controller no longer
            // calls into this view.
            this.Unloaded += (_, _) => pace.Changed -= this.OnPaceChanged;
            this.RefreshPace();
        }
    }

    public ScriptEditorViewModel ViewModel { get; }

    public MarkupRichEditBox TextControl => this.Box;

    /// <summary>
    /// Returns false and changes nothing if a deck is already mounted, if Content is not a Grid, or
    /// if that grid has no StackPanel in row 0. On success the original grid goes into column 0 of
    /// a new host, the panel into column 1, and the entry button into the header.
    /// </summary>
    internal bool MountQuickDeck(FrameworkElement panel, Button entry, MenuFlyoutItem menu, MenuFlyoutItem updateMenu)
    {
        if (this._quickDeckPanel is not null || this.Content is not Grid original)
        {
            return false;
        }

        // The header is the first StackPanel child that sits in grid row 0.
        var header = original.Children.OfType<StackPanel>().FirstOrDefault(child => Grid.GetRow(child) == 0);
        if (header is null)
        {
            return false;
        }

        this._quickDeckOriginal = original;
        this._quickDeckHeader = header;
        this._quickDeckEntry = entry;
        this._quickDeckMenu = menu;
        this._quickDeckUpdateMenu = updateMenu;
        this._quickDeckPanel = panel;

        // Column 0 is star-sized for the editor and column 1 is auto-sized for the panel. Because
        // the panel starts collapsed, the layout looks the same until something shows it.
        var host = new Grid();
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A XAML element can have only one parent, so the original grid is detached from this
        // control before it is added to the host.
        this.Content = null;
        host.Children.Add(original);
        Grid.SetColumn(panel, 1);
        panel.Visibility = Visibility.Collapsed;
        host.Children.Add(panel);
        this.Content = host;
        header.Children.Add(entry);

        // Menu items are added only if the context flyout is a MenuFlyout; otherwise the separator
        // stays null and unmount skips it.
        if (this.Box.ContextFlyout is MenuFlyout contextMenu)
        {
            this._quickDeckSeparator = new MenuFlyoutSeparator();
            contextMenu.Items.Add(this._quickDeckSeparator);
            contextMenu.Items.Add(menu);
            contextMenu.Items.Add(updateMenu);
        }

        return true;
    }

    /// <summary>
    /// Reverses MountQuickDeck. Each removal checks its own field, so with nothing mounted every
    /// branch is skipped and only the fields are reset.
    /// </summary>
    internal void UnmountQuickDeck()
    {
        if (this._quickDeckEntry is { } entry)
        {
            this._quickDeckHeader?.Children.Remove(entry);
        }

        if (this.Box.ContextFlyout is MenuFlyout contextMenu)
        {
            if (this._quickDeckMenu is { } menu)
            {
                contextMenu.Items.Remove(menu);
            }

            if (this._quickDeckUpdateMenu is { } updateMenu)
            {
                contextMenu.Items.Remove(updateMenu);
            }

            if (this._quickDeckSeparator is { } separator)
            {
                contextMenu.Items.Remove(separator);
            }
        }

        if (this._quickDeckOriginal is { } original && this.Content is Grid host)
        {
            // Clearing the host detaches the original grid, and Content is nulled, before the grid
            // is set as Content again, for the same single-parent rule.
            host.Children.Clear();
            this.Content = null;
            this.Content = original;
        }

        this._quickDeckOriginal = null;
        this._quickDeckHeader = null;
        this._quickDeckEntry = null;
        this._quickDeckMenu = null;
        this._quickDeckUpdateMenu = null;
        this._quickDeckSeparator = null;
        this._quickDeckPanel = null;
    }

    public async System.Threading.Tasks.Task ShowLearnWordsAsync(IReadOnlyList<string>? focus = null)
    {
        // Returns without showing anything if a dialog is already open, the script cannot be
        // edited, or there is no LearnWords model.
        if (this._learnDialog is not null || !this.ViewModel.CanEdit || this.ViewModel.LearnWords is not { } model)
        {
            return;
        }
        if (!model.Ready)
        {
            await this.ViewModel.RefreshLearnWordsAsync();
        }

        // After a refresh, the view model's LearnWordsReady flag decides whether the dialog opens.
        if (!this.ViewModel.LearnWordsReady)
        {
            return;
        }

        model.Focus(focus);
        var card = new LearnWordsCard(model);
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            RequestedTheme = this.ActualTheme,
            Title = "Pronunciation help",
            Content = card,
            PrimaryButtonText = "Done",
            SecondaryButtonText = "Later",
            DefaultButton = ContentDialogButton.None,
        };
        this._learnDialog = dialog;
        try
        {
            // Only the secondary "Later" button calls model.Later. Done, or a Hide from
            // OnScriptShown or locking, records nothing.
            if (await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Secondary)
            {
                model.Later();
            }
        }
        finally
        {
            // Runs even when showing the dialog throws, so the card is disconnected and a later
            // call can open a new dialog.
            card.Disconnect();
            this._learnDialog = null;
        }
    }

    private async void OnLearnWordsClick(object sender, RoutedEventArgs e) =>
        await this.ShowLearnWordsAsync();

    public void FocusTitle()
    {
        this.TitleBox.Focus(FocusState.Programmatic);
        this.TitleBox.SelectAll();
    }

    /// <summary>
    /// The title write is wrapped in the sync flag so it is not echoed back. The box, placeholder,
    /// margin and pace button are then updated for the current script.
    /// </summary>
    private void ShowCurrent()
    {
        this._syncingTitle = true;
        this.TitleBox.Text = this.ViewModel.TitleText;
        this._syncingTitle = false;
        this.Box.LoadScript(this.ViewModel.Content);
        this.UpdatePlaceholder();
        this.SpotMargin.Redraw();
        this.RefreshPace();
    }

    private void OnScriptShown(object? sender, EventArgs e)
    {
        // An open learn-words dialog belongs to the previous script, so it is closed before the
        // new one is shown.
        this._learnDialog?.Hide();
        this.ShowCurrent();
    }

    private void OnTextEdited(string text)
    {
        this.ViewModel.ContentEdited(text);
        this.UpdatePlaceholder();
    }

    /// <summary>
    /// Visible only when a script is shown and the box is empty; with no script at all the
    /// placeholder stays collapsed.
    /// </summary>
    private void UpdatePlaceholder() =>
        this.PlaceholderText.Visibility = this.ViewModel.HasScript && this.Box.ScriptText.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ScriptEditorViewModel.TitleText):
                // Typing sets TitleText, which raises this event again. The text then already
                // matches, so the caret is not moved; only changes from elsewhere rewrite the box
                // and place the caret at the end.
                if (!string.Equals(this.TitleBox.Text, this.ViewModel.TitleText, StringComparison.Ordinal))
                {
                    this._syncingTitle = true;
                    this.TitleBox.Text = this.ViewModel.TitleText;
                    this.TitleBox.SelectionStart = this.TitleBox.Text.Length;
                    this._syncingTitle = false;
                }

                break;
            case nameof(ScriptEditorViewModel.IsLocked):
                // Locking closes the tools flyout, the tricky flyout and the learn-words dialog,
                // so no edits can start from them.
                if (this.ViewModel.IsLocked)
                {
                    this.ToolsFlyout.Hide();
                    this.TrickyFlyout.Hide();
                    this._learnDialog?.Hide();
                }

                this.RefreshPace();

                break;
            case nameof(ScriptEditorViewModel.ScriptId):
                this.RefreshPace();

                break;
        }
    }

    private void RefreshPace()
    {
        if (this._pace is null)
        {
            return;
        }
        // The button shows only when a script is loaded. It is enabled only if neither the view
        // model nor the pace controller's target is locked.
        this.PaceButton.Visibility = this.ViewModel.HasScript ? Visibility.Visible : Visibility.Collapsed;
        // When there is no script id, or no stored target, the target is null. ScriptCopy then gets
        // null, and the chevron is hidden.
        var target = this.ViewModel.ScriptId is { } id ? this._pace.Store.Target(id) : null;
        var text = ScriptCopy.MetaLineTarget(target);
        this.PaceButtonText.Text = text;
        this.PaceChevron.Visibility = target is null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(this.PaceButton, text);
        this.PaceButton.IsEnabled = !this.ViewModel.IsLocked && !this._pace.IsTargetLocked;
        this.PaceContent.Refresh();
    }

    private void OnPaceChanged() => this.RefreshPace();

    private void OnPaceFlyoutOpening(object? sender, object e)
    {
        if (this._pace is null || this.ViewModel.ScriptId is not { } id)
        {
            return;
        }
        // Binds each time the flyout opens, so it always targets the current script id. The lambda
        // reads the lock state when it is called, not when it was bound.
        this.PaceContent.Bind(id, this._pace, () => this.ViewModel.IsLocked);
    }

    /// <summary>
    /// Refreshing on close shows a target set in the flyout on the button.
    /// </summary>
    private void OnPaceFlyoutClosed(object? sender, object e) => this.RefreshPace();

    private void OnTitleTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!this._syncingTitle)
        {
            this.ViewModel.TitleText = this.TitleBox.Text;
        }
    }

    private void OnTitleKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Enter is marked handled, so the TextBox does not act on it. The title is committed,
            // and focus moves to the script body only if it can be edited.
            e.Handled = true;
            this.ViewModel.CommitTitle();
            if (this.ViewModel.CanEdit)
            {
                this.Box.Focus(FocusState.Programmatic);
            }
        }
    }

    private void OnTitleLostFocus(object sender, RoutedEventArgs e) => this.ViewModel.CommitTitle();

    private void OnLicenceOptions(object sender, RoutedEventArgs e) =>
        this.ViewModel.ShowLicenceOptions();

    private void OnCleanUp()
    {
        this.ToolsFlyout.Hide();
        var cleaned = this.ViewModel.CleanedContent();
        // The whole text is replaced with the view model's cleaned version.
        this.Box.ReplaceAll(cleaned);
    }

    private void OnSpeechFormsApply(IReadOnlyList<string> ids)
    {
        this.ToolsFlyout.Hide();
        var rewritten = this.ViewModel.ApplySpeechForms(ids);
        // A null result means nothing was rewritten, and the box is left as it is.
        if (rewritten is not null)
        {
            this.Box.ReplaceAll(rewritten);
        }
    }

    /// <summary>
    /// The tools are filled again on every opening, from the view model's current state.
    /// </summary>
    private void OnToolsFlyoutOpening(object sender, object e) =>
        this.ToolsContent.Populate(this.ViewModel.DocumentTools, this.ViewModel.Outline, this.ViewModel.SpeechForms);

    private void OnTrickyFlyoutOpening(object sender, object e)
    {
        // The list is rebuilt on every opening: a heading, then one row per spot with its title,
        // its first text (or an empty string if it has none), and two buttons.
        this.TrickyList.Children.Clear();
        this.TrickyList.Children.Add(new TextBlock { Text = "Tricky Spots", FontWeight = FontWeights.Bold });
        foreach (var spot in this.ViewModel.TrickySpots)
        {
            var row = new StackPanel { Spacing = 4 };
            AutomationProperties.SetName(row, TrickySpotMargin.TitleOf(spot.Kind));
            row.Children.Add(new TextBlock { Text = TrickySpotMargin.TitleOf(spot.Kind), FontWeight = FontWeights.Medium });
            row.Children.Add(new TextBlock { Text = spot.Texts.Count > 0 ? spot.Texts[0] : "", TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var capture = spot;
            var showBoth = new Button { Content = "Show Both" };
            // Both buttons close the flyout and call Show: "Show Both" passes true and "Edit First
            // Words" passes false.
            showBoth.Click += (_, _) => { this.TrickyFlyout.Hide(); TrickySpotMargin.Show(this.Box, capture, true); };
            var editFirst = new Button { Content = "Edit First Words" };
            editFirst.Click += (_, _) => { this.TrickyFlyout.Hide(); TrickySpotMargin.Show(this.Box, capture, false); };
            buttons.Children.Add(showBoth); buttons.Children.Add(editFirst);
            row.Children.Add(buttons);
            this.TrickyList.Children.Add(row);
        }
    }

    private async void OnSplitClick(object sender, RoutedEventArgs e)
    {
        var parts = await this.ViewModel.PlanSplitAsync();
        // An empty plan shows no dialog.
        if (parts.Count == 0)
        {
            return;
        }

        var content = new StackPanel { Spacing = 8, Width = 400 };
        content.Children.Add(new TextBlock
        {
            Text = $"RALVALIA will make {parts.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)} scripts from this one, each short enough to follow. Your original stays as it is.",
            TextWrapping = TextWrapping.Wrap,
        });
        var index = 1;
        foreach (var part in parts)
        {
            // A null separator splits on whitespace. The count of 6 stops the split after five
            // words and leaves the rest in a sixth piece, which Take(5) drops. For example, "a b c
            // d e f g" becomes "Part 1 · a b c d e…", and the ellipsis is added even when there
            // are fewer words.
            var words = part.Content.Split((char[]?)null, 6, StringSplitOptions.RemoveEmptyEntries).Take(5);
            content.Children.Add(new TextBlock
            {
                Text = $"Part {index.ToString(System.Globalization.CultureInfo.CurrentCulture)} · {string.Join(' ', words)}…",
                TextWrapping = TextWrapping.Wrap,
            });
            index++;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "Split Script",
            Content = new ScrollViewer { Content = content, MaxHeight = 320 },
            PrimaryButtonText = "Split",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The split is applied only on the Split button; Cancel leaves the plan unused.
        if (await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Primary)
        {
            this.ViewModel.ApplySplit(parts);
        }
    }
}
