using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>The composer: the talk as typed or pasted, the look its slides get, and the writer choice.</summary>
public sealed class TalkComposerViewModel : ObservableObject
{
    private readonly ISlidesCore _core;
    private readonly ISlidesNavigator _navigator;
    private string _talk;
    private string _look;
    private string _errorMessage = "";

    public TalkComposerViewModel(ISlidesCore core, ISlidesNavigator navigator, string talk, string look, SmartSlidesPreferences? smartPreferences = null)
    {
        _core = core;
        _navigator = navigator;
        _talk = talk;
        _look = look;
        SmartPreferences = smartPreferences;
        MakeSlidesCommand = new AsyncRelayCommand(() => _navigator.ShowMakingAsync(Talk, Look), () => !string.IsNullOrWhiteSpace(Talk));
    }

    /// <summary>Null when Smart Slides are not offered; the writer picker then stays on plain slides.</summary>
    public SmartSlidesPreferences? SmartPreferences { get; }
    public ObservableCollection<LookCardItem> Looks { get; } = new();
    public IAsyncRelayCommand MakeSlidesCommand { get; }

    public string Talk
    {
        get => _talk;
        set { if (SetProperty(ref _talk, value)) MakeSlidesCommand.NotifyCanExecuteChanged(); }
    }

    public string Look
    {
        get => _look;
        // A looks grid that loses its items writes back null; the chosen look stays.
        set { if (value is not null && SetProperty(ref _look, value)) foreach (var item in Looks) item.IsSelected = item.Id == value; }
    }

    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    /// <summary>Loads the look cards, marking the chosen look.</summary>
    public async Task InitializeAsync()
    {
        try
        {
            var result = await _core.LooksPreviewsAsync();
            Looks.Clear();
            foreach (var look in result.Looks) Looks.Add(new LookCardItem(look) { IsSelected = look.Id == Look });
            ErrorMessage = "";
        }
        catch (SlidesException ex) { ErrorMessage = ex.Message; }
    }
}
