/*
 * Exposes the fixed share-screen wording and decides when the choose-audience action is available,
 * based on presentation state and the editor. Update swaps in a new PresentState, and
 * RefreshCommands re-raises every property and the command's CanExecute. This is needed because
 * the bool properties are computed from the state and the editor each time they are read, not
 * stored.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using CommunityToolkit.Mvvm.Input;

namespace RALVALIA.Presentation.Slides;

/// <summary>Zoom, Teams and Meet entry, editor-only and changing with presentation state; native windows arrive later.</summary>
public sealed partial class SlidesShareViewModel : ObservableObject
{
    private readonly SlidesEditorViewModel _editor;
    private readonly Func<Task>? _chooseAudience;
    private PresentState _state;

    public SlidesShareViewModel(SlidesEditorViewModel editor, Func<Task>? chooseAudience = null)
    {
        _editor = editor;
        _chooseAudience = chooseAudience;
        _state = new PresentState();
        Heading = "Share your presentation";
        CallInstructions = "In Zoom, Teams, Meet or Webex: Share → Window → RALVALIA Audience.";
        PrivacyLine = "Share only Audience to keep your script private";
        RehearsalLine = "Rehearsal stays private. End rehearsal to share or record.";
        CameraLine = "RALVALIA Camera · Coming soon";
        LiveLine = "Coming soon";
    }

    public string Heading { get; }
    public string CallInstructions { get; }
    public string PrivacyLine { get; }
    public string RehearsalLine { get; }
    public bool IsRehearsing => _state.IsRehearsing;
    public bool ShowsChooseAudience => !_state.IsPresenting;
    /// <summary>
    /// Nothing here listens to the editor, so RefreshCommands must be called whenever its
    /// CanPresent may have changed.
    /// </summary>
    public bool CanChooseAudience => _chooseAudience is not null && ShowsChooseAudience
                                     && !IsRehearsing && _editor.CanPresent;
    public string CameraLine { get; }
    public string LiveLine { get; }
    public bool CanUseCamera { get; }
    public bool CanStream { get; }

    public void Update(PresentState state)
    {
        // A null state falls back to a fresh PresentState, so the computed properties can read it
        // without null checks.
        _state = state ?? new PresentState();
        RefreshCommands();
    }

    public void RefreshCommands()
    {
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        ChooseAudienceCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanChooseAudience))]
    private Task ChooseAudienceAsync() =>
        CanChooseAudience && _chooseAudience is not null ? _chooseAudience() : Task.CompletedTask;
}
