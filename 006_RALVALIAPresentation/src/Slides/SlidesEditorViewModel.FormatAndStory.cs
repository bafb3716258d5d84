/*
 * Reads a format snapshot of the selected slide and its primary element, turns one edited value
 * into either an edit command or a text-model request, and applies it only after checking that the
 * deck has not moved on. Reading a snapshot fetches the deck summary once before and once after
 * the display-list, movable, text-model and details reads. It throws if the slide, revision,
 * selection or primary id changed in between. Applying revalidates the snapshot against a live
 * summary first, and a pending format draft is flushed through the same apply path. The file also
 * lazily builds the story view model and routes clipboard copy and paste through the document.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Called after a flush so bindings reread the draft flag, the draft itself and the storage
    /// status together.
    /// </summary>
    void NotifyFormatDraft()
    {
        OnPropertyChanged(nameof(HasPendingFormatDraft));
        OnPropertyChanged(nameof(PendingFormatDraft));
        OnPropertyChanged(nameof(StorageStatus));
    }

    /// <summary>
    /// Applies the current draft with CancellationToken.None, so a flush is not abandoned partway;
    /// an exception from the apply still propagates after the pending flag is reset.
    /// </summary>
    async Task FlushFormatCoreAsync()
    {
        // The field is captured into a local because a newer draft may be assigned while the apply
        // awaits.
        SlidesFormatDraft? draft = _formatDraft;
        if (draft is null)
            return;
        _formatWritePending = true;
        OnPropertyChanged(nameof(IsFormatWritePending));
        try
        {
            await ApplyFormatCoreAsync(
                draft.Snapshot,
                draft.Property,
                draft.Value,
                CancellationToken.None);
            // Clears the field only if it still holds this same instance; a draft created during
            // the write stays pending for a later flush.
            if (ReferenceEquals(_formatDraft, draft))
                _formatDraft = null;
            _refreshRequested = true;
            NotifyFormatDraft();
        }
        finally
        {
            // Runs in finally so IsFormatWritePending drops back to false even when the apply
            // throws.
            _formatWritePending = false;
            OnPropertyChanged(nameof(IsFormatWritePending));
        }
    }

    /// <summary>
    /// Returns null when RunAsync reports failure, and also when no slide matches the selection
    /// index, because the lambda then returns before assigning the snapshot.
    /// </summary>
    public async Task<SlidesFormatSnapshot?> ReadFormatSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        SlidesFormatSnapshot? snapshot = null;
        bool read = await RunAsync(async () =>
        {
            DeckSummary current = await ReadFormatSummaryCoreAsync(cancellationToken);
            // The selected slide is found by matching its Index against the selection's
            // SlideIndex; no match means there is nothing to describe.
            SlideSummary? slide = current.Slides.FirstOrDefault(value =>
                value.Index == current.Selection.SlideIndex);
            if (slide is null)
                return;

            DisplayList display = await _document.SlideDisplayListAsync(
                slide.Id, 1, cancellationToken: cancellationToken);
            // A display list for another slide or revision means the deck changed between the two
            // awaits, so the read is treated as failed.
            if (display.SlideId != slide.Id || display.Revision != current.Revision)
                throw CanvasPreparationFailure();

            // A non-null primary id must also appear among the selected ids; a null primary skips
            // the text-model read below.
            string? primary = current.Selection.PrimaryId;
            if (primary is not null && !current.Selection.ElementIds.Contains(
                primary, StringComparer.Ordinal))
                throw CanvasPreparationFailure();
            DisplayElement? element = display.Elements.FirstOrDefault(value =>
                value.SourceId == primary);
            SelectionMovable movable = await ReadCanvasMovableAsync(
                slide.Id, current.Selection.ElementIds, cancellationToken);
            TextModel? text = null;
            // Text settings are fetched only when the primary's display element has kind "text".
            // The reply must match the id, slide index and revision and carry a valid frame.
            if (primary is not null && display.Elements.Any(value =>
                value.SourceId == primary && value.Kind == "text"))
            {
                string response = await _document.CallAsync(
                    "element.text_model",
                    JsonSerializer.Serialize(new TextModelRequest { Id = primary },
                        SlidesJsonContext.Default.TextModelRequest),
                    cancellationToken);
                text = JsonSerializer.Deserialize(
                    response, SlidesJsonContext.Default.TextModel)
                    ?? throw new JsonException("Missing object text settings.");
                if (text.Id != primary
                    || text.SlideIndex != current.Selection.SlideIndex
                    || text.Revision != current.Revision
                    || !ValidCanvasFrame(text.Frame))
                    throw CanvasPreparationFailure();
            }

            DetailsFacts facts = await _document.DetailsFactsAsync(
                new DetailsRequest { SlideId = slide.Id }, cancellationToken);
            // A second summary is read after every other read. Slide, revision, selection and
            // primary must all be unchanged, so all parts of the snapshot describe one revision.
            DeckSummary verify = await ReadFormatSummaryCoreAsync(cancellationToken);
            RequireCanvasSnapshot(verify, slide.Id, current.Revision,
                current.Selection.ElementIds, cancellationToken);
            if (verify.Selection.PrimaryId != primary)
                throw CanvasPreparationFailure();
            // Keeps the time target only when it is positive and finite; 0 or NaN becomes null,
            // which later makes SlideTargetSeconds edits fail as unavailable.
            double? targetSeconds = facts.Slide is { TargetSeconds: > 0 } target
                && double.IsFinite(target.TargetSeconds)
                ? target.TargetSeconds : null;
            snapshot = new SlidesFormatSnapshot(this, current, slide, element, movable,
                text, targetSeconds);
        }, false, true, false, false, false, cancellationToken);
        return read ? snapshot : null;
    }

    /// <summary>
    /// Cancellation and disposal are checked both before and after the await, since the view model
    /// can be disposed while the summary call is in flight.
    /// </summary>
    private async Task<DeckSummary> ReadFormatSummaryCoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        DeckSummary current = await _document.DeckSummaryAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        return current;
    }

    /// <summary>
    /// Validates the arguments, then runs the core inside RunAsync and reports its boolean outcome
    /// instead of throwing.
    /// </summary>
    public Task<bool> ApplyFormatAsync(
        SlidesFormatSnapshot snapshot,
        SlidesFormatProperty property,
        string value,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        return RunAsync(
            () => ApplyFormatCoreAsync(snapshot, property, value, cancellationToken),
            cancellationToken: cancellationToken);
    }

    private async Task ApplyFormatCoreAsync(
        SlidesFormatSnapshot snapshot,
        SlidesFormatProperty property,
        string value,
        CancellationToken cancellationToken)
    {
        // A snapshot produced by a different view model instance is rejected.
        if (snapshot.Owner != this)
            throw CanvasPreparationFailure();
        RequireFormatSnapshot(await ReadNativeSummaryAsync(cancellationToken),
            snapshot, cancellationToken);
        // For position, size and rotation, the element's live frame must still equal the frame
        // recorded in the snapshot. The summary is checked again because the movable read is a
        // separate await.
        if (property is SlidesFormatProperty.X or SlidesFormatProperty.Y
            or SlidesFormatProperty.Width or SlidesFormatProperty.Height
            or SlidesFormatProperty.Rotation)
        {
            if (!snapshot.CanPosition || snapshot.Frame is not { } original)
                throw FormatValueFailure("This object's position is locked or unavailable.");
            MovableElement? live = (await ReadCanvasMovableAsync(snapshot.SlideId,
                snapshot.SelectedIds, cancellationToken)).Elements.FirstOrDefault(element =>
                    element.Id == snapshot.PrimaryId);
            if (live?.Frame != original)
                throw CanvasPreparationFailure();
            RequireFormatSnapshot(await ReadNativeSummaryAsync(cancellationToken),
                snapshot, cancellationToken);
        }

        // The builder returns an edit or a text request, never both. Both are null when the value
        // equals the snapshot value, and then nothing is sent.
        var (edit, text) = BuildFormatMutation(snapshot, property, value);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (edit is not null)
            await _document.EditApplyAsync(edit, cancellationToken);
        if (text is not null)
        {
            string response = await _document.CallAsync(
                "element.set_text_model",
                JsonSerializer.Serialize(text, SlidesJsonContext.Default.SetTextModelRequest),
                cancellationToken);
            SetTextModelResult result = JsonSerializer.Deserialize(
                response, SlidesJsonContext.Default.SetTextModelResult)
                ?? throw new JsonException("Missing saved text settings.");
            // The saved model must belong to the primary element and carry the same revision as
            // the edit that saved it.
            if (result.Model.Id != snapshot.PrimaryId
                || result.Model.Revision != result.Edit.Revision)
                throw new JsonException("The saved text settings belong to another object or revision.");
        }
    }

    /// <summary>
    /// Checks slide, revision and selected ids through RequireCanvasSnapshot, then additionally
    /// requires the same primary id.
    /// </summary>
    private void RequireFormatSnapshot(DeckSummary current, SlidesFormatSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        RequireCanvasSnapshot(current, snapshot.SlideId, snapshot.Revision,
            snapshot.SelectedIds, cancellationToken);
        if (current.Selection.PrimaryId != snapshot.PrimaryId)
            throw CanvasPreparationFailure();
    }

    /// <summary>
    /// Slide-level properties are handled first and do not need an editable object; every branch
    /// yields a null edit when the new value matches the snapshot.
    /// </summary>
    private static (EditCommand? Edit, SetTextModelRequest? Text) BuildFormatMutation(
        SlidesFormatSnapshot snapshot, SlidesFormatProperty property, string value)
    {
        if (property == SlidesFormatProperty.SlideTitle)
        {
            EditCommand? edit = value == snapshot.SlideTitle ? null : new EditCommand
            {
                Op = "slide.title",
                SlideId = snapshot.SlideId,
                Text = value,
            };
            return (edit, null);
        }
        if (property == SlidesFormatProperty.SlideHidden)
        {
            bool hidden = FormatFlag(value);
            EditCommand? edit = hidden == snapshot.SlideHidden ? null : new EditCommand
            {
                Op = "slide.hide",
                SlideId = snapshot.SlideId,
                Hidden = hidden,
            };
            return (edit, null);
        }
        if (property == SlidesFormatProperty.SlideTargetSeconds)
        {
            // Without a usable target in the snapshot, this property cannot be set.
            if (snapshot.SlideTargetSeconds is null)
                throw FormatValueFailure("This slide's time target is unavailable.");
            // Clamps to 1 through 28800 seconds; for example "0" becomes 1 and "40000" becomes
            // 28800, and a difference under 0.0001 counts as unchanged.
            double seconds = Math.Clamp(FormatNumber(value), 1, 60 * 60 * 8);
            EditCommand? edit = snapshot.SlideTargetSeconds is { } current
                && Math.Abs(seconds - current) < 0.0001
                ? null
                : new EditCommand
                {
                    Op = "slide.target",
                    SlideId = snapshot.SlideId,
                    Seconds = seconds,
                };
            return (edit, null);
        }
        // Every remaining property edits the primary element, so an editable primary is required.
        if (!snapshot.CanEditObject || snapshot.PrimaryId is null)
            throw FormatValueFailure("Select an editable object to change its format.");
        // Alignment and list properties go through the text-model request rather than an element
        // patch.
        bool textMutation = property is SlidesFormatProperty.Alignment
            or SlidesFormatProperty.VerticalAlignment or SlidesFormatProperty.ListStyle
            or SlidesFormatProperty.ListLevels;
        if (textMutation)
            return (null, BuildFormatTextMutation(snapshot, property, value));
        ElementPatch? patch;
        switch (property)
        {
            case SlidesFormatProperty.Name: patch = value == snapshot.Name ? null : new ElementPatch { Name = value }; break;
            case SlidesFormatProperty.AlternativeText:
                patch = value == snapshot.AlternativeText ? null : new ElementPatch { AltText = value }; break;
            case SlidesFormatProperty.Hyperlink:
                // A missing hyperlink compares as an empty string, so entering "" when none is set
                // is a no-op.
                patch = value == (snapshot.Hyperlink ?? "") ? null : new ElementPatch { Hyperlink = value }; break;
            case SlidesFormatProperty.Locked:
                bool locked = FormatFlag(value);
                patch = locked == snapshot.Locked ? null : new ElementPatch { Locked = locked }; break;
            case SlidesFormatProperty.Rotation:
                // The C# remainder keeps the sign: "370" becomes 10, "720" becomes 0 and "-30"
                // stays -30.
                double rotation = FormatNumber(value) % 360;
                patch = rotation == snapshot.Rotation ? null : new ElementPatch { Rotation = rotation }; break;
            case SlidesFormatProperty.X or SlidesFormatProperty.Y or SlidesFormatProperty.Width or SlidesFormatProperty.Height:
                RectValue frame = snapshot.Frame ?? throw CanvasPreparationFailure();
                double number = FormatNumber(value);
                bool size = property is SlidesFormatProperty.Width or SlidesFormatProperty.Height;
                // Width and height are clamped to 1 through 100000, positions to -100000 through
                // 100000; for example a width of "0" becomes 1.
                number = Math.Clamp(number, size ? 1 : -100000, 100000);
                if (property == SlidesFormatProperty.X) frame.X = number;
                if (property == SlidesFormatProperty.Y) frame.Y = number;
                if (property == SlidesFormatProperty.Width) frame.Width = number;
                if (property == SlidesFormatProperty.Height) frame.Height = number;
                patch = frame == snapshot.Frame ? null : new ElementPatch { Frame = frame }; break;
            default: throw FormatValueFailure("Choose an available format setting.");
        }
        EditCommand? objectEdit = patch is null ? null : new EditCommand
        {
            Op = "element.set",
            Id = snapshot.PrimaryId,
            Patch = patch,
        };
        return (objectEdit, null);
    }

    /// <summary>
    /// Each value is checked against its allowed set before it is compared with the snapshot, so an
    /// invalid value throws even if nothing would change. Null means unchanged.
    /// </summary>
    private static SetTextModelRequest? BuildFormatTextMutation(SlidesFormatSnapshot snapshot,
        SlidesFormatProperty property, string value)
    {
        if (!snapshot.CanEditText || snapshot.PrimaryId is null)
            throw FormatValueFailure("This object's text settings cannot be edited.");
        // "Object settings" is the action name unless an alignment branch replaces it.
        var request = new SetTextModelRequest { Id = snapshot.PrimaryId, ActionName = "Object settings" };
        switch (property)
        {
            case SlidesFormatProperty.Alignment:
                if (value is not ("left" or "center" or "right" or "justify"))
                    throw FormatValueFailure("Choose a text alignment.");
                if (value == snapshot.Alignment) return null;
                request.Alignment = value; request.ActionName = "Text alignment"; break;
            case SlidesFormatProperty.VerticalAlignment:
                if (value is not ("top" or "center" or "bottom"))
                    throw FormatValueFailure("Choose a vertical alignment.");
                if (value == snapshot.VerticalAlignment) return null;
                request.VerticalAlignment = value; request.ActionName = "Text vertical alignment"; break;
            case SlidesFormatProperty.ListStyle:
                if (value is not ("none" or "bullet" or "numbered"))
                    throw FormatValueFailure("Choose a list style.");
                if (value == snapshot.ListStyle) return null;
                request.ListStyle = value; break;
            case SlidesFormatProperty.ListLevels:
                // Accepts comma-separated levels 0 to 8 with entries trimmed; "0, 1,2" gives
                // [0,1,2], while "9", "-1" or an empty entry such as "1,,2" throws. A blank value
                // gives an empty list.
                List<int> levels = [];
                if (!string.IsNullOrWhiteSpace(value))
                    foreach (string part in value.Split(',', StringSplitOptions.TrimEntries))
                        if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int level)
                            || level is < 0 or > 8)
                            throw FormatValueFailure("Enter paragraph levels from 0 to 8, separated by commas.");
                        else levels.Add(level);
                // A null snapshot list compares as empty, so clearing levels that were never set
                // is a no-op.
                if (levels.SequenceEqual(snapshot.ListLevels ?? [])) return null;
                request.ListLevels = levels; break;
            default: throw FormatValueFailure("Choose an available text setting.");
        }
        return request;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1e3" gives 1000 and "1,5" fails; NaN and infinities
    /// are rejected as well.
    /// </summary>
    private static double FormatNumber(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
            throw FormatValueFailure("Enter a finite number.");
        return number;
    }

    /// <summary>
    /// bool.TryParse accepts only "true" or "false", ignoring case and surrounding whitespace.
    /// </summary>
    private static bool FormatFlag(string value)
    {
        if (!bool.TryParse(value, out bool flag))
            throw FormatValueFailure("Choose whether the setting is on or off.");
        return flag;
    }

    /// <summary>
    /// Every invalid format input surfaces as an InvalidPatch SlidesException with a user-facing
    /// message.
    /// </summary>
    private static SlidesException FormatValueFailure(string message) =>
        new(SlidesErrorCode.InvalidPatch, message);
    /// <summary>
    /// Created on first access and cached; the refresh, notify and dispose helpers below read
    /// _story directly, so they do nothing before then.
    /// </summary>
    public SlidesStoryViewModel Story => _story ??= CreateStory();

    /// <summary>
    /// The story runs its work through RunAsync, treats the editor as blocked while busy or
    /// disposed, and can switch panes back to slides.
    /// </summary>
    private SlidesStoryViewModel CreateStory() => new(_document,
        (action, token) => RunAsync(action, cancellationToken: token),
        () => IsBusy || _disposed,
        () => Panes.BackToSlides())
    {
        RenderPreview = async (slideId, json, token) =>
        {
            using JsonDocument response = JsonDocument.Parse(json);
            // The preview reply must carry a revision; the display list is accepted only for the
            // same revision and slide id, ignoring case.
            long revision = response.RootElement.GetProperty("revision").GetInt64();
            DisplayList list = await _document.SlideDisplayListAsync(
                slideId, 1, cancellationToken: token);
            if (list.Revision != revision
                || !string.Equals(list.SlideId, slideId, StringComparison.OrdinalIgnoreCase))
                throw new JsonException(
                    "The talk changed. Start the preview again.");
            return list;
        },
    };

    [RelayCommand]
    private async Task ShowStoryAsync()
    {
        // Uses the story's own surface token. It stops if that token is cancelled, or if a
        // preparation hook exists and returns false.
        CancellationToken token = Story.SurfaceCancellationToken;
        if (token.IsCancellationRequested || Story.PrepareSurfaceAsync is not null
            && !await Story.PrepareSurfaceAsync(token))
            return;
        await RunAsync(async () =>
        {
            await Story.RefreshSnapshotAsync(token);
            // Opens the story only if the refresh finished without cancellation and the story
            // reports itself available.
            if (!token.IsCancellationRequested && Story.IsAvailable)
                Story.IsOpen = true;
        }, cancellationToken: token, protectWorkingFile: false);
    }

    /// <summary>
    /// Yields a completed task when the story has not been created yet.
    /// </summary>
    private Task RefreshLiveStoryAsync() => _story?.RefreshSnapshotAsync()
        ?? Task.CompletedTask;

    private void NotifyLiveStoryCommands() => _story?.RefreshCommands();

    private void DisposeLiveStory() => _story?.Dispose();

    /// <summary>
    /// Goes through the verified copy path with an exporter that ignores the id list and calls
    /// "clip.export"; only an "elements.v1" result is accepted for publishing.
    /// </summary>
    public Task<bool> CopyExternalAsync(string slideId, string targetId, bool cut,
        Func<ClipExportResult, CancellationToken, Task<bool>> publish,
        CancellationToken cancellationToken = default) =>
        CopyVerifiedAsync(slideId, targetId, cut,
            async (_, token) => JsonSerializer.Deserialize(
                await _document.CallAsync("clip.export",
                    JsonSerializer.Serialize(new ClipExportRequest(),
                        SlidesJsonContext.Default.ClipExportRequest), token),
                SlidesJsonContext.Default.ClipExportResult)
                ?? throw ClipboardPreparationFailure(),
            exported => exported.Format == "elements.v1",
            publish, cancellationToken);

    /// <summary>
    /// The slide is checked before and after the read callback because reading the clipboard awaits
    /// outside code. A native payload is preferred over a legacy one, and nothing is pasted when
    /// both are null.
    /// </summary>
    public Task<bool> PasteExternalAsync(string slideId,
        Func<CancellationToken, Task<(string? Native, ClipImportRequest? Legacy)>> read,
        CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            DeckSummary current = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(current, slideId, cancellationToken);
            var content = await read(cancellationToken);
            current = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(current, slideId, cancellationToken);
            if (content.Native is not null)
                await _document.ClipPasteAsync(new ClipPasteRequest
                {
                    Format = "elements.v1",
                    Payload = content.Native,
                }, cancellationToken);
            else if (content.Legacy is not null)
                await _document.CallAsync("clip.import",
                    JsonSerializer.Serialize(content.Legacy,
                        SlidesJsonContext.Default.ClipImportRequest), cancellationToken);
        }, cancellationToken: cancellationToken);

    /// <summary>
    /// Uses the same verified copy path as the external copy, but copies exactly the given element
    /// ids and accepts only an "elements.v1" fragment.
    /// </summary>
    public Task<bool> CopyElementsAsync(string slideId, string targetId, bool cut,
        Func<ClipCopyResult, CancellationToken, Task<bool>> publish,
        CancellationToken cancellationToken = default) =>
        CopyVerifiedAsync(slideId, targetId, cut,
            (ids, token) => _document.ClipCopyAsync(new ClipCopyRequest
            {
                ElementIds = ids.ToList(),
            }, token), fragment => fragment.Format == "elements.v1",
            publish, cancellationToken);
}
