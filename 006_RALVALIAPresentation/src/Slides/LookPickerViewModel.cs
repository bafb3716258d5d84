/*
 * Loads look previews from the document, shows them as selectable cards in a three-column grid,
 * and applies the chosen look when Done is pressed. InitializeAsync fills Looks and preselects the
 * current look. MoveSelection moves the selection by grid steps. DoneAsync applies the selection
 * only when it differs from the current look and then closes through the navigator. All async work
 * shares one lifetime token that Dispose cancels: a cancellation caused by it is swallowed, and
 * any other failure is shown as ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;
using System.Collections.ObjectModel;

namespace RALVALIA.Presentation.Slides;

/// <summary>The read-only looks showcase; core renders every card preview.</summary>
public sealed class LookPickerViewModel : ObservableObject, IDisposable
{
    readonly ISlidesDocument _document;
    readonly ISlidesNavigator _navigator;
    readonly CancellationTokenSource _lifetime = new();
    LookCardItem? _selectedLook;
    string? _currentLook;
    string _errorMessage = "";
    /// <summary>
    /// _selectionLocked freezes SelectedLook while DoneAsync runs, and _applying keeps Cancel
    /// disabled for the same span.
    /// </summary>
    bool _busy, _applying, _disposed, _selectionLocked;
    public ObservableCollection<LookCardItem> Looks { get; } = new();
    public LookPickerViewModel(ISlidesDocument document, ISlidesNavigator navigator)
    {
        _document = document;
        _navigator = navigator;
        DoneCommand = new AsyncRelayCommand(DoneAsync, () => !_disposed && !IsBusy);
        CancelCommand = new AsyncRelayCommand(_navigator.CloseLooksAsync, () => !_disposed && !_applying);
    }
    public LookCardItem? SelectedLook
    {
        get => _selectedLook;
        set
        {
            // Ignored while locked or unchanged. Otherwise only the card that is the new value by
            // reference is marked selected, and a null value clears every mark.
            if (_selectionLocked || !SetProperty(ref _selectedLook, value)) return;
            foreach (var item in Looks) item.IsSelected = ReferenceEquals(item, value);
        }
    }
    public IAsyncRelayCommand DoneCommand { get; }
    public IAsyncRelayCommand CancelCommand { get; }
    public bool IsBusy
    {
        get => _busy;
        // Both commands depend on IsBusy, so their enabled state is refreshed on every change.
        private set { SetProperty(ref _busy, value); DoneCommand.NotifyCanExecuteChanged(); CancelCommand.NotifyCanExecuteChanged(); }
    }
    public string ErrorMessage { get => _errorMessage; private set { SetProperty(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => ErrorMessage.Length > 0;
    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _document.LooksPreviewsAsync(_lifetime.Token);
            // After Dispose the loaded results are dropped without touching Looks.
            if (_lifetime.IsCancellationRequested) return;
            _currentLook = result.CurrentLook;
            Looks.Clear();
            foreach (var look in result.Looks) Looks.Add(new LookCardItem(look));
            // Stays null when no card matches the current look.
            SelectedLook = Looks.FirstOrDefault(item => item.Id == _currentLook);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }
    public void MoveSelection(int columns, int rows)
    {
        if (Looks.Count == 0 || IsBusy) return;
        int index = SelectedLook is null ? -1 : Looks.IndexOf(SelectedLook);
        // With no selection, any move selects the first card.
        if (index < 0) { SelectedLook = Looks[0]; return; }
        // Row and column are clamped to the three-column grid, then the index is capped at the
        // last card for a short final row. With 7 looks, index 4 and rows +1: row becomes 2,
        // column stays 1, and index 7 is capped to 6.
        int row = Math.Clamp(index / 3 + rows, 0, (Looks.Count - 1) / 3);
        int column = Math.Clamp(index % 3 + columns, 0, 2);
        SelectedLook = Looks[Math.Min(Looks.Count - 1, row * 3 + column)];
    }
    async Task DoneAsync()
    {
        // The id is captured before locking, so later selection changes cannot alter what is
        // applied.
        string? selectedId = SelectedLook?.Id;
        _selectionLocked = true;
        // _applying is set before IsBusy so the refresh inside the IsBusy setter already disables
        // Cancel; the finally block clears them in the same order.
        _applying = true;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // Choosing the current look, or no look, skips the apply and only closes.
            if (selectedId is not null && selectedId != _currentLook)
            {
                await _document.LooksApplyAsync(new LooksApplyRequest { Look = selectedId }, _lifetime.Token);
                _currentLook = selectedId;
                foreach (var item in Looks) item.IsCurrent = item.Id == selectedId;
            }
            // On a failure the picker stays open and shows the error instead of closing.
            if (!_lifetime.IsCancellationRequested) await _navigator.CloseLooksAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { _selectionLocked = false; _applying = false; IsBusy = false; }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        DoneCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }
}

public sealed class LookCardItem : ObservableObject
{
    readonly LookPreviewSet _preview;
    bool _isSelected;
    bool _isCurrent;
    /// <summary>
    /// The current flag is copied once from the preview; afterwards only the picker changes it,
    /// after a successful apply.
    /// </summary>
    public LookCardItem(LookPreviewSet preview) { _preview = preview; _isCurrent = preview.IsCurrent; }
    public string Id => _preview.Id;
    public string Name => _preview.Name;
    public IReadOnlyList<DisplayList> Previews => _preview.Previews;
    /// <summary>
    /// Previews are read by position, and each slot is null when the list is shorter.
    /// </summary>
    public DisplayList? Preview => _preview.Previews.ElementAtOrDefault(0);
    public DisplayList? NumberPreview => _preview.Previews.ElementAtOrDefault(1);
    public DisplayList? QuotePreview => _preview.Previews.ElementAtOrDefault(2);
    public DisplayList? ChartPreview => _preview.Previews.ElementAtOrDefault(3);
    public bool IsSelected
    {
        get => _isSelected;
        set { if (SetProperty(ref _isSelected, value)) OnPropertyChanged(nameof(AccessibleState)); }
    }
    public bool IsCurrent
    {
        get => _isCurrent;
        set { if (SetProperty(ref _isCurrent, value)) OnPropertyChanged(nameof(AccessibleState)); }
    }
    /// <summary>
    /// Selected takes precedence when a card is both selected and current.
    /// </summary>
    public string AccessibleState => IsSelected ? "Selected" : IsCurrent ? "Current look" : "";
    public string AccessibleHint => "Press Done to restyle every slide in this look.";
    /// <summary>The card's name in the talk composer, where a look is chosen for the slides to be made.</summary>
    public string ComposerName => Name + " look";
}
