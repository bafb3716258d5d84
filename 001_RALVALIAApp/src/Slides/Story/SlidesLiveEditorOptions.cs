using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Story;

/// <summary>
/// The format panel's live-slide switches: live slides and focus, written through the editor's
/// story model and shown again from it after each write.
/// </summary>
public sealed partial class SlidesLiveEditorOptions : UserControl
{
    private readonly SlidesStoryViewModel _model;
    private readonly ToggleSwitch _live = new() { Header = "Live slides" };
    private readonly ToggleSwitch _focus = new() { Header = "Focus" };
    private CancellationTokenSource? _lifetime;
    private bool _updating;

    public SlidesLiveEditorOptions(SlidesEditorViewModel editor)
    {
        _model = editor.Story;
        Content = new StackPanel { Spacing = 8, Children = { _live, _focus } };
        _live.Toggled += async (_, _) => { if (!_updating && IsLoaded) { await _model.SetLiveEnabledAsync(_live.IsOn, Lifetime); Show(); } };
        _focus.Toggled += async (_, _) => { if (!_updating && IsLoaded) { await _model.SetFocusEnabledAsync(_focus.IsOn, Lifetime); Show(); } };
        Loaded += (_, _) => { _lifetime = new CancellationTokenSource(); _model.PropertyChanged += OnModelChanged; Show(); };
        Unloaded += (_, _) => { _model.PropertyChanged -= OnModelChanged; _lifetime?.Cancel(); _lifetime?.Dispose(); _lifetime = null; };
        Show();
    }

    private CancellationToken Lifetime => _lifetime?.Token ?? new CancellationToken(true);

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(SlidesStoryViewModel.LiveEnabled) or nameof(SlidesStoryViewModel.FocusEnabled) or nameof(SlidesStoryViewModel.CanEdit) or "" or null) Show();
    }

    private void Show()
    {
        // Filling the switches raises Toggled; the flag keeps that from being sent back as input.
        _updating = true;
        try
        {
            _live.IsOn = _model.LiveEnabled;
            _focus.IsOn = _model.FocusEnabled;
            _live.IsEnabled = _focus.IsEnabled = _model.CanEdit;
        }
        finally { _updating = false; }
    }
}
