/*
 * Keeps a list of per-slide row view models in step with each deck summary snapshot. Rows and
 * their rendered display lists are reused by slide id, and a display list is fetched again only
 * for a new row or a changed ThumbKey. Each row caches slide fields, timing text and its talk
 * block, and forwards selection and sentence-boundary edits to the shared editor. The editor's
 * busy flag gates every command, so RefreshCommands must be called whenever that flag changes. The
 * helper classes turn a pointer drag into one boundary move, build a circular progress-ring path,
 * and step a talk target in five-minute increments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesTalkAndSlidesViewModel : ObservableObject
{
    readonly ISlidesDocument _document;
    readonly SlidesEditorViewModel _editor;
    readonly ObservableCollection<TalkAndSlidesRowViewModel> _rows;
    /// <summary>
    /// Created on first access to Rows and wraps _rows, so it reflects every later change to that
    /// collection.
    /// </summary>
    ReadOnlyObservableCollection<TalkAndSlidesRowViewModel>? _readOnlyRows;
    TalkAndSlidesRowViewModel? _selectedRow;
    /// <summary>
    /// Set by the first ApplySnapshotAsync; until then IsEmpty reports false even though _rows is
    /// empty.
    /// </summary>
    bool _hasSnapshot;

    public SlidesTalkAndSlidesViewModel(ISlidesDocument document, SlidesEditorViewModel editor)
    {
        _document = document;
        _editor = editor;
        _rows = [];
    }

    public ReadOnlyObservableCollection<TalkAndSlidesRowViewModel> Rows => _readOnlyRows ??= new(_rows);

    public TalkAndSlidesRowViewModel? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }

    public bool IsEmpty => _hasSnapshot && _rows.Count == 0;

    public bool CanAct => !_editor.IsBusy;

    /// <summary>
    /// Works in three passes: first gather each slide's display list and facts, awaiting any
    /// renders before _rows is touched; then remove rows whose ids are gone; then insert or move
    /// rows into summary order and update each one.
    /// </summary>
    public async Task ApplySnapshotAsync(DeckSummary summary, DetailsFacts talkFacts)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(talkFacts);

        List<(SlideSummary Slide, DisplayList? Display, SlideFacts? Facts)> next = [];
        for (int i = 0; i < summary.Slides.Count; i++)
        {
            SlideSummary slide = summary.Slides[i];
            TalkAndSlidesRowViewModel? existing = _rows.FirstOrDefault(row => row.Id == slide.Id);
            DisplayList? display = existing?.DisplayList;
            // When display is non-null, existing was non-null, so the null-forgiving operator only
            // runs in that case.
            if (display is null || existing!.ThumbKey != slide.ThumbKey)
            {
                // The scale fits the slide width to 155 units, so a width of 1240 gives 0.125;
                // Math.Max keeps a width of zero or below from dividing by zero.
                display = await _document.SlideDisplayListAsync(
                    slide.Id,
                    155d / Math.Max(1d, summary.Width),
                    null,
                    CancellationToken.None);
            }
            // Facts are matched by position, not by id.
            next.Add((slide, display, FactsAt(talkFacts, i, summary.Slides.Count)));
        }

        HashSet<string> ids = summary.Slides.Select(slide => slide.Id).ToHashSet(StringComparer.Ordinal);
        // Walking backward keeps the indices of rows not yet visited valid after each RemoveAt.
        for (int index = _rows.Count - 1; index >= 0; index--)
        {
            if (!ids.Contains(_rows[index].Id))
            {
                _rows.RemoveAt(index);
            }
        }

        // The first non-hidden slide opens the talk; this is null when every slide is hidden, so
        // no row is marked as opening.
        int? openingIndex = summary.Slides.FirstOrDefault(slide => !slide.Hidden)?.Index;
        // After removals, every row placed at an earlier position is final. For rows [B, A] and
        // slides [A, B, C], A moves from 1 to 0, B is already at 1, and a new C is inserted at 2.
        for (int position = 0; position < next.Count; position++)
        {
            (SlideSummary slide, DisplayList? display, SlideFacts? facts) = next[position];
            TalkAndSlidesRowViewModel? row = _rows.FirstOrDefault(item => item.Id == slide.Id);
            if (row is null)
            {
                row = new TalkAndSlidesRowViewModel(_editor, slide.Id);
                _rows.Insert(position, row);
            }
            else if (_rows.IndexOf(row) != position)
            {
                _rows.Move(_rows.IndexOf(row), position);
            }

            // This is null when no talk paragraph belongs to the slide, which turns CanEditScript
            // off.
            TalkBlockViewModel? script = _editor.TalkPane.Paragraphs.FirstOrDefault(block => block.SlideId == slide.Id);
            // The phrase stays null when the slide has no entry, and the divider then reads "turns
            // on click".
            talkFacts.StartsWith.TryGetValue(slide.Id, out string? phrase);
            row.Update(
                slide,
                display,
                facts,
                script,
                openingIndex == slide.Index,
                phrase,
                summary.Selection.SlideIndex == slide.Index);
        }

        // The selection is matched by slide index, and SelectedRow is null when no row has that
        // index.
        SelectedRow = _rows.FirstOrDefault(row => row.Index == summary.Selection.SlideIndex);
        _hasSnapshot = true;
        // IsEmpty has no backing field, so its change is raised by hand once _hasSnapshot and
        // _rows are settled.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Returns null on a count mismatch or an out-of-range position; with 5 facts for 6 slides, no
    /// row gets a timing line.
    /// </summary>
    internal static SlideFacts? FactsAt(DetailsFacts facts, int position, int count)
    {
        if (facts.Slides.Count != count || position < 0 || position >= count)
        {
            return null;
        }
        return facts.Slides[position];
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    async Task AddSlideAsync()
    {
        // CanExecute is re-queried only through RefreshCommands, so the busy flag is checked again
        // when the command runs.
        if (CanAct)
        {
            // The new slide goes after the currently selected slide index.
            await _editor.ApplyEditAsync(new EditCommand
            {
                Op = "slide.add",
                AfterIndex = _editor.Summary.Selection.SlideIndex,
            });
        }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    async Task ImportSlidesAsync()
    {
        if (CanAct)
        {
            await _editor.OpenCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// CanAct is computed from _editor.IsBusy and raises no change itself, so this must run
    /// whenever the busy state changes; it also refreshes every row.
    /// </summary>
    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanAct));
        AddSlideCommand.NotifyCanExecuteChanged();
        ImportSlidesCommand.NotifyCanExecuteChanged();
        foreach (TalkAndSlidesRowViewModel row in _rows)
        {
            row.RefreshCommands();
        }
    }

    public static string FormatDuration(double seconds) => SlidesDurationText.Spoken(seconds, null);
}

public sealed partial class TalkAndSlidesRowViewModel : ObservableObject
{
    readonly SlidesEditorViewModel _editor;

    public TalkAndSlidesRowViewModel(SlidesEditorViewModel editor, string id)
    {
        _editor = editor;
        Id = id;
    }

    public string Id { get; }
    public int Index { get; private set; }
    public int Number { get; private set; }
    public string Title { get; private set; } = "";
    public string ThumbKey { get; private set; } = "";
    public bool Hidden { get; private set; }
    public int Words { get; private set; }
    public bool IsOpeningSlide { get; private set; }
    public bool IsSelected { get; private set; }
    public string? OpeningPhrase { get; private set; }
    public bool OverTarget { get; private set; }
    public string TimingLine { get; private set; } = "";
    public DisplayList? DisplayList { get; private set; }
    public TalkBlockViewModel? Script { get; private set; }

    public string TitleLine => string.Create(CultureInfo.CurrentCulture, $"{Number} · {Title}");
    public string WordsLine => string.Create(CultureInfo.CurrentCulture, $"{Words} words");
    public string SelectAutomationName => string.Create(CultureInfo.CurrentCulture, $"Select slide {Number}, {Title}");
    public string ScriptAutomationName => string.Create(CultureInfo.CurrentCulture, $"Script for slide {Number}");

    /// <summary>
    /// Hidden slides and the opening slide have no visible slide before them, so they get no
    /// divider and cannot move a boundary.
    /// </summary>
    public bool ShowsDivider => !Hidden && !IsOpeningSlide;
    public bool HasUniqueOpening => ShowsDivider && OpeningPhrase is not null;

    public string DividerLine => OpeningPhrase is { } phrase
        ? string.Create(CultureInfo.CurrentCulture, $"{Number} · turns on “{phrase}”")
        : string.Create(CultureInfo.CurrentCulture, $"{Number} · turns on click");

    public bool CanMoveBoundary => ShowsDivider && !_editor.IsBusy;
    public bool CanSelect => !_editor.IsBusy;
    public bool CanEditScript => Script is not null;

    internal void Update(
        SlideSummary slide,
        DisplayList? display,
        SlideFacts? facts,
        TalkBlockViewModel? script,
        bool opening,
        string? phrase,
        bool selected)
    {
        Index = slide.Index;
        Number = slide.Number;
        Title = slide.Title;
        ThumbKey = slide.ThumbKey;
        Hidden = slide.Hidden;
        Words = slide.Words;
        IsOpeningSlide = opening;
        IsSelected = selected;
        OpeningPhrase = phrase;
        DisplayList = display;
        Script = script;
        // Stays empty when FactsAt found no facts for this position.
        TimingLine = facts is null
            ? ""
            : $"≈ {SlidesTalkAndSlidesViewModel.FormatDuration(facts.Seconds)} / {SlidesTalkAndSlidesViewModel.FormatDuration(facts.TargetSeconds)} target";
        OverTarget = facts?.OverTarget ?? false;
        // An empty property name signals that every property changed, which covers the computed
        // lines such as TitleLine and DividerLine.
        OnPropertyChanged(string.Empty);
        // ShowsDivider may have changed, so CanMoveBoundary and the command states are raised
        // again.
        RefreshCommands();
    }

    [RelayCommand(CanExecute = nameof(CanSelect))]
    async Task SelectSlideAsync()
    {
        if (CanSelect)
        {
            await _editor.SelectSlideByIdAsync(Id);
        }
    }

    /// <summary>
    /// Checks the editor's current summary rather than this row's cached fields. It returns false
    /// without editing when the slide is gone, is hidden, or has no visible slide at a lower index.
    /// An earlier move sends "sentence.from_previous", and a later move sends
    /// "sentence.to_previous".
    /// </summary>
    public Task<bool> MoveBoundaryAsync(bool earlier)
    {
        SlideSummary? current = _editor.Summary.Slides.FirstOrDefault(slide => slide.Id == Id);
        if (!CanMoveBoundary || current is null || current.Hidden ||
            !_editor.Summary.Slides.Any(slide => !slide.Hidden && slide.Index < current.Index))
        {
            return Task.FromResult(false);
        }
        return _editor.ApplyEditAsync(new EditCommand
        {
            Op = earlier ? "sentence.from_previous" : "sentence.to_previous",
            SlideId = Id,
        });
    }

    [RelayCommand(CanExecute = nameof(CanMoveBoundary))]
    Task<bool> MoveEarlierAsync() => MoveBoundaryAsync(true);

    [RelayCommand(CanExecute = nameof(CanMoveBoundary))]
    Task<bool> MoveLaterAsync() => MoveBoundaryAsync(false);

    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(CanMoveBoundary));
        SelectSlideCommand.NotifyCanExecuteChanged();
        MoveEarlierCommand.NotifyCanExecuteChanged();
        MoveLaterCommand.NotifyCanExecuteChanged();
    }
}

public sealed class TalkAndSlidesBoundaryDrag
{
    TalkAndSlidesRowViewModel? _row;
    double _horizontal;
    double _vertical;
    /// <summary>
    /// Once set, this stays true for the rest of the drag, even if the pointer returns near its
    /// start.
    /// </summary>
    bool _recognized;

    public void Start(TalkAndSlidesRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        _row = row;
        _horizontal = 0d;
        _vertical = 0d;
        _recognized = false;
    }

    public void Update(double horizontalChange, double verticalChange)
    {
        if (_row is null)
        {
            return;
        }
        _horizontal += horizontalChange;
        _vertical += verticalChange;
        // 144 is 12 squared, so the drag counts once its net displacement reaches 12 units; for
        // example, (9, -8) gives 81 + 64 = 145.
        _recognized |= _horizontal * _horizontal + _vertical * _vertical >= 144d;
    }

    public Task<bool> CompleteAsync(bool canceled)
    {
        TalkAndSlidesRowViewModel? row = _row;
        bool accepted = !canceled && _recognized;
        // The direction comes only from the net vertical change: upward (negative) means earlier,
        // and a net vertical of zero counts as later.
        bool earlier = _vertical < 0d;
        // State is cleared before the edit starts, so later Update calls are ignored until the
        // next Start.
        _row = null;
        _recognized = false;
        if (!accepted || row is null)
        {
            return Task.FromResult(false);
        }
        return row.MoveBoundaryAsync(earlier);
    }
}

public static class SlidesTalkRing
{
    public const double Diameter = 132d;
    public const double Thickness = 10d;

    /// <summary>
    /// Returns 0 for non-finite or non-positive input, and is capped at 1; 900 of 1200 seconds
    /// gives 0.75, and 1500 of 1200 gives 1.
    /// </summary>
    public static double Fraction(double seconds, double targetSeconds)
    {
        if (!double.IsFinite(seconds) || !double.IsFinite(targetSeconds) || !(seconds > 0d) || !(targetSeconds > 0d))
        {
            return 0d;
        }
        return Math.Min(1d, seconds / targetSeconds);
    }

    public static string ArcData(double fraction, double diameter = Diameter, double thickness = Thickness)
    {
        double clamped = double.IsFinite(fraction) ? Math.Clamp(fraction, 0d, 1d) : 0d;
        double center = diameter / 2d;
        // The radius is inset by half the thickness so the stroke stays within the diameter; the
        // defaults give center 66, radius 61 and top 5.
        double radius = (diameter - thickness) / 2d;
        double top = center - radius;
        string start = $"M {Number(center)},{Number(top)}";
        if (clamped <= 0d)
        {
            // A fraction of zero yields only the move command, so nothing is drawn.
            return start;
        }

        string arc = $" A {Number(radius)},{Number(radius)} 0 ";
        // An arc whose end equals its start draws nothing, so a near-full ring is drawn as two
        // half arcs through the bottom point.
        if (clamped >= 0.9999)
        {
            double bottom = center + radius;
            return start
                + arc + "0 1 " + Number(center) + "," + Number(bottom)
                + arc + "0 1 " + Number(center) + "," + Number(top);
        }

        // The angle runs clockwise from the top, and y subtracts the cosine because y grows
        // downward. At 0.25 the end is (127, 66). The large-arc flag is 1 past half a turn, and
        // the sweep flag is always 1.
        double angle = 2d * Math.PI * clamped;
        double endX = center + radius * Math.Sin(angle);
        double endY = center - radius * Math.Cos(angle);
        return start + arc + (clamped > 0.5 ? "1" : "0") + " 1 " + Number(endX) + "," + Number(endY);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, with at most three decimals.
    /// </summary>
    static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

public static class SlidesTalkTarget
{
    public const double StepMinutes = 5d;
    public const double MinMinutes = 1d;
    public const double MaxMinutes = 480d;

    /// <summary>
    /// A positive direction steps up to the next multiple of 5, and any other direction steps down;
    /// the epsilon makes exact multiples move a full step. For example, 47 goes up to 50, 50 goes
    /// up to 55, and 47 goes down to 45. Non-finite input is treated as 50. The clamp turns 5
    /// stepped down (0) into 1.
    /// </summary>
    public static double Next(double minutes, int direction)
    {
        if (!double.IsFinite(minutes))
        {
            minutes = 50d;
        }
        double steps = minutes / StepMinutes;
        double next = direction > 0
            ? (Math.Floor(steps + 1e-09) + 1d) * StepMinutes
            : (Math.Ceiling(steps - 1e-09) - 1d) * StepMinutes;
        return Math.Clamp(next, MinMinutes, MaxMinutes);
    }
}
