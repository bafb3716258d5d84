/*
 * Composes a new cue, or edits an existing one, on one slide: its kind, title, approval and, for
 * polls, 2 to 8 answer rows. Each answer row reports text edits and removal back to its owner,
 * which renumbers the rows and clears approval. InitializeAsync must succeed before editing: it
 * preloads an existing cue when a cue id is given and reads the anchor at the caret. Until then
 * _ready is false, so most Can properties are false. After each change, NotifyState re-raises
 * every property and command state.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

// One answer line while it is typed into the poll composer. The number is the
// row's position and Remove deletes that row.
public sealed partial class SlidesPromptAnswerViewModel : ObservableObject
{
    private readonly SlidesPromptViewModel _owner;
    private string _text;
    /// <summary>
    /// Stays 0 until the owner's RenumberAnswers assigns the row's 1-based position.
    /// </summary>
    private int _number;

    public SlidesPromptAnswerViewModel(SlidesPromptViewModel owner, string text)
    {
        _owner = owner;
        _text = text;
    }

    public string Text
    {
        get => _text;
        set
        {
            // Only a real change reaches the owner, which drops approval.
            if (SetProperty(ref _text, value))
                _owner.AnswerEdited();
        }
    }

    public int Number => _number;
    public string NumberLabel => $"{_number}.";
    public string Placeholder => $"Answer {_number}";
    public string RemoveName => $"Remove answer {_number}";

    /// <summary>
    /// Re-evaluated whenever the owner calls RefreshCommands from NotifyState.
    /// </summary>
    private bool CanRemove() => _owner.CanRemoveAnswer;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove() => _owner.RemoveAnswer(this);

    internal void SetNumber(int number)
    {
        _number = number;
        // For example, SetNumber(3) gives "3.", "Answer 3" and "Remove answer 3".
        OnPropertyChanged(string.Empty);
    }

    internal void RefreshCommands() => RemoveCommand.NotifyCanExecuteChanged();
}

public sealed record SlidesPromptKindItem(string Id, string Title);

// The cue composer: it edits the kind, title, approval, and poll answers of one
// slide cue.
public sealed partial class SlidesPromptViewModel : ObservableObject
{
    private readonly SlidesEditorViewModel _editor;
    private readonly ISlidesDocument _document;
    private readonly string _slideId;
    private readonly string? _cueId;

    private CueAnchor _anchor = new();
    private bool _approved;
    private bool _ready;
    private bool _saving;
    private bool _saved;
    private string? _error;
    private string? _imageAssetId;
    private readonly ObservableCollection<SlidesPromptAnswerViewModel> _answers = new();
    private string _kind = "poll";
    private string _title = "";

    // The cue kinds this composer offers.
    public IReadOnlyList<string> Kinds { get; } = ["poll", "definition"];
    public IReadOnlyList<SlidesPromptKindItem> KindItems { get; } =
    [
        new("poll", "Question"),
        new("definition", "Definition"),
    ];

    public SlidesPromptViewModel(
        SlidesEditorViewModel editor, ISlidesDocument document, string slideId,
        int? caret = null, string? cueId = null)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(document);
        _editor = editor;
        _document = document;
        _slideId = slideId;
        _caret = caret;
        _cueId = cueId;
        Answers = new ReadOnlyObservableCollection<SlidesPromptAnswerViewModel>(_answers);
        // A new question starts with the answers "Yes" and "No".
        ReplaceAnswers(["Yes", "No"]);
    }

    public string Heading => _cueId is null ? "Add a script cue" : "Edit script cue";
    public string SaveLabel => _cueId is null ? "Add cue" : "Save cue";
    public bool IsPoll => Kind == "poll";
    public bool IsDefinition => Kind == "definition";
    public bool IsUnsupportedKind => !IsPoll && !IsDefinition;

    public string TitlePlaceholder => IsPoll ? "Question to ask the room" : IsDefinition ? "Definition card" : "";
    public ReadOnlyObservableCollection<SlidesPromptAnswerViewModel> Answers { get; }
    // What the card will attach to.
    public string AnchorLine => _anchor.Message;
    public bool HasAnchor => _anchor.HasAnchor;

    /// <summary>
    /// Approval needs a loaded composer with an anchor and a supported kind.
    /// </summary>
    public bool CanApprove => _ready && !_saving && _anchor.HasAnchor && !IsUnsupportedKind;
    /// <summary>
    /// Poll answers are counted after trimming, with blank rows left out: rows "Yes", "  ", "No"
    /// count 2 and pass, while "Yes", "" count 1 and fail.
    /// </summary>
    public bool CanSave =>
        _ready
        && !_saving
        && !_saved
        && !IsUnsupportedKind
        && !string.IsNullOrWhiteSpace(Title)
        && (!IsPoll || TrimmedAnswers().Count is >= 2 and <= 8);
    /// <summary>
    /// The cap of 8 counts raw rows, blank ones included.
    /// </summary>
    public bool CanAddAnswer => _ready && !_saving && IsPoll && _answers.Count < 8;
    public bool IsEditing => _ready && !_saving && !_saved && !IsUnsupportedKind;
    /// <summary>
    /// An existing cue whose kind is unsupported cannot switch kind.
    /// </summary>
    public bool CanChooseKind => _ready && !_saving && !_saved && (_cueId is null || !IsUnsupportedKind);
    public bool IsSaving => _saving;
    public bool IsSaved => _saved;
    public bool HasError => _error is not null;
    public string? ErrorMessage => _error;
    /// <summary>
    /// This warning matches the answer-count bound in CanSave.
    /// </summary>
    public bool ShowsAnswerWarning => IsPoll && TrimmedAnswers().Count is < 2 or > 8;

    public string Kind
    {
        get => _kind;
        set
        {
            // Values outside Kinds are ignored. A real switch drops approval and the chosen image
            // asset id.
            if (!Kinds.Contains(value, StringComparer.Ordinal) || !SetProperty(ref _kind, value))
                return;
            _approved = false;
            _imageAssetId = null;
            NotifyState();
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (!SetProperty(ref _title, value))
                return;
            _approved = false;
            NotifyState();
        }
    }

    public bool Approved
    {
        get => _approved;
        set
        {
            // Approval can only be set to true when CanApprove holds. Clearing it is always
            // accepted.
            if (value && !CanApprove)
                return;
            SetProperty(ref _approved, value);
            OnPropertyChanged();
        }
    }

    public async Task InitializeAsync()
    {
        // Once init has succeeded, later calls do nothing. A failed init leaves _ready false, so
        // it can be retried.
        if (_ready || _saving || _saved)
            return;
        try
        {
            if (_cueId is not null)
            {
                // Editing preloads the cue as it stands.
                string request = JsonSerializer.Serialize(
                    new SlideCuesRequest { SlideId = _slideId },
                    SlidesJsonContext.Default.SlideCuesRequest);
                string response = await _document.CallAsync(
                    "slide.cues", request);
                SlideCues? cues = JsonSerializer.Deserialize(
                    response, SlidesJsonContext.Default.SlideCues);
                if (cues is null)
                    throw new JsonException("Missing slide cues.");
                if (cues.SlideId != _slideId)
                    throw new JsonException("The slide cues belong to another slide.");
                CueValue? cue = cues.Cues
                    .FirstOrDefault(c => c.Cue.Id == _cueId)?.Cue;
                if (cue is null)
                    throw new JsonException("That cue is no longer in this slide.");
                // Fields are set directly, so the setters' Kinds check and approval reset do not
                // run. A stored kind outside Kinds then shows as IsUnsupportedKind.
                _kind = cue.Kind;
                _title = cue.Title;
                _approved = cue.Approved;
                _imageAssetId = cue.ImageAssetId;
                // The cue's own choices replace the default "Yes" and "No" rows.
                ReplaceAnswers(cue.Choices);
            }
            // The anchor is read for new and existing cues alike.
            _anchor = await ReadAnchorAsync();
            _ready = true;
            _error = null;
        }
        catch (Exception caught) when (caught is SlidesException or IOException or UnauthorizedAccessException or JsonException)
        {
            _error = caught.Message;
        }
        // Runs after success and after failure, so ErrorMessage and HasError are shown either way.
        NotifyState();
    }

    // The caret position the cue's anchor is read from.
    private readonly int? _caret;

    [RelayCommand(CanExecute = nameof(CanAddAnswer))]
    private void AddAnswer()
    {
        // The new blank row gets its number from AnswersChanged.
        _answers.Add(new(this, ""));
        AnswersChanged();
    }

    /// <summary>
    /// At least two rows always stay, and only poll rows can be removed.
    /// </summary>
    internal bool CanRemoveAnswer => _ready && !_saving && IsPoll && _answers.Count > 2;

    internal void RemoveAnswer(SlidesPromptAnswerViewModel answer)
    {
        // A row that is not in the collection is ignored.
        if (!CanRemoveAnswer || !_answers.Remove(answer))
            return;
        AnswersChanged();
    }

    internal void AnswerEdited()
    {
        // A changed answer must be approved again. An ordinary wording change
        // never needs to rebuild the rows.
        _approved = false;
        NotifyState();
    }

    private List<string> TrimmedAnswers() =>
        _answers.Select(a => a.Text.Trim()).Where(a => a.Length > 0).ToList();

    /// <summary>
    /// This does not notify by itself. The constructor and InitializeAsync handle refreshing.
    /// </summary>
    private void ReplaceAnswers(IEnumerable<string> values)
    {
        _answers.Clear();
        foreach (string value in values)
            _answers.Add(new(this, value));
        RenumberAnswers();
    }

    private void AnswersChanged()
    {
        // An added or removed row reshuffles which answer a confirmation vouched
        // for, so it must be approved again.
        RenumberAnswers();
        _approved = false;
        NotifyState();
    }

    private void RenumberAnswers()
    {
        // Numbers are 1-based, so the first row shows "1.".
        for (int index = 0; index < _answers.Count; index++)
            _answers[index].SetNumber(index + 1);
    }

    private void NotifyState()
    {
        OnPropertyChanged(string.Empty);
        AddAnswerCommand.NotifyCanExecuteChanged();
        foreach (SlidesPromptAnswerViewModel answer in _answers)
            answer.RefreshCommands();
    }

    /// <summary>
    /// The caret is null unless the constructor was given one.
    /// </summary>
    private Task<CueAnchor> ReadAnchorAsync() =>
        _document.CueAnchorAsync(
            new CueAnchorRequest { SlideId = _slideId, Caret = _caret, CueId = _cueId });
}
