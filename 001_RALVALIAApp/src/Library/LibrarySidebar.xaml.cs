/*
 * Shows the view model's grouped scripts in a list and keeps the list's selection and the view
 * model's SelectedId in step in both directions. It also builds each row's right-click menu fresh
 * when asked, and puts deletion and emptying the trash behind confirmation dialogs. Attach must
 * run before anything shows, since it hooks GroupsChanged and SelectedId changes to Rebind and
 * SyncSelection. The _syncing flag marks selection changes made by code, so OnSelectionChanged
 * does not send them back as clicks. The _dialogOpen flag allows only one confirmation dialog at a
 * time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.Core.Copy;
using RALVALIA.Core.Library;
using RALVALIA.Presentation;
using VirtualKey = Windows.System.VirtualKey;

namespace RALVALIA.App.Library;

// The library's sidebar: the grouped script list, its empty, no-results and
// undo lines, and each script's own right-click menu.
public sealed partial class LibrarySidebar : UserControl
{
    /// <summary>
    /// True only while code sets the list's source or selection, so OnSelectionChanged ignores the
    /// events those writes raise.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set while a confirmation dialog is awaited; both Confirm methods return at once when it is
    /// set, so a second Delete press cannot stack another dialog.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// The row whose IsSelected this control last set, so MarkSelected can clear exactly that row.
    /// </summary>
    private ScriptRowViewModel? _selectedRow;

    public LibrarySidebar() => InitializeComponent();

    /// <summary>
    /// Reads the CollectionViewSource under the key "Sections" in this control's resources; the
    /// cast throws if that resource is missing or of another type.
    /// </summary>
    private Microsoft.UI.Xaml.Data.CollectionViewSource Sections
        => (Microsoft.UI.Xaml.Data.CollectionViewSource)Resources["Sections"];

    public LibraryViewModel? ViewModel { get; private set; }

    public void Attach(LibraryViewModel viewModel)
    {
        ViewModel = viewModel;
        viewModel.GroupsChanged += (_, _) => Rebind();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LibraryViewModel.SelectedId))
            {
                SyncSelection();
            }
        };
        // ViewModel is only now set, so the x:Bind bindings are refreshed before the list is
        // filled.
        Bindings.Update();
        Rebind();
    }

    public void FocusList() => List.Focus(FocusState.Programmatic);

    private void Rebind()
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // Swapping the source can disturb the selection; any SelectionChanged raised here is
        // ignored, and SyncSelection below restores the current script.
        _syncing = true;
        try
        {
            Sections.Source = viewModel.Groups;
            List.ItemsSource = Sections.View;
        }
        finally
        {
            _syncing = false;
        }

        SyncSelection();
    }

    private void SyncSelection()
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // The current script is the list's selection only while its row is visible.
        var row = viewModel.SelectedId is { } id && viewModel.IsRowVisible(id)
            ? viewModel.FindRow(id)
            : null;
        _syncing = true;
        try
        {
            // The selection is assigned only when it differs by reference, so an unchanged row is
            // not set again.
            if (!ReferenceEquals(List.SelectedItem, row))
            {
                List.SelectedItem = row;
            }

            MarkSelected(row);
        }
        finally
        {
            _syncing = false;
        }

        // Scrolls only to a visible row, and only when TakeScrollToSelection returns true; Leading
        // alignment puts the row at the top of the viewport.
        if (row is not null && viewModel.TakeScrollToSelection())
        {
            List.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);
        }
    }

    /// <summary>
    /// Keeps at most one row flagged by this control: the old row is cleared and the new one set;
    /// the same row returns early, and null only clears.
    /// </summary>
    private void MarkSelected(ScriptRowViewModel? row)
    {
        if (ReferenceEquals(_selectedRow, row))
        {
            return;
        }

        if (_selectedRow is not null)
        {
            _selectedRow.IsSelected = false;
        }

        _selectedRow = row;
        if (row is not null)
        {
            row.IsSelected = true;
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || ViewModel is not { } viewModel)
        {
            return;
        }

        var row = List.SelectedItem as ScriptRowViewModel;
        // Example: A is current, CanChangeScript is false, and the user clicks B; A keeps
        // IsSelected, B is not marked, and SelectFromList receives B's id.
        if (!viewModel.CanChangeScript
            && row?.Id != viewModel.SelectedId)
        {
            // The script can't change right now: hand the click to the view
            // model without marking the new row.
            viewModel.SelectFromList(row?.Id);
            return;
        }

        // The row is marked before the view model is told; the SelectedId change then runs
        // SyncSelection, which finds the row already selected and marked.
        MarkSelected(row);
        viewModel.SelectFromList(row?.Id);
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        // Acts only when a view model exists and UndoOffer is non-null.
        if (ViewModel is { UndoOffer: { } offer } viewModel)
        {
            viewModel.PutBack(offer.Id);
        }
    }

    private async void OnListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Delete with a current script is taken; every other key keeps the list's own
        // handling.
        if (e.Key != VirtualKey.Delete || ViewModel?.SelectedId is not { } id)
        {
            return;
        }

        // Handled is set before the await, because routing goes on once the method yields.
        e.Handled = true;
        await ConfirmDeleteAsync(id);
    }

    // Right-click anywhere on a row is the script's own menu. Without a
    // pointer position the menu falls back to the focused row, or the
    // selection when focus strayed, beside that row.
    private void OnContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        // TryGetPosition gives a point for pointer requests and fails for keyboard requests such
        // as the context-menu key.
        var atPointer = e.TryGetPosition(sender, out var point);
        var row = RowAbove(e.OriginalSource as DependencyObject);
        // A pointer request that lands outside any row gets no menu; only a keyboard request uses
        // the fallback.
        if (row is null && !atPointer)
        {
            row = (XamlRoot is not null
                ? RowAbove(FocusManager.GetFocusedElement(XamlRoot) as DependencyObject)
                : null)
                ?? List.SelectedItem as ScriptRowViewModel;
        }

        if (row is null)
        {
            return;
        }

        e.Handled = true;
        var menu = BuildMenu(viewModel, row);
        if (atPointer)
        {
            menu.ShowAt(sender, new FlyoutShowOptions { Position = point });
        }
        else
        {
            // ContainerFromItem returns null for a row with no container; the menu then anchors on
            // the list itself.
            menu.ShowAt(List.ContainerFromItem(row) as FrameworkElement ?? List);
        }
    }

    /// <summary>
    /// Walks up the visual parents to the first FrameworkElement whose DataContext is a script row;
    /// returns null when the root is passed.
    /// </summary>
    private static ScriptRowViewModel? RowAbove(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is FrameworkElement { DataContext: ScriptRowViewModel row })
            {
                return row;
            }

            element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
        }

        return null;
    }

    /// <summary>
    /// Built new on each request, so labels, enabled states and the trash list match the state at
    /// that moment; each handler captures this row's Id.
    /// </summary>
    private MenuFlyout BuildMenu(LibraryViewModel viewModel, ScriptRowViewModel row)
    {
        var menu = new MenuFlyout();
        FlyoutNames.Name(menu, "Script actions");
        var pin = new MenuFlyoutItem
        {
            Text = row.IsPinned ? "Unpin" : "Pin",
            Icon = new FontIcon { Glyph = row.IsPinned ? "\uE77A" : "\uE718" },
        };
        pin.Click += (_, _) => viewModel.TogglePin(row.Id);
        menu.Items.Add(pin);

        var duplicate = new MenuFlyoutItem
        {
            Text = "Duplicate",
            Icon = new FontIcon { Glyph = "\uE8C8" },
        };
        duplicate.Click += (_, _) => viewModel.Duplicate(row.Id);
        menu.Items.Add(duplicate);
        var rename = new MenuFlyoutItem
        {
            Text = "Rename",
            Icon = new FontIcon { Glyph = "\uE8AC" },
        };
        rename.Click += (_, _) => viewModel.Rename(row.Id);
        menu.Items.Add(rename);
        var practice = new MenuFlyoutItem
        {
            Text = "Practice Run",
            Icon = new FontIcon { Glyph = "\uE768" },
            IsEnabled = viewModel.PracticeRunAvailable && !viewModel.IsTalkLive,
        };
        if (!viewModel.PracticeRunAvailable)
        {
            ToolTipService.SetToolTip(practice, "Coming soon");
        }

        practice.Click += (_, _) => viewModel.PracticeRun(row.Id);
        menu.Items.Add(practice);
        menu.Items.Add(new MenuFlyoutSeparator());
        var delete = new MenuFlyoutItem
        {
            Text = "Move to Trash",
            Icon = new FontIcon { Glyph = "\uE74D" },
            IsEnabled = viewModel.CanDelete,
        };
        // Uses the same confirmation as the Delete key.
        delete.Click += async (_, _) => await ConfirmDeleteAsync(row.Id);
        menu.Items.Add(delete);
        menu.Items.Add(BuildRecentlyDeleted(viewModel));
        return menu;
    }

    private MenuFlyoutSubItem BuildRecentlyDeleted(LibraryViewModel viewModel)
    {
        // Disabled while CanChangeScript is false; an empty trash gives one disabled line and no
        // Empty Trash item.
        var recent = new MenuFlyoutSubItem
        {
            Text = "Recently Deleted",
            IsEnabled = viewModel.CanChangeScript,
        };
        if (viewModel.Trash.Entries.Count == 0)
        {
            recent.Items.Add(new MenuFlyoutItem
            {
                Text = "No Deleted Scripts",
                IsEnabled = false,
            });
            return recent;
        }

        // Lists at most the first 30 entries in the order Trash.Entries gives them; each item
        // restores its own entry.
        foreach (var entry in viewModel.Trash.Entries.Take(30))
        {
            var item = new MenuFlyoutItem
            {
                Text = ScriptCopy.RecentlyDeletedItem(entry.Name, entry.TrashedAt),
            };
            item.Click += (_, _) => viewModel.PutBack(entry.Id);
            recent.Items.Add(item);
        }

        recent.Items.Add(new MenuFlyoutSeparator());
        var empty = new MenuFlyoutItem { Text = "Empty Trash…" };
        empty.Click += async (_, _) => await ConfirmEmptyTrashAsync();
        recent.Items.Add(empty);
        return recent;
    }

    public async Task ConfirmEmptyTrashAsync()
    {
        // Does nothing if a dialog is open, there is no view model or XamlRoot, or the trash is
        // empty.
        if (_dialogOpen || ViewModel is not { } viewModel || viewModel.Trash.Entries.Count == 0
            || XamlRoot is null)
        {
            return;
        }

        _dialogOpen = true;
        try
        {
            // The theme is copied from the root content so the dialog matches the window; Close is
            // the default button, so Enter cancels.
            var result = await DialogFit.ShowFittedAsync(new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = (XamlRoot.Content as FrameworkElement)?.RequestedTheme
                    ?? ElementTheme.Default,
                Title = "Empty RALVALIA’s Trash?",
                Content = ScriptCopy.EmptyTrashMessage(viewModel.Trash.Entries.Count),
                PrimaryButtonText = "Empty Trash",
                PrimaryButtonStyle = (Style)Resources["DestructiveButtonStyle"],
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            });
            if (result == ContentDialogResult.Primary)
            {
                viewModel.EmptyTrash();
            }
        }
        finally
        {
            // Cleared in finally, so a dialog that throws does not block later dialogs.
            _dialogOpen = false;
        }
    }

    public async Task ConfirmDeleteAsync(Guid id)
    {
        if (_dialogOpen || ViewModel is not { } viewModel
            || viewModel.PrepareDelete(id) is not { } prompt
            || XamlRoot is null)
        {
            return;
        }

        _dialogOpen = true;
        try
        {
            var result = await DialogFit.ShowFittedAsync(new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = (XamlRoot.Content as FrameworkElement)?.RequestedTheme
                    ?? ElementTheme.Default,
                Title = prompt.Title,
                Content = prompt.Message,
                PrimaryButtonText = "Move to Trash",
                PrimaryButtonStyle = (Style)Resources["DestructiveButtonStyle"],
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            });
            if (result == ContentDialogResult.Primary)
            {
                // Deletes the id carried by the prompt, not the argument.
                viewModel.Delete(prompt.Id);
            }
        }
        finally
        {
            _dialogOpen = false;
        }
    }
}
