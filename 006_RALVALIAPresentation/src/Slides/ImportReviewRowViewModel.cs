/*
 * Presents one import-review row to the view and lets the person decide it. Keep and Reject both
 * call the owning ImportReviewViewModel's DecideAsync with this row, passing true or false. Both
 * commands are enabled only while the owner allows deciding, the row's state is "check" and it has
 * an open paragraph; Reject also needs the row's CanReject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed class ImportReviewRowViewModel : ObservableObject
{
    private readonly ReviewRow _row;
    private readonly DisplayList? _display;
    private readonly ImportReviewViewModel _owner;

    public ImportReviewRowViewModel(ReviewRow row, DisplayList? display, ImportReviewViewModel owner)
    {
        _row = row;
        _display = display;
        _owner = owner;
        KeepCommand = new AsyncRelayCommand(() => owner.DecideAsync(this, true), () => CanDecide);
        RejectCommand = new AsyncRelayCommand(() => owner.DecideAsync(this, false),
            () => CanDecide && CanReject);
    }

    public string AutomationName => _row.Label;
    public int Number => _row.SlideIndex + 1;
    public string FirstLine => _row.Line;
    public string NotSureLine => "Not sure: " + _row.Line;
    public bool IsEmpty => _row.State == "empty";
    public bool NeedsCheck => _row.State == "check";
    public bool HasWords => _row.State == "words";
    public string KeepName => "Keep on slide " + Number;
    public string RejectName => "Not on slide " + Number;
    public DisplayList? DisplayList => _display;
    /// <summary>
    /// Scales the preview to 104 units wide: a width of 1280, which is also used when no display
    /// list is given, gives 0.08125. Math.Max keeps a zero width from dividing by zero.
    /// </summary>
    public double PreviewScale => 104d / Math.Max(1, _display?.Width ?? 1280);
    public int? OpenParagraph => _row.OpenParagraph;
    public bool CanReject => _row.CanReject;

    public bool CanDecide => _owner.CanDecide && NeedsCheck && OpenParagraph is not null;

    public IAsyncRelayCommand KeepCommand { get; }
    public IAsyncRelayCommand RejectCommand { get; }

    /// <summary>
    /// The commands do not watch the owner's state, so the owner must call this when it changes to
    /// refresh CanDecide and the buttons.
    /// </summary>
    internal void NotifyActionsChanged()
    {
        OnPropertyChanged(nameof(CanDecide));
        KeepCommand.NotifyCanExecuteChanged();
        RejectCommand.NotifyCanExecuteChanged();
    }
}
