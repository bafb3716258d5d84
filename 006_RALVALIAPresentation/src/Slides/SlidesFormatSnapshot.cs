/*
 * Flattens the deck summary, the slide, the selected element, its movable state and its text model
 * into one read-only view for the Format pane. Missing element or text data shows up as null
 * properties and false capability flags. Lists are copied into read-only arrays, and the frame is
 * copied again on each read.
 */
namespace RALVALIA.Presentation.Slides;

using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

public sealed class SlidesFormatSnapshot
{
    private readonly RectValue? _frame;

    internal SlidesFormatSnapshot(
        object owner,
        DeckSummary summary,
        SlideSummary slide,
        DisplayElement? element,
        SelectionMovable movable,
        TextModel? text,
        double? targetSeconds)
    {
        Owner = owner;
        SlideId = slide.Id;
        Revision = summary.Revision;
        SlideTitle = slide.Title;
        SlideHidden = slide.Hidden;
        SlideTargetSeconds = targetSeconds;
        // Copies the selection ids, so later changes to the summary do not show here.
        SelectedIds = Array.AsReadOnly(summary.Selection.ElementIds.ToArray());
        PrimaryId = summary.Selection.PrimaryId;
        Name = element?.Name;
        AlternativeText = element?.AltText;
        Hyperlink = element?.Hyperlink;
        Locked = element?.Locked;
        Rotation = element?.Rotation;
        CanEditObject = element?.Editable == true;
        MovableElement? selectedMovable = movable.Elements.FirstOrDefault(value => value.Id == PrimaryId);
        // Prefers the movable frame of the primary element, falls back to the text frame, and is
        // null when neither exists.
        _frame = selectedMovable is null ? (text is null ? null : text.Frame with { }) : selectedMovable.Frame with { };
        // Positioning needs both an editable element and a movable entry for the primary id. Text
        // editing needs an editable element and an editable text model.
        CanPosition = CanEditObject && selectedMovable is not null;
        CanEditText = CanEditObject && text?.Editable == true;
        Alignment = text?.Alignment;
        VerticalAlignment = text?.VerticalAlignment;
        ListStyle = text?.ListStyle;
        List<int>? levels = text?.ListLevels;
        ListLevels = levels is null ? null : Array.AsReadOnly(levels.ToArray());
        IReadOnlyList<TextParagraphModel>? paragraphs = text?.Paragraphs;
        // No paragraphs gives null rather than an empty list.
        ParagraphLevels = paragraphs is null || paragraphs.Count == 0
            ? null
            : Array.AsReadOnly(paragraphs.Select(paragraph => paragraph.Level).ToArray());
    }

    internal object Owner { get; }
    internal IReadOnlyList<string> SelectedIds { get; }
    public string SlideId { get; }
    public long Revision { get; }
    public string SlideTitle { get; }
    public bool SlideHidden { get; }
    public double? SlideTargetSeconds { get; }
    public string PrimaryId { get; }
    public string? Name { get; }
    public string? AlternativeText { get; }
    public string? Hyperlink { get; }
    public bool? Locked { get; }
    public double? Rotation { get; }
    public RectValue? Frame => _frame is null ? null : _frame with { };
    public bool CanEditObject { get; }
    public bool CanPosition { get; }
    public bool CanEditText { get; }
    public string? Alignment { get; }
    public string? VerticalAlignment { get; }
    public string? ListStyle { get; }
    public IReadOnlyList<int>? ListLevels { get; }
    public IReadOnlyList<int>? ParagraphLevels { get; }
}
