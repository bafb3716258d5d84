/*
 * Handles staged slide appearance edits (background, transition, builds) and table cell and table
 * edits for the slides editor view model. A draft is held in a field until a commit goes through
 * RunAsync. The flush methods then set a write-pending flag, apply the change, clear the draft
 * only if it is still the same object, set _refreshRequested and raise change notifications.
 * Appearance input arrives as JSON text and is read by strict helpers that reject duplicate keys,
 * wrong value kinds and non-finite numbers. Table edits are checked against a snapshot owned by
 * this view model and sent with that snapshot's revision. A returned revision older than the
 * snapshot's counts as a failure.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Unlike CommitTableDraftAsync, no action is passed here, so the result is whatever RunAsync
    /// reports for these flags.
    /// </summary>
    public Task<bool> CommitSlideAppearanceDraftAsync(CancellationToken cancellationToken = default)
        => RunAsync(null, true, true, true, true, cancellationToken: cancellationToken);

    public bool CancelSlideAppearanceDraft(SlidesSlideAppearanceSnapshot snapshot)
    {
        // Cancelling needs the exact snapshot instance the draft was staged with. A structurally
        // equal but different snapshot is refused, and so is any cancel while a write is in
        // flight.
        if (_disposed || _slideAppearanceWritePending ||
            _slideAppearanceDraft?.Snapshot is not { } current || !ReferenceEquals(current, snapshot)) return false;
        _slideAppearanceDraft = null;
        NotifySlideAppearanceDraft();
        return true;
    }

    private async Task FlushSlideAppearanceCoreAsync()
    {
        if (_slideAppearanceDraft is not { } draft) return;
        // The flag is raised before the await so that CancelSlideAppearanceDraft refuses to drop
        // the draft while it is being written.
        _slideAppearanceWritePending = true;
        OnPropertyChanged(nameof(IsSlideAppearanceWritePending));
        try
        {
            // CancellationToken.None means a write that has started runs to completion and is not
            // cut off by the caller's token.
            await ApplySlideAppearanceCoreAsync(draft.Snapshot, draft.Property, draft.Value,
                CancellationToken.None);
            // The draft is cleared only if it is still the one that was written. A draft that
            // replaced it during the await is kept for a later flush.
            if (ReferenceEquals(_slideAppearanceDraft, draft)) _slideAppearanceDraft = null;
            _refreshRequested = true;
            NotifySlideAppearanceDraft();
        }
        finally
        {
            _slideAppearanceWritePending = false;
            OnPropertyChanged(nameof(IsSlideAppearanceWritePending));
        }
    }

    private void NotifySlideAppearanceDraft()
    {
        OnPropertyChanged(nameof(HasPendingSlideAppearanceDraft));
        OnPropertyChanged(nameof(PendingSlideAppearanceDraft));
        OnPropertyChanged(nameof(StorageStatus));
    }

    /// <summary>
    /// Turns one property's JSON text into an EditCommand. It returns null when the proposed value
    /// equals the snapshot, so no-op edits are never sent. Malformed JSON surfaces as an
    /// InvalidValue failure with a user-facing message instead of a JsonException.
    /// </summary>
    private static EditCommand? BuildSlideAppearanceMutation(
        SlidesSlideAppearanceSnapshot snapshot, SlidesSlideAppearanceProperty property, string value)
    {
        try
        {
            if (property == SlidesSlideAppearanceProperty.Background)
            {
                if (!snapshot.SupportsSolidBackground)
                    throw SlideAppearanceFailure("This slide has an imported background fill. Changing it is unavailable in this version.");
                // For Background the value is a bare color object such as
                // {"hex":"FF0000","opacity":1}. The hex comparison ignores case, so "ff0000"
                // against a snapshot of "FF0000" with the same opacity yields null.
                using var document = JsonDocument.Parse(value);
                var color = SlideAppearanceColor(document.RootElement);
                return !color.Hex.Equals(snapshot.Background.Hex, StringComparison.OrdinalIgnoreCase) ||
                    color.Opacity != snapshot.Background.Opacity
                    ? new EditCommand { Op = "slide.background", SlideId = snapshot.SlideId, Color = color }
                    : null;
            }
            // Transition and Builds values are parsed as EditCommand JSON, and only the fields
            // relevant to that property are read.
            var command = JsonSerializer.Deserialize(value, SlidesJsonContext.Default.EditCommand)
                ?? throw SlideAppearanceFailure("Enter valid slide settings.");
            if (property == SlidesSlideAppearanceProperty.Transition)
            {
                // An omitted kind keeps the snapshot's current transition.
                var kind = command.TransitionKind ?? snapshot.TransitionKind;
                if (!SlideAppearanceTransitionKind(kind))
                    throw SlideAppearanceFailure("Choose an available slide transition.");
                // && binds tighter than ||, so each time is checked only when it is present.
                if (command.TransitionDuration is { } rawDuration && !double.IsFinite(rawDuration) ||
                    command.AdvanceAfter is { } rawAfter && !double.IsFinite(rawAfter))
                    throw SlideAppearanceFailure("Enter finite transition times.");
                // A requested duration is clamped to 0..20, so 35 becomes 20. If no duration is
                // given, the snapshot's value is kept.
                var duration = command.TransitionDuration is { } requestedDuration
                    ? Math.Clamp(requestedDuration, 0, 20) : snapshot.TransitionDuration;
                // Advance false turns auto-advance off (null). An explicit AdvanceAfter is clamped
                // to 0.1..86400, so 0 becomes 0.1. Advance true with no time keeps the snapshot's
                // time, or 10 when there is none. Anything else leaves the snapshot's value
                // unchanged.
                double? advanceAfter = command.Advance == false
                    ? null : command.AdvanceAfter is { } requested ? Math.Clamp(requested, 0.1, 86_400)
                    : command.Advance == true ? snapshot.AdvanceAfter ?? 10
                    : snapshot.AdvanceAfter;
                // Advance is derived from whether advanceAfter ended up with a value, so the two
                // fields cannot disagree.
                return kind != snapshot.TransitionKind || duration != snapshot.TransitionDuration ||
                    advanceAfter != snapshot.AdvanceAfter
                    ? new EditCommand
                    {
                        Op = "slide.transition", SlideId = snapshot.SlideId, TransitionKind = kind,
                        TransitionDuration = duration, Advance = advanceAfter is not null,
                        AdvanceAfter = advanceAfter
                    } : null;
            }
            if (property == SlidesSlideAppearanceProperty.Builds)
            {
                using var document = JsonDocument.Parse(value);
                // The value must be an object with a "builds" array. Each element is decoded
                // strictly before the whole list is validated.
                var builds = SlideAppearanceRequired(document.RootElement, "builds", JsonValueKind.Array)
                    .EnumerateArray().Select(DecodeSlideAppearanceBuild).ToList();
                ValidateAppearanceBuilds(builds, snapshot.Targets);
                // Both sides are serialized the same way, so the comparison covers every field and
                // the order of builds. Reordering alone counts as a change.
                var proposed = JsonSerializer.Serialize(new EditCommand { Builds = builds }, SlidesJsonContext.Default.EditCommand);
                var current = JsonSerializer.Serialize(new EditCommand { Builds = [.. snapshot.Builds] }, SlidesJsonContext.Default.EditCommand);
                return proposed != current ? new EditCommand
                {
                    Op = "slide.builds", SlideId = snapshot.SlideId, Builds = builds
                } : null;
            }
            // Any other property value is rejected.
            throw SlideAppearanceFailure("Choose an available slide setting.");
        }
        catch (JsonException)
        {
            throw SlideAppearanceFailure("Enter valid slide settings. Correct the field or cancel changes.");
        }
    }

    /// <summary>
    /// A list is accepted only if all of these hold. It has at most 10,000 builds and none is null.
    /// Each Id is a "D"-format GUID (hyphenated 8-4-4-4-12) not repeated in the list. Each
    /// ElementID is the GUID of one of the snapshot's targets. Effect and trigger come from the
    /// fixed sets. BeatPhrase is non-null, and BeatWordOffset is absent or at least 0. Duration is
    /// finite in 0..3600 and delay is finite in 0..86400.
    /// </summary>
    private static void ValidateAppearanceBuilds(
        List<BuildValue> builds, IReadOnlyList<SlidesBuildTarget> targets)
    {
        var targetIds = targets.Select(target => Guid.ParseExact(target.Id, "D")).ToHashSet();
        var ids = new HashSet<Guid>();
        if (builds.Count > 10_000 || builds.Any(build => build == null ||
            !Guid.TryParseExact(build.Id, "D", out var guid) || !ids.Add(guid) ||
            !Guid.TryParseExact(build.ElementID, "D", out var element) || !targetIds.Contains(element) ||
            build.Effect is not ("appear" or "fade" or "fly" or "wipe" or "zoom" or "disappear") ||
            build.Trigger is not ("onClick" or "withPrevious" or "afterPrevious" or "onWords") ||
            build.BeatPhrase == null || build.BeatWordOffset is < 0 ||
            !double.IsFinite(build.Duration) || build.Duration is < 0 or > 3_600 ||
            !double.IsFinite(build.Delay) || build.Delay is < 0 or > 86_400))
            throw SlideAppearanceFailure("Choose valid builds targeting objects on this slide.");
    }

    private static BuildValue DecodeSlideAppearanceBuild(JsonElement source)
    {
        // Unknown or repeated property names are refused. Deserializing alone would drop or
        // overwrite them and lose authored data.
        if (source.ValueKind != JsonValueKind.Object) throw SlideAppearanceFailure("A build is invalid.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject())
            if (!seen.Add(property.Name) || property.Name is not ("id" or "elementID" or "effect" or "trigger" or
                "duration" or "delay" or "beatPhrase" or "beatWordOffset"))
                throw SlideAppearanceFailure("A build has settings this editor cannot preserve.");
        // Only id and elementID must be present strings at this step. The other fields are checked
        // later in ValidateAppearanceBuilds.
        SlideAppearanceRequired(source, "id", JsonValueKind.String);
        SlideAppearanceRequired(source, "elementID", JsonValueKind.String);
        return JsonSerializer.Deserialize(source.GetRawText(), SlidesJsonContext.Default.BuildValue)
            ?? throw SlideAppearanceFailure("A build is invalid.");
    }

    private static bool SlideAppearanceTransitionKind(string kind)
        => kind is "none" or "fade" or "push" or "wipe" or "dissolve" or "morph";

    /// <summary>
    /// Picks a display label, falling back in order: a non-empty name, then the concatenated text
    /// runs, then Chart or Equation from the editing object, then the kind with its first letter
    /// capitalized ("shape" becomes "Shape"), then "Object".
    /// </summary>
    private static string SlideAppearanceTargetName(JsonElement element)
    {
        if (SlideAppearanceOptional(element, "name", JsonValueKind.String)?.GetString() is { Length: > 0 } name)
            return name;
        if (SlideAppearanceOptional(element, "text", JsonValueKind.Object) is { } text)
        {
            if (SlideAppearanceOptional(text, "runs", JsonValueKind.Array) is { } runs)
            {
                var combined = string.Concat(runs.EnumerateArray().Select(run =>
                    SlideAppearanceRequired(run, "text", JsonValueKind.String).GetString()!));
                if (combined.Length > 0)
                {
                    var info = new StringInfo(combined);
                    // Truncation counts text elements rather than chars, so a label is cut at 48
                    // visible characters without splitting a combined character.
                    return info.LengthInTextElements <= 48 ? combined : info.SubstringByTextElements(0, 48);
                }
            }
        }
        if (SlideAppearanceOptional(element, "editing", JsonValueKind.Object) is { } editing)
        {
            if (SlideAppearanceOptional(editing, "chart", JsonValueKind.Object) != null) return "Chart";
            if (SlideAppearanceOptional(editing, "equation", JsonValueKind.Object) != null) return "Equation";
        }
        var kind = SlideAppearanceOptional(element, "kind", JsonValueKind.String)?.GetString() ?? "Object";
        return kind.Length == 0 ? "Object" : char.ToUpperInvariant(kind[0]) + kind[1..];
    }

    /// <summary>
    /// A missing or invalid theme color yields null instead of failing. Only SlidesException is
    /// caught.
    /// </summary>
    private static ColorValue? SlideAppearanceThemeColor(JsonElement theme, string name)
    {
        try
        {
            return SlideAppearanceOptional(theme, name, JsonValueKind.Object) is { } value
                ? SlideAppearanceColor(value) : null;
        }
        catch (SlidesException) { return null; }
    }

    private static ColorValue SlideAppearanceColor(JsonElement json)
    {
        var hex = SlideAppearanceRequired(json, "hex", JsonValueKind.String).GetString()!;
        var opacity = SlideAppearanceNumber(json, "opacity", 1);
        // The hex must be exactly six hex digits with no leading '#', so "#ff0000" (length 7) is
        // rejected. Opacity defaults to 1 and must lie in 0..1.
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit) || opacity is < 0 or > 1)
            throw SlideAppearanceFailure("Enter a valid color and opacity.");
        return new ColorValue { Hex = hex, Opacity = opacity };
    }

    /// <summary>
    /// An absent or null number gives the fallback. A present number must be finite.
    /// </summary>
    private static double SlideAppearanceNumber(JsonElement source, string name, double fallback)
        => SlideAppearanceOptional(source, name, JsonValueKind.Number) is { } value
            ? SlideAppearanceFinite(value) : fallback;

    private static double SlideAppearanceFinite(JsonElement value)
    {
        if (!value.TryGetDouble(out var number) || !double.IsFinite(number))
            throw SlideAppearanceFailure("Enter finite slide settings.");
        return number;
    }

    /// <summary>
    /// SlideAppearanceOptional maps an explicit null to absent, so a required field set to null is
    /// rejected here too.
    /// </summary>
    private static JsonElement SlideAppearanceRequired(JsonElement source, string name, JsonValueKind kind)
        => SlideAppearanceOptional(source, name, kind)
            ?? throw SlideAppearanceFailure("The slide's authored settings are unavailable.");

    /// <summary>
    /// Walks every property instead of doing a single lookup so that a repeated name is detected
    /// and rejected. A null value is accepted as absent, any other wrong kind throws, and a
    /// non-object source throws.
    /// </summary>
    private static JsonElement? SlideAppearanceOptional(JsonElement source, string name, JsonValueKind kind)
    {
        if (source.ValueKind != JsonValueKind.Object)
            throw SlideAppearanceFailure("The slide's authored settings are invalid.");
        JsonElement? value = null;
        var found = false;
        foreach (var property in source.EnumerateObject())
        {
            if (!property.NameEquals(name)) continue;
            if (found || property.Value.ValueKind != kind && property.Value.ValueKind != JsonValueKind.Null)
                throw SlideAppearanceFailure("The slide's authored settings are ambiguous or invalid.");
            found = true;
            if (property.Value.ValueKind != JsonValueKind.Null) value = property.Value;
        }
        return value;
    }

    private static SlidesException SlideAppearanceFailure(string message)
        => new(SlidesErrorCode.InvalidValue, message);

    public SlidesTableRange? TableSelection => _tableSelection;
    public bool SetTableSelection(SlidesTableSnapshot snapshot, SlidesTableRange? selection)
    {
        // Snapshots from another view model are refused, so a selection always belongs to this
        // owner.
        if (_disposed || !ReferenceEquals(snapshot.Owner, this)) return false;
        if (selection is { } requested)
        {
            // Both ends are checked before and after ExpandRange, because the expanded range can
            // reach cells the request did not name.
            if (!TableContains(snapshot, requested.Anchor) || !TableContains(snapshot, requested.Focus)) return false;
            var expanded = SlidesTableInteraction.ExpandRange(snapshot.Display, requested);
            if (!TableContains(snapshot, expanded.Anchor) || !TableContains(snapshot, expanded.Focus)) return false;
            selection = expanded;
        }
        // A null selection clears the range. The element id is recorded either way, which is what
        // ties TableSelectionFor to this table.
        _tableSelection = selection;
        _tableSelectionElement = snapshot.ElementId;
        OnPropertyChanged(nameof(TableSelection));
        return true;
    }
    /// <summary>
    /// The stored range is reused only for the same element and only while both ends still lie
    /// inside the snapshot. Otherwise a single-cell range at row 0, column 0 is returned.
    /// </summary>
    public SlidesTableRange TableSelectionFor(SlidesTableSnapshot snapshot)
        => _tableSelectionElement == snapshot.ElementId && _tableSelection is { } retained &&
            TableContains(snapshot, retained.Anchor) && TableContains(snapshot, retained.Focus)
                ? retained
                : new SlidesTableRange(new SlidesTableAddress(0, 0), new SlidesTableAddress(0, 0));

    public void ReportTableInputFailure(string message)
    {
        if (_disposed) return;
        // Recorded as the recovery error, and nothing is recorded once the view model is disposed.
        _recoveryError = message;
        OnPropertyChanged(nameof(HasRecoveryError));
        OnPropertyChanged(nameof(RecoveryError));
    }

    public bool HasPendingTableDraft => _tableCellDraft != null;
    public bool IsTableWritePending => _tableWritePending;
    public SlidesTableCellDraft? PendingTableDraft => _tableCellDraft;

    public async Task<SlidesTableSnapshot?> ReadTableSnapshotAsync(CancellationToken cancellationToken = default)
    {
        SlidesTableSnapshot? result = null;
        // The snapshot is captured by the closure and returned only when RunAsync reports success,
        // so any failure yields null.
        return await RunAsync(async () =>
        {
            result = await LoadTableSnapshotAsync(cancellationToken);
        }, false, true, cancellationToken: cancellationToken) ? result : null;
    }
    private async Task<DisplayTable> ReadAuthoredTableProjectionAsync(
        CurrentSlideSnapshot source, RectValue frame, int rows, int columns, CancellationToken cancellationToken)
    {
        // The preview asks for the element at the snapshot's revision with a default style.
        var request = new TablePreviewRequest
        {
            Id = source.PrimaryId, SlideId = source.SlideId,
            ExpectedRevision = source.Revision, Style = new TableStyleValue()
        };
        var json = await CallTableNativeAsync(
            "table.preview", JsonSerializer.Serialize(request, TableJsonContext.Default.TablePreviewRequest), cancellationToken);
        // The limit is 16,777,216 characters of JSON, checked before deserializing.
        if (json.Length > 16_777_216) throw TableFailure("The table projection exceeds 16 MB.");
        var projection = JsonSerializer.Deserialize(json, SlidesJsonContext.Default.DisplayTable)
            ?? throw TableFailure("The table projection is unavailable.");
        // A zero width or height is passed through so the projection check can treat that
        // dimension specially.
        ValidateTableProjection(projection, rows, columns, frame.Width == 0, frame.Height == 0);
        return projection;
    }

    /// <summary>
    /// Each of x, y, width and height must be a finite number, and the resulting rectangle must
    /// then pass ValidCanvasFrame.
    /// </summary>
    private static RectValue ReadAuthoredTableFrame(JsonElement element)
    {
        var frame = TableProperty(element, "frame", JsonValueKind.Object);
        double Read(string name)
        {
            var property = TableProperty(frame, name, JsonValueKind.Number);
            return property.TryGetDouble(out var value) && double.IsFinite(value)
                ? value : throw TableFailure("The table has invalid authored geometry.");
        }
        var authored = new RectValue { X = Read("x"), Y = Read("y"), Width = Read("width"), Height = Read("height") };
        if (!ValidCanvasFrame(authored)) throw TableFailure("The table has invalid authored geometry.");
        return authored;
    }
    public bool StageTableCell(SlidesTableSnapshot snapshot, SlidesTableAddress address, TableTextValue value)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        // Staging is refused during a write, for a snapshot owned elsewhere, for a locked table,
        // or for an address outside it.
        if (_disposed || _tableWritePending || !ReferenceEquals(snapshot.Owner, this) ||
            snapshot.Locked || !TableContains(snapshot, address)) return false;
        // Only one cell draft can exist at a time. A different snapshot or cell is refused until
        // that draft is committed or cancelled.
        if (_tableCellDraft is { } existing && (!ReferenceEquals(existing.Snapshot, snapshot) ||
            existing.Address != address)) return false;
        ValidateTableText(value);
        // The draft's JSON is compared with the cell's current JSON, so typing a cell back to its
        // original text drops the draft.
        var baseline = JsonSerializer.Serialize(snapshot.Cell(address), TableJsonContext.Default.TableTextValue);
        var draft = new SlidesTableCellDraft(snapshot, address, value);
        _tableCellDraft = draft.Json == baseline ? null : draft;
        NotifyTableDraft();
        return true;
    }

    public bool CancelTableDraft(SlidesTableSnapshot snapshot)
    {
        // With no draft this returns true. A draft from a different snapshot, or one being
        // written, is left in place.
        if (_disposed || _tableWritePending || _tableCellDraft != null &&
            !ReferenceEquals(_tableCellDraft.Snapshot, snapshot)) return false;
        _tableCellDraft = null;
        NotifyTableDraft();
        return true;
    }

    public Task<bool> CommitTableDraftAsync(CancellationToken cancellationToken = default)
        => RunAsync(FlushTableCoreAsync, true, true, true, true, cancellationToken: cancellationToken);

    private async Task FlushTableCoreAsync()
    {
        if (_tableCellDraft is not { } draft) return;
        _tableWritePending = true;
        OnPropertyChanged(nameof(IsTableWritePending));
        try
        {
            // The snapshot and text are checked again at flush time because the document may have
            // moved on since staging.
            await RequireTableSnapshotAsync(draft.Snapshot, CancellationToken.None);
            ValidateTableText(draft.Value);
            var request = new TableApplyRequest
            {
                Id = draft.Snapshot.ElementId, SlideId = draft.Snapshot.SlideId,
                ExpectedRevision = draft.Snapshot.Revision, Operation = "set_cell",
                Row = draft.Address.Row, Column = draft.Address.Column, Text = draft.Value
            };
            try
            {
                var result = JsonSerializer.Deserialize(
                    await _document.CallAsync("table.apply", JsonSerializer.Serialize(request, TableJsonContext.Default.TableApplyRequest), CancellationToken.None),
                    SlidesJsonContext.Default.EditResult)
                    ?? throw TableFailure("The cell edit was not acknowledged.");
                if (result.Revision < draft.Snapshot.Revision) throw TableFailure("The cell edit returned an outdated revision.");
            }
            catch (SlidesException error) when (error.Code == SlidesErrorCode.UnsupportedOperation)
            {
                await _document.EditApplyAsync(new EditCommand
                {
                    Op = "table.set_cell", Id = draft.Snapshot.ElementId, Row = draft.Address.Row,
                    Column = draft.Address.Column, Runs = draft.Value.Runs
                }, CancellationToken.None);
            }
            // As with appearance drafts, a draft that replaced this one during the awaits is kept.
            if (ReferenceEquals(_tableCellDraft, draft)) _tableCellDraft = null;
            _refreshRequested = true;
            NotifyTableDraft();
        }
        finally
        {
            _tableWritePending = false;
            OnPropertyChanged(nameof(IsTableWritePending));
        }
    }

    public Task<bool> ApplyTableAsync(SlidesTableSnapshot snapshot, TableApplyRequest operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(operation);
        // Validation runs before RunAsync so that a bad operation is captured here and then
        // rethrown inside RunAsync, where its failure path handles it.
        TableApplyRequest? request = null;
        SlidesException? invalid = null;
        try
        {
            ValidateTableOperation(snapshot, operation);
            // Round-tripping through JSON produces a separate request object. The later Id,
            // SlideId and revision assignments therefore never touch the caller's instance.
            request = JsonSerializer.Deserialize(
                JsonSerializer.Serialize(operation, TableJsonContext.Default.TableApplyRequest),
                TableJsonContext.Default.TableApplyRequest);
        }
        catch (SlidesException error)
        {
            invalid = error;
        }
        return RunAsync(async () =>
        {
            if (invalid != null) throw invalid;
            if (request == null) throw TableFailure("The table operation is unavailable.");
            // The check is repeated inside the run because the snapshot can become stale between
            // the call and the run.
            await RequireTableSnapshotAsync(snapshot, cancellationToken);
            ValidateTableOperation(snapshot, request);
            // An operation that changes nothing returns without calling the native side.
            if (IsEmptyTableOperation(request)) return;
            // Identity and expected revision always come from the snapshot, overriding whatever
            // the caller set.
            request.Id = snapshot.ElementId;
            request.SlideId = snapshot.SlideId;
            request.ExpectedRevision = snapshot.Revision;
            var result = JsonSerializer.Deserialize(await CallTableNativeAsync(
                    "table.apply", JsonSerializer.Serialize(request, TableJsonContext.Default.TableApplyRequest), cancellationToken),
                SlidesJsonContext.Default.EditResult)
                ?? throw TableFailure("The table edit was not acknowledged.");
            if (result.Revision < snapshot.Revision) throw TableFailure("The table edit returned an outdated revision.");
        }, true, true, true, true, cancellationToken: cancellationToken);
    }
}
