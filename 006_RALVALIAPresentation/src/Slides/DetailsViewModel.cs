/*
 * Shows a talk's length, target, pace, waiting slides and audience prompts from a snapshot of
 * precomputed facts, a deck summary and an import report. Update replaces that snapshot in one
 * step, rebuilds the child item lists, raises a change notice for every property and then rechecks
 * command states. Almost every display property is worked out on read from the snapshot. Only the
 * target minutes are written back, as a deck.target edit through the editor. The other commands
 * hand off to the editor for panes, rehearsal and prompts, or to the shell for the import report.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>The talk details sheet. The brain finds the facts; this only puts them on screen.</summary>
public sealed partial class DetailsViewModel : ObservableObject
{
    private readonly SlidesEditorViewModel editor;
    private readonly ISlidesShellHost shell;
    /// <summary>
    /// The snapshot fields start as empty objects so that the getters have something to read before
    /// the first Update.
    /// </summary>
    private DetailsFacts _facts = new();
    private DeckSummary _summary = new();
    private ImportReport _report = new();
    /// <summary>
    /// Holds 50 minutes only until Update copies in facts.TargetMinutes.
    /// </summary>
    private double _targetMinutes = 50;

    public DetailsViewModel(SlidesEditorViewModel editor, ISlidesShellHost shell)
    {
        this.editor = editor;
        this.shell = shell;
        WaitingSlides = [];
        SelectedPrompts = [];
    }

    public string LengthLine => _facts.LengthLine;
    public string TargetLine => _facts.TargetLine;
    public string PaceLine => _facts.PaceLine;
    public string VoiceLine => _facts.VoiceLine;
    public string WordsLine => _facts.WordsLine;
    public string AnimationsLine => _facts.AnimationsLine;
    public bool HasAnimationsLine => !string.IsNullOrEmpty(AnimationsLine);

    public bool HasSelectedSlide => _facts.Slide is not null;
    public string? SelectedSlideHeading => _facts.Slide?.Heading;
    public string? SelectedSlideFacts => _facts.Slide?.DurationLine;
    public string? SelectedSlideStartLine => _facts.Slide?.StartLine;
    public string? SelectedSlideAnimationsLine => _facts.Slide?.AnimationLine;
    public bool HasSelectedAnimations => !string.IsNullOrEmpty(SelectedSlideAnimationsLine);
    public bool SelectedSlideOverTarget => _facts.Slide?.OverTarget ?? false;
    public bool FitsTarget => _facts.FitsTarget;

    public string? WaitingSlidesHeading => _facts.WaitingHeading;
    public bool HasWaitingSlides => _facts.SlidesNeedingClick.Count > 0;
    public IReadOnlyList<WaitingSlideViewModel> WaitingSlides { get; private set; }

    public IReadOnlyList<CueValue> Prompts => _facts.Prompts;
    public bool HasPrompts => _facts.Prompts.Count > 0;

    /// <summary>
    /// The last rehearsal's summary, one line a slide in show order (e.g. "2. Results · 1 min 5 s");
    /// empty before any rehearsal.
    /// </summary>
    public string RehearsalSummary => Lines([.. editor.RehearsalResults.Select(row =>
        row.SlideNumber.ToString(CultureInfo.CurrentCulture) + ". " + row.Title + " · " + SlidesDurationText.Spoken(row.Seconds))]);

    public IReadOnlyList<SelectedPromptViewModel> SelectedPrompts { get; private set; }

    /// <summary>
    /// The report counts as worth showing when the file came from another format or when the import
    /// noted any items.
    /// </summary>
    public bool HasImportReport => _report.SourceFormat != "RALVALIA" || _report.Items.Count > 0;
    public string ImportReportLabel => _report.HasWarnings ? "How your file came in (a few changes)" : "How your file came in";

    public string SpokenTime => SlidesDurationText.Spoken(_facts.Seconds);
    public string TargetText => SlidesDurationText.Spoken(_targetMinutes * 60);
    public double RingFraction => SlidesTalkRing.Fraction(_facts.Seconds, RingTargetSeconds);
    public string RingArc => SlidesTalkRing.ArcData(RingFraction);
    /// <summary>
    /// A talk with zero seconds is never shown as over target, even when FitsTarget is false.
    /// </summary>
    public bool IsOverTarget => !_facts.FitsTarget && _facts.Seconds > 0;
    public bool IsWithinTarget => !IsOverTarget;
    public string RingHelp => Lines(LengthSentence, TargetSentence, PaceLine, WordsLine);
    private string LengthSentence => "About " + SpokenTime + " to say";
    private string TargetSentence => string.IsNullOrEmpty(_facts.TargetLine) ? "" : TargetSentenceOf(_facts, RingTargetSeconds);
    /// <summary>
    /// Uses the facts' own target when it is positive, and otherwise the local minutes times 60, so
    /// 50 minutes gives 3000 seconds.
    /// </summary>
    private double RingTargetSeconds => _facts.TargetSeconds > 0 ? _facts.TargetSeconds : _targetMinutes * 60;

    private static string TargetSentenceOf(DetailsFacts facts, double targetSeconds)
    {
        // The "0.##" format gives "50" for 50 and "12.5" for 12.5. When over, 3300 spoken seconds
        // against a 3000-second target reads as Spoken(300) plus " over your 50-minute target".
        var minutes = facts.TargetMinutes.ToString("0.##", CultureInfo.CurrentCulture);
        return facts.FitsTarget
            ? "Fits your " + minutes + "-minute target"
            : SlidesDurationText.Spoken(facts.Seconds - targetSeconds) + " over your " + minutes + "-minute target";
    }

    public string SelectedSlideWords => _facts.Slide?.Words.ToString(CultureInfo.CurrentCulture) ?? "";
    /// <summary>
    /// Shows "spoken / planned" only when the slide has a positive target of its own.
    /// </summary>
    public string SelectedSlideTime => _facts.Slide is not { } slide
        ? ""
        : slide.TargetSeconds > 0
            ? SlidesDurationText.Spoken(slide.Seconds) + " / " + SlidesDurationText.Spoken(slide.TargetSeconds)
            : SlidesDurationText.Spoken(slide.Seconds);

    public string SelectedSlideHelp => _facts.Slide is not { } slide
        ? ""
        : Lines(SlideSentence(slide), slide.StartLine, slide.AnimationLine);

    /// <summary>
    /// Only a count of exactly 1 takes the singular, so 0 reads "0 words".
    /// </summary>
    private static string SlideSentence(SlideFacts slide) =>
        (slide.Words == 1 ? "1 word" : slide.Words.ToString(CultureInfo.CurrentCulture) + " words")
        + " · about " + SlidesDurationText.Spoken(slide.Seconds)
        + (slide.TargetSeconds > 0 ? " of " + SlidesDurationText.Spoken(slide.TargetSeconds) + " planned" : "");

    /// <summary>
    /// Lists at most the first five prompt titles, each cut to 40 characters.
    /// </summary>
    public string AddPromptHelp => _facts.Prompts.Count == 0
        ? "Add an audience prompt…"
        : "Add an audience prompt…\n" + (_facts.Prompts.Count == 1 ? "1 prompt in this deck: " : _facts.Prompts.Count.ToString(CultureInfo.CurrentCulture) + " prompts in this deck: ")
            + string.Join(" · ", _facts.Prompts.Take(5).Select(cue => Shorten(cue.Title, 40)));

    public string WaitingCount => _facts.SlidesNeedingClick.Count.ToString(CultureInfo.CurrentCulture);
    public string? WaitingHelp => Lines(VoiceLine, AnimationsLine, WaitingSlidesHeading);

    /// <summary>
    /// Drops null, empty and whitespace entries so that missing pieces leave no blank lines. If
    /// every entry is missing, the result is "".
    /// </summary>
    private static string Lines(params string?[] lines) => string.Join('\n', lines.Where(line => !string.IsNullOrWhiteSpace(line)));

    /// <summary>
    /// Longer text keeps most - 1 characters plus "…", so the result is most characters long; with
    /// most 40, a 50-character title keeps 39. If the last kept character is a high surrogate, the
    /// cut moves one place earlier so a surrogate pair is not split. Needs most of at least 2.
    /// </summary>
    internal static string Shorten(string text, int most) =>
        text.Length <= most ? text : text[..(char.IsHighSurrogate(text[most - 2]) ? most - 2 : most - 1)] + "…";

    public double TargetMinutes
    {
        get => _targetMinutes;
        set
        {
            // NaN, infinity and unchanged values stop here, so these produce no notices and no
            // edit.
            if (!double.IsFinite(value) || !SetProperty(ref _targetMinutes, value))
            {
                return;
            }
            OnPropertyChanged(nameof(TargetText));
            OnPropertyChanged(nameof(RingFraction));
            OnPropertyChanged(nameof(RingArc));
            TargetShorterCommand.NotifyCanExecuteChanged();
            TargetLongerCommand.NotifyCanExecuteChanged();
            // Sends the new target to the deck as a deck.target edit. The command runs without
            // being awaited here.
            SetTargetCommand.Execute(value);
        }
    }

    internal void Update(DetailsFacts facts, DeckSummary summary, ImportReport report, SlideCues? selectedCues = null)
    {
        _facts = facts;
        _summary = summary;
        _report = report;
        // Writes the field directly rather than through TargetMinutes, so a refresh from the facts
        // does not send a deck.target edit back.
        _targetMinutes = facts.TargetMinutes;
        WaitingSlides = facts.SlidesNeedingClick.Select(w => new WaitingSlideViewModel(w, editor)).ToArray();
        SelectedPrompts = selectedCues is null ? [] : selectedCues.Cues.Select(cue => new SelectedPromptViewModel(cue, selectedCues.SlideId, editor)).ToArray();
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        // Runs after SelectedPrompts is rebuilt so that the new items' commands are rechecked too.
        RefreshCommands();
    }

    internal void RefreshCommands()
    {
        RehearseCommand.NotifyCanExecuteChanged();
        AddPromptCommand.NotifyCanExecuteChanged();
        TargetShorterCommand.NotifyCanExecuteChanged();
        TargetLongerCommand.NotifyCanExecuteChanged();
        // The prompt items do not watch the editor's busy state, so their commands are rechecked
        // from here.
        foreach (var prompt in SelectedPrompts)
        {
            prompt.RefreshCommands();
        }
    }

    private bool CanRehearse() => editor.CanPresent;
    private bool CanAddPrompt() => HasSelectedSlide && !editor.IsBusy;

    [RelayCommand]
    private void Close() => editor.IsDetailsOpen = false;

    [RelayCommand]
    private Task<bool> SetTargetAsync(double minutes) => editor.ApplyEditAsync(new EditCommand { Op = "deck.target", Minutes = minutes });

    [RelayCommand(CanExecute = nameof(CanTargetShorter))]
    private void TargetShorter() => TargetMinutes = SlidesTalkTarget.Next(_targetMinutes, -1);

    [RelayCommand(CanExecute = nameof(CanTargetLonger))]
    private void TargetLonger() => TargetMinutes = SlidesTalkTarget.Next(_targetMinutes, 1);

    /// <summary>
    /// Stepping is enabled only when SlidesTalkTarget.Next actually moves the value in that
    /// direction, so the button turns off once a step would no longer change it.
    /// </summary>
    private bool CanTargetShorter() => SlidesTalkTarget.Next(_targetMinutes, -1) < _targetMinutes;
    private bool CanTargetLonger() => SlidesTalkTarget.Next(_targetMinutes, 1) > _targetMinutes;

    [RelayCommand(CanExecute = nameof(CanRehearse))]
    private Task RehearseAsync() => editor.RehearseAsync();

    [RelayCommand(CanExecute = nameof(CanAddPrompt))]
    private Task AddPromptAsync()
    {
        // Finds the summary slide whose Index matches the current selection. If none matches,
        // nothing opens.
        var slide = _summary.Slides.FirstOrDefault(s => s.Index == _summary.Selection.SlideIndex);
        return slide is null ? Task.CompletedTask : editor.ShowPromptAsync(slide.Id);
    }

    [RelayCommand]
    private Task PasteTalkAsync() => editor.ShowPaneAsync(SlidesShellPane.PasteTalk);

    [RelayCommand]
    private Task AllSlidesAsync() => editor.ShowPaneAsync(SlidesShellPane.AllSlides);

    [RelayCommand]
    private Task TalkAndSlidesAsync() => editor.ShowPaneAsync(SlidesShellPane.TalkAndSlides);

    [RelayCommand]
    private Task StartOutlineAsync() => editor.ShowPaneAsync(SlidesShellPane.Outline);

    [RelayCommand]
    private Task ShareAsync() => editor.ShowPaneAsync(SlidesShellPane.Share);

    [RelayCommand]
    private Task ShowImportReportAsync() => ShowReportAfterFlushAsync();

    private async Task ShowReportAfterFlushAsync()
    {
        // The report is shown only if the editor's pending work is settled and PrepareToCloseAsync
        // returns true.
        if (await editor.PrepareToCloseAsync())
        {
            await shell.ShowImportReportAsync(_report);
        }
    }
}
