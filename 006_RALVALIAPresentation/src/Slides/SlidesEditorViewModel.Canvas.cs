/*
 * Handles direct editing on the slide canvas: strict decoding of authored media and color
 * settings, moving selected objects, cycling the selection, in-place text editing and checking
 * whether charts can be edited. Each public operation runs its work through RunAsync and, before
 * changing anything, rereads the deck summary so it can refuse to act if the slide, revision or
 * selection moved while it was reading. A text edit begins with BeginCanvasTextAsync, which stores
 * the single active session. StageCanvasText keeps a draft in _canvasTextDraft,
 * FlushCanvasTextCoreAsync writes drafts through the document, and FinishCanvasTextAsync flushes,
 * may delete an emptied inserted box, and clears the session. A gesture records the revision,
 * selection and frames that CommitCanvasFramesAsync checks again before it applies new frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Refuses any media object with a key outside the six it knows, so that no setting is dropped
    /// without notice when the value is written back. trimStart, volume, autoplay and loop are
    /// required. trimEnd and posterAssetID may be missing or JSON null.
    /// </summary>
    private static MediaEditingValue DecodeAppearanceMedia(JsonElement source)
    {
        if (source.ValueKind != JsonValueKind.Object || source.EnumerateObject().Any(property =>
                property.Name is not ("trimStart" or "trimEnd" or "posterAssetID" or "autoplay" or "loop" or "volume")))
        {
            throw AppearanceFailure("The media has settings this editor cannot preserve.");
        }

        var media = new MediaEditingValue
        {
            TrimStart = AppearanceNumber(AppearanceRequired(source, "trimStart", JsonValueKind.Number)),
            Volume = AppearanceNumber(AppearanceRequired(source, "volume", JsonValueKind.Number)),
            Autoplay = AppearanceRequired(source, "autoplay", JsonValueKind.True, JsonValueKind.False).GetBoolean(),
            Loop = AppearanceRequired(source, "loop", JsonValueKind.True, JsonValueKind.False).GetBoolean(),
        };

        if (AppearanceOptional(source, "trimEnd") is { } trimEnd)
        {
            media.TrimEnd = AppearanceNumber(trimEnd);
        }

        // The poster must be a string GUID in "D" form, the 36-character hyphenated layout; any
        // other shape or kind fails.
        if (AppearanceOptional(source, "posterAssetID") is { } poster)
        {
            if (poster.ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(poster.GetString(), "D", out _))
            {
                throw AppearanceFailure("The media poster identity is invalid.");
            }

            media.PosterAssetID = poster.GetString();
        }

        // Checks ranges after decoding: volume must lie in 0..1 and trimEnd may not come before
        // trimStart. For example, trimStart 2 with trimEnd 1.5 fails, trimEnd 2 passes, and a
        // missing trimEnd skips the end check.
        if (media.TrimStart < 0 || media.Volume is < 0 or > 1
            || media.TrimEnd is { } end && end < media.TrimStart)
        {
            throw AppearanceFailure("The media playback settings are invalid.");
        }

        return media;
    }

    /// <summary>
    /// Parses with the invariant culture and without thousands separators, so "1.5" gives 1.5 and
    /// "1,5" fails. "NaN" and "Infinity" parse but are then refused by the finiteness check.
    /// </summary>
    private static double ParseAppearanceNumber(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !double.IsFinite(number))
        {
            throw AppearanceFailure("Enter a finite number.");
        }

        return number;
    }

    /// <summary>
    /// bool.TryParse ignores case and accepts only true or false, so "True" passes and "1" or "yes"
    /// fails.
    /// </summary>
    private static bool ParseAppearanceFlag(string value)
    {
        if (!bool.TryParse(value, out var flag))
        {
            throw AppearanceFailure("Choose an available setting.");
        }

        return flag;
    }

    /// <summary>
    /// Accepts only a JSON number that converts to a finite double; every other kind throws the
    /// same editor failure.
    /// </summary>
    private static double AppearanceNumber(JsonElement source)
    {
        if (source.ValueKind != JsonValueKind.Number || !source.TryGetDouble(out var value)
            || !double.IsFinite(value))
        {
            throw AppearanceFailure("The object's authored number is invalid.");
        }

        return value;
    }

    /// <summary>
    /// The hex must be exactly six hex digits with no leading '#', so "FF8800" passes and "#FF8800"
    /// or "F80" fails. Opacity must lie in 0..1.
    /// </summary>
    private static ColorValue AppearanceColor(JsonElement source)
    {
        var hex = AppearanceRequired(source, "hex", JsonValueKind.String).GetString()!;
        var opacity = AppearanceNumber(AppearanceRequired(source, "opacity", JsonValueKind.Number));
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit) || opacity is < 0 or > 1)
        {
            throw AppearanceFailure("Choose a valid color and opacity.");
        }

        return new ColorValue { Hex = hex, Opacity = opacity };
    }

    /// <summary>
    /// Returns the value only when it is present, not null and of kind or of the optional
    /// alternative kind. Booleans pass True and False as the pair. When no alternative is given,
    /// the nullable comparison never matches.
    /// </summary>
    private static JsonElement AppearanceRequired(
        JsonElement parent,
        string key,
        JsonValueKind kind,
        JsonValueKind? alternative = null)
    {
        if (AppearanceOptional(parent, key) is { } value
            && (value.ValueKind == kind || value.ValueKind == alternative))
        {
            return value;
        }

        throw AppearanceFailure("The object's authored settings are incomplete or invalid.");
    }

    /// <summary>
    /// A JSON null counts as absent. A parent that is not an object throws. A key written twice
    /// also throws, so no copy is chosen silently.
    /// </summary>
    private static JsonElement? AppearanceOptional(JsonElement parent, string key)
    {
        if (parent.ValueKind != JsonValueKind.Object)
        {
            throw AppearanceFailure("The object's authored settings are invalid.");
        }

        JsonElement? found = null;
        var duplicate = false;
        foreach (var property in parent.EnumerateObject())
        {
            if (!property.NameEquals(key))
            {
                continue;
            }

            // The flag is set on the second match and every later match, and the scan carries on
            // to the end of the object.
            duplicate |= found is not null;
            found = property.Value;
        }

        if (duplicate)
        {
            throw AppearanceFailure("The object's authored settings are ambiguous.");
        }

        return found is { ValueKind: not JsonValueKind.Null } value ? value : null;
    }

    private static SlidesException AppearanceFailure(string message)
    {
        return new SlidesException(SlidesErrorCode.InvalidCommand, message);
    }
    /// <summary>
    /// Gives true only when RunAsync returns true and the body set available. A slide or primary
    /// selection that no longer matches the request ends the body early, so the answer stays false.
    /// A primary id that occurs zero times or more than once throws.
    /// </summary>
    public async Task<bool> ReadCanvasTextAvailabilityAsync(
        string slideId,
        string elementId,
        CancellationToken cancellationToken = default)
    {
        var available = false;
        return await RunAsync(async () =>
        {
            var summary = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(summary, slideId, cancellationToken);
            var snapshot = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Both checks come after the awaited reads, so a cancellation or disposal that
            // happened meanwhile stops the work before the snapshot is used.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (snapshot.SlideId != slideId || snapshot.PrimaryId != elementId) return;
            var selected = snapshot.Slide.GetProperty("elements").EnumerateArray()
                .Where(element => element.GetProperty("id").GetString() == snapshot.PrimaryId).ToArray();
            if (selected.Length != 1) throw new SlidesException(SlidesErrorCode.InvalidCommand, "The authored text object is unavailable.");
            available = SlidesTextSlotPolicy.SupportsCanvasTextEditing(selected[0], snapshot.PrimaryId!);
        }, false, true, false, false, false, cancellationToken) && available;
    }

    public bool HasPendingCanvasText => _canvasTextDraft is not null;

    /// <summary>
    /// True only for the session that is currently active, and only while a draft is waiting to be
    /// written.
    /// </summary>
    public bool HasPendingCanvasTextEdit(SlidesCanvasTextSession session)
    {
        return ReferenceEquals(_canvasTextSession, session) && _canvasTextDraft is not null;
    }

    /// <summary>
    /// Reads the summary, the movable selection and the authored frames, then reads the summary
    /// again. It requires that revision and selection did not change in between, so that all the
    /// data comes from one revision. No gesture is made when nothing is movable or the bounds are
    /// missing.
    /// </summary>
    public async Task<SlidesCanvasGesture?> BeginCanvasGestureAsync(
        string slideId,
        CancellationToken cancellationToken = default)
    {
        SlidesCanvasGesture? gesture = null;
        var began = await RunAsync(async () =>
        {
            var current = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(current, slideId, cancellationToken);
            var movable = await ReadCanvasMovableAsync(slideId, current.Selection.ElementIds, cancellationToken);
            var authored = await AuthoredSlideFramesReader.ReadAsync(_document, slideId, cancellationToken);
            var after = await ReadNativeSummaryAsync(cancellationToken);
            RequireCanvasSnapshot(after, slideId, current.Revision, current.Selection.ElementIds, cancellationToken);
            if (movable.Elements.Count > 0 && movable.Bounds is not null)
            {
                gesture = new SlidesCanvasGesture(
                    this, slideId, current.Revision, current.Selection.ElementIds, movable, authored);
            }
        }, true, true, false, true, false, cancellationToken);
        return began ? gesture : null;
    }

    /// <summary>
    /// Copies the frames first, each duplicated with `with` and keyed by ordinal comparison, so
    /// that later changes to the caller's dictionary do not alter what is committed.
    /// </summary>
    public Task<bool> CommitCanvasFramesAsync(
        SlidesCanvasGesture gesture,
        IReadOnlyDictionary<string, RectValue> frames,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gesture);
        ArgumentNullException.ThrowIfNull(frames);
        var committed = frames.ToDictionary(
            pair => pair.Key,
            pair => pair.Value with { },
            StringComparer.Ordinal);
        return RunAsync(async () =>
        {
            // A gesture made by another view model is ignored without error.
            if (!ReferenceEquals(gesture.Owner, this)) return;
            // Pending edits are flushed first. If any are still pending afterwards, the layout
            // change is refused rather than applied on top of a failed edit.
            await FlushCoreAsync(false);
            if (HasPendingEditorEdits)
            {
                throw new SlidesException(
                    SlidesErrorCode.InvalidCommand,
                    "The other pending slide edit failed. Retry save before canceling this layout change.");
            }

            var before = await ReadNativeSummaryAsync(cancellationToken);
            var after = await ReadNativeSummaryAsync(cancellationToken);
            RequireCanvasSnapshot(before, gesture.SlideId, gesture.Revision, gesture.SelectedIds, cancellationToken);
            RequireCanvasSnapshot(after, gesture.SlideId, gesture.Revision, gesture.SelectedIds, cancellationToken);
            var current = await ReadCanvasMovableAsync(gesture.SlideId, gesture.SelectedIds, cancellationToken);
            // The movable set must still match the gesture's original keys, and every current
            // frame must equal the frame captured when the gesture began. Otherwise the object was
            // moved by something else and the commit fails.
            if (!SameSelection(gesture.OriginalFrames.Keys, current.Ids)
                || current.Elements.Any(element => !gesture.OriginalFrames.TryGetValue(element.Id, out var origin) || origin != element.Frame))
            {
                throw CanvasPreparationFailure();
            }

            // If every current element's committed frame equals its saved frame and the counts
            // match, nothing is written, so a gesture that returns objects to their place creates
            // no edit.
            if (committed.Count == current.Elements.Count)
            {
                var sameSaved = true;
                foreach (var element in current.Elements)
                {
                    if (committed[element.Id] != element.Frame)
                    {
                        sameSaved = false;
                        break;
                    }
                }

                if (sameSaved)
                {
                    return;
                }
            }

            // All frames are sent as one set_frames edit.
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "element.set_frames",
                Frames = committed,
            }, cancellationToken);
        }, true, true, true, true, false, cancellationToken);
    }

    /// <summary>
    /// Moves the single selection to the next or previous object in the authored order and wraps at
    /// both ends.
    /// </summary>
    public Task<bool> CycleCanvasSelectionAsync(
        string slideId,
        bool reverse,
        CancellationToken cancellationToken = default)
    {
        return RunAsync(async () =>
        {
            var current = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(current, slideId, cancellationToken);
            var authored = await AuthoredSlideFramesReader.ReadAsync(_document, slideId, cancellationToken);
            var after = await ReadNativeSummaryAsync(cancellationToken);
            RequireCanvasSnapshot(after, slideId, current.Revision, current.Selection.ElementIds, cancellationToken);
            // The authored frames must come from the same slide and revision as the summary, or
            // the order used for cycling could be stale.
            if (authored.SlideId != slideId || authored.Revision != current.Revision)
            {
                throw CanvasPreparationFailure();
            }

            var ids = authored.Elements.Select(element => element.Id).ToList();
            // A slide with no objects leaves the selection unchanged.
            if (ids.Count == 0)
            {
                return;
            }

            // When the primary is not in the list, the start is set so that one step lands on the
            // first object going forward and on the last going in reverse.
            var primary = ids.FindIndex(id => id == after.Selection.PrimaryId);
            if (primary < 0)
            {
                primary = reverse ? 0 : -1;
            }

            // The double modulo keeps the index non-negative because C# remainders keep the sign.
            // With 3 objects: from index 2 forward, (3 % 3 + 3) % 3 = 0; from 0 in reverse, (-1 %
            // 3 + 3) % 3 = 2.
            var next = ids[((primary + (reverse ? -1 : 1)) % ids.Count + ids.Count) % ids.Count];
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "element.select",
                Ids = [next],
            }, cancellationToken);
        }, true, true, true, true, false, cancellationToken);
    }

    /// <summary>
    /// Flushes pending edits and requires none to remain. It then checks that the slide and
    /// selection stayed stable while the snapshot was read, and that the primary object occurs once
    /// and supports canvas text. Finally it fetches the text model and makes the new session the
    /// active one, replacing any earlier session.
    /// </summary>
    public async Task<SlidesCanvasTextSession?> BeginCanvasTextAsync(
        string slideId,
        string elementId,
        CancellationToken cancellationToken = default)
    {
        SlidesCanvasTextSession? session = null;
        var opened = await RunAsync(async () =>
        {
            await FlushCoreAsync(false);
            if (HasPendingEditorEdits)
            {
                throw new SlidesException(
                    SlidesErrorCode.InvalidCommand,
                    "Another slide edit failed. Retry save before editing the slide text.");
            }

            var before = await ReadNativeSummaryAsync(cancellationToken);
            RequireCurrentSlide(before, slideId, cancellationToken);
            var snapshot = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
            var after = await ReadNativeSummaryAsync(cancellationToken);
            RequireCanvasSnapshot(after, slideId, before.Revision, before.Selection.ElementIds, cancellationToken);
            if (snapshot.SlideId != slideId || snapshot.PrimaryId != elementId)
            {
                throw CanvasPreparationFailure();
            }

            var selected = snapshot.Slide.GetProperty("elements").EnumerateArray()
                .Where(element => element.GetProperty("id").GetString() == snapshot.PrimaryId)
                .ToArray();
            if (selected.Length != 1 || !SlidesTextSlotPolicy.SupportsCanvasTextEditing(
                    selected[0], snapshot.PrimaryId!))
            {
                throw new SlidesException(
                    SlidesErrorCode.InvalidCommand,
                    "The selected object does not expose editable text.",
                    snapshot.PrimaryId);
            }

            var text = await _document.CallAsync(
                "element.text_model",
                JsonSerializer.Serialize(
                    new TextModelRequest { Id = snapshot.PrimaryId! },
                    SlidesJsonContext.Default.TextModelRequest),
                cancellationToken);
            var model = JsonSerializer.Deserialize(text, SlidesJsonContext.Default.TextModel)
                ?? throw new JsonException("Missing slide text editor model.");
            // The old draft is dropped before the new session is stored, so no earlier draft is
            // ever written against this element.
            _canvasTextDraft = null;
            session = new SlidesCanvasTextSession(
                this,
                slideId,
                model);
            _canvasTextSession = session;
        }, true, true, false, true, false, cancellationToken);
        return opened ? session : null;
    }

    /// <summary>
    /// Returns false, without staging, when disposed, when the session is not active or belongs to
    /// another owner, or when the draft targets another element. The draft is copied by a JSON
    /// round trip, so the caller's object can change afterwards without affecting what is staged.
    /// </summary>
    public bool StageCanvasText(SlidesCanvasTextSession session, SetTextModelRequest draft)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(draft);
        if (_disposed || !ReferenceEquals(_canvasTextSession, session)
            || !ReferenceEquals(session.Owner, this) || draft.Id != session.SavedModel.Id)
        {
            return false;
        }

        var staged = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(draft, SlidesJsonContext.Default.SetTextModelRequest),
            SlidesJsonContext.Default.SetTextModelRequest)!;
        // While a write is running, SavedModel still holds the text from before that write, so the
        // draft is always kept. The flush loop then compares it with the newly saved model.
        // Otherwise a draft equal to the saved model is treated as no change.
        _canvasTextDraft = _canvasTextWritePending || CanvasTextChanged(session.SavedModel, staged) ? staged : null;
        OnPropertyChanged(nameof(StorageStatus));
        return true;
    }

    /// <summary>
    /// Returns false at once for a session that is not active. The body checks again because the
    /// active session may change before it runs.
    /// </summary>
    public Task<bool> FinishCanvasTextAsync(
        SlidesCanvasTextSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!ReferenceEquals(_canvasTextSession, session) || !ReferenceEquals(session.Owner, this))
        {
            return Task.FromResult(false);
        }

        return RunAsync(async () =>
        {
            if (!ReferenceEquals(_canvasTextSession, session)) return;
            // An emptied inserted box will be deleted, so its draft is dropped to avoid writing
            // text that is about to be removed.
            var removeEmptyInsertedBox = await EndsAnEmptiedInsertedBoxAsync(session, cancellationToken);
            if (removeEmptyInsertedBox)
            {
                _canvasTextDraft = null;
            }

            // Flushing repeats until no editor edits remain pending, so a draft staged during a
            // flush is also saved before the session closes.
            do
            {
                await FlushCoreAsync(true);
            }
            while (HasPendingEditorEdits);
            if (removeEmptyInsertedBox)
            {
                // The delete runs only after the flush, so it acts on the revision left by every
                // earlier write.
                await _document.EditApplyAsync(new EditCommand
                {
                    Op = "element.delete",
                    Ids = [session.SavedModel.Id],
                }, cancellationToken);
            }

            _canvasTextSession = null;
            _canvasTextDraft = null;
            _recoveryError = null;
        }, false, true, true, true, false, cancellationToken);
    }

    /// <summary>
    /// Runs take precedence over plain text. For runs "Hel" and "lo" the result is "Hello". With no
    /// draft, the saved text is used.
    /// </summary>
    private string FinalCanvasWords(SlidesCanvasTextSession session)
    {
        if (_canvasTextDraft is { Runs: { } runs })
        {
            return string.Concat(runs.Select(run => run.Text));
        }

        return _canvasTextDraft?.Text ?? session.SavedModel.Text;
    }

    /// <summary>
    /// Deletion needs SlidesEmptiedTextBox to agree for this element, its final text and whether it
    /// was inserted in this editor. The current slide and revision must also still match the
    /// session, and the selection must be exactly this one element.
    /// </summary>
    private async Task<bool> EndsAnEmptiedInsertedBoxAsync(
        SlidesCanvasTextSession session,
        CancellationToken cancellationToken)
    {
        var id = session.SavedModel.Id;
        var finalModel = session.SavedModel with { Text = FinalCanvasWords(session) };
        if (!SlidesEmptiedTextBox.ShouldRemove(
                session.Element, finalModel, _insertedTextBoxes.Contains(id)))
        {
            return false;
        }

        var summary = await ReadNativeSummaryAsync(cancellationToken);
        return CurrentSlideId(summary) == session.SlideId
            && summary.Revision == session.Revision
            && summary.Selection.ElementIds is [var selected]
            && string.Equals(selected, id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loops while both a session and a draft exist, so a draft staged during an awaited write is
    /// written on the next pass. No cancellation token is passed, so a write that has started is
    /// not abandoned. The pending flag is reset in finally even when a check or write throws.
    /// </summary>
    private async Task FlushCanvasTextCoreAsync()
    {
        while (_canvasTextSession is { } session && _canvasTextDraft is { } draft)
        {
            _canvasTextWritePending = true;
            try
            {
                var summary = await ReadNativeSummaryAsync(CancellationToken.None);
                RequireCurrentSlide(summary, session.SlideId, CancellationToken.None);
                // The element only has to be among the selected ids here, not the sole selection.
                if (summary.Revision != session.Revision
                    || !summary.Selection.ElementIds.Contains(session.SavedModel.Id, StringComparer.Ordinal))
                {
                    throw CanvasPreparationFailure();
                }

                var saved = await WriteCanvasTextCoreAsync(session.SavedModel, draft);
                // The result must describe the same element and slide, and its model must report
                // the revision of the edit that produced it. Otherwise it is rejected as belonging
                // to another object.
                if (saved.Model.Id != session.SavedModel.Id
                    || saved.Model.SlideIndex != summary.Selection.SlideIndex
                    || saved.Model.Revision != saved.Edit.Revision)
                {
                    throw new JsonException("The saved text belongs to another object or revision.");
                }

                session.SavedModel = saved.Model;
                // If a newer draft arrived during the write, it is kept unless it already matches
                // what was just saved. If no newer draft arrived, the written draft is done.
                if (!ReferenceEquals(_canvasTextDraft, draft))
                {
                    if (_canvasTextDraft is { } replacement
                        && !CanvasTextChanged(saved.Model, replacement))
                    {
                        _canvasTextDraft = null;
                    }
                }
                else
                {
                    _canvasTextDraft = null;
                }

                _refreshRequested = true;
                OnPropertyChanged(nameof(StorageStatus));
            }
            finally
            {
                _canvasTextWritePending = false;
            }
        }
    }

    /// <summary>
    /// Most drafts go through set_text_model. The other path is taken only when the draft is one
    /// empty run that differs from the first previous run with its text emptied, or when there were
    /// no previous runs. That is, only the style of empty text changed.
    /// </summary>
    private async Task<SetTextModelResult> WriteCanvasTextCoreAsync(
        TextModel previous,
        SetTextModelRequest draft)
    {
        if (draft.Runs is not [{ Text.Length: 0 } run]
            || previous.Runs.Count > 0 && run == previous.Runs[0] with { Text = "" })
        {
            var saved = await _document.CallAsync(
                "element.set_text_model",
                JsonSerializer.Serialize(draft, SlidesJsonContext.Default.SetTextModelRequest),
                CancellationToken.None);
            return JsonSerializer.Deserialize(saved, SlidesJsonContext.Default.SetTextModelResult)
                ?? throw new JsonException("Missing saved slide text model.");
        }

        // On the empty-run path, paragraph settings may not change together with the run style.
        if (CanvasTextMetadataChanged(previous, draft))
        {
            throw new SlidesException(
                SlidesErrorCode.InvalidCommand,
                "Finish formatting the empty text before changing its paragraph settings.");
        }

        var edit = await _document.EditApplyAsync(new EditCommand
        {
            Op = "element.set_text",
            Id = draft.Id,
            Runs = draft.Runs,
        });
        var text = await _document.CallAsync(
            "element.text_model",
            JsonSerializer.Serialize(
                new TextModelRequest { Id = draft.Id },
                SlidesJsonContext.Default.TextModelRequest));
        var model = JsonSerializer.Deserialize(text, SlidesJsonContext.Default.TextModel)
            ?? throw new JsonException("Missing saved slide text model.");
        // After set_text, the text model is reread and must show the draft's runs with alignment,
        // list and layout settings unchanged from before. Otherwise the write counts as failed.
        if (CanvasTextChanged(model, draft)
            || model.Alignment != previous.Alignment
            || model.VerticalAlignment != previous.VerticalAlignment
            || model.ListStyle != previous.ListStyle
            || !Enumerable.SequenceEqual(
                model.ListLevels ?? [], previous.ListLevels ?? [])
            || model.Layout != previous.Layout)
        {
            throw new JsonException("The saved empty text style or paragraph settings could not be verified.");
        }

        return new SetTextModelResult { Edit = edit, Model = model };
    }

    /// <summary>
    /// Fails when the reply names another slide, has a frame that is not finite or has negative
    /// size, repeats an element id, or lists ids that SameSelection does not match to its elements.
    /// </summary>
    private async Task<SelectionMovable> ReadCanvasMovableAsync(
        string slideId,
        IReadOnlyList<string> ids,
        CancellationToken cancellationToken)
    {
        var request = new SelectionMovableRequest { SlideId = slideId, Ids = [.. ids] };
        var text = await _document.CallAsync(
            "selection.movable",
            JsonSerializer.Serialize(request, SlidesJsonContext.Default.SelectionMovableRequest),
            cancellationToken);
        var movable = JsonSerializer.Deserialize(text, SlidesJsonContext.Default.SelectionMovable)
            ?? throw new JsonException("Missing movable selection.");
        if (movable.SlideId != slideId
            || movable.Elements.Any(element => !ValidCanvasFrame(element.Frame))
            || movable.Elements.Select(static element => element.Id).Distinct(StringComparer.Ordinal).Count()
                != movable.Elements.Count
            || !SameSelection(movable.Ids, movable.Elements.Select(static element => element.Id)))
        {
            throw CanvasPreparationFailure();
        }

        return movable;
    }

    /// <summary>
    /// Fails when the slide is no longer current, or when the revision or selection differs from
    /// the captured values.
    /// </summary>
    private void RequireCanvasSnapshot(
        DeckSummary current,
        string slideId,
        long revision,
        IReadOnlyList<string> ids,
        CancellationToken cancellationToken)
    {
        RequireCurrentSlide(current, slideId, cancellationToken);
        if (current.Revision != revision || !SameSelection(ids, current.Selection.ElementIds))
        {
            throw CanvasPreparationFailure();
        }
    }

    /// <summary>
    /// Zero width or height is accepted. Negative sizes, NaN and infinities are refused.
    /// </summary>
    private static bool ValidCanvasFrame(RectValue frame) =>
        double.IsFinite(frame.X) && double.IsFinite(frame.Y)
        && double.IsFinite(frame.Width) && double.IsFinite(frame.Height)
        && frame.Width >= 0 && frame.Height >= 0;

    /// <summary>
    /// Null fields in the request mean the value is left unchanged. Runs are compared by index, and
    /// Text is compared only when Runs is null. A request whose fields are all null therefore
    /// reports no change.
    /// </summary>
    private static bool CanvasTextChanged(TextModel model, SetTextModelRequest request) =>
        request.Runs is not null
            && (request.Runs.Count != model.Runs.Count
                || request.Runs.Where((run, index) => run != model.Runs[index]).Any())
        || (request.Runs is null && request.Text is not null && request.Text != model.Text)
        || CanvasTextMetadataChanged(model, request);

    /// <summary>
    /// A list-levels request is compared with the model's levels, or with an empty list when the
    /// model has none. So an empty request list matches a model without levels.
    /// </summary>
    private static bool CanvasTextMetadataChanged(TextModel model, SetTextModelRequest request) =>
        request.Alignment is not null && request.Alignment != model.Alignment
        || request.VerticalAlignment is not null && request.VerticalAlignment != model.VerticalAlignment
        || request.ListStyle is not null && request.ListStyle != model.ListStyle
        || request.ListLevels is not null
            && !request.ListLevels.SequenceEqual(model.ListLevels ?? []);

    private static SlidesException CanvasPreparationFailure() =>
        new(SlidesErrorCode.InvalidCommand, "The slide or selection changed. Start the edit again.");

    public bool HasPendingChartDraft => _chartDraft is not null;

    public bool IsChartWritePending => _chartWritePending;

    public SlidesChartDraft? PendingChartDraft => _chartDraft;

    /// <summary>
    /// Gives true only when the primary object occurs once, has editing data, is not a decoration
    /// placeholder, has a chart and that chart decodes. A missing primary, editing or chart gives
    /// false. A bad chart or a duplicate id throws.
    /// </summary>
    public async Task<bool> ReadNativeChartAvailabilityAsync(
        CancellationToken cancellationToken = default)
    {
        var available = false;
        return await RunAsync(async () =>
        {
            var source = await CurrentSlideSnapshotReader.ReadAsync(
                _document, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // No primary selection means there is no chart to edit, so the answer stays false.
            if (source.PrimaryId is null) return;
            var elements = ChartProperty(
                source.Slide, "elements", JsonValueKind.Array);
            var selected = elements.EnumerateArray().Where(
                element => ChartProperty(element, "id", JsonValueKind.String)
                    .GetString() == source.PrimaryId).ToArray();
            if (selected.Length != 1)
            {
                throw ChartFailure("The selected object's authored data is unavailable.");
            }

            if (!selected[0].TryGetProperty("editing", out _)) return;
            var editing = ChartProperty(selected[0], "editing", JsonValueKind.Object);
            // Decoration placeholders are never offered for chart editing, even when chart data is
            // present.
            if (editing.TryGetProperty("placeholderRole", out var role)
                && role.ValueKind == JsonValueKind.String
                && role.GetString() == "decoration")
            {
                return;
            }
            if (!editing.TryGetProperty("chart", out _)) return;
            // The chart is decoded only to prove it is valid. The result is discarded, and a
            // failure throws before available is set.
            DecodeAuthoredChart(
                ChartProperty(editing, "chart", JsonValueKind.Object));
            available = true;
        }, false, true, false, false, false, cancellationToken) && available;
    }
}
