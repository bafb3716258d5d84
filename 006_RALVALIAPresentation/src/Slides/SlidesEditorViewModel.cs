/*
 * Covers two parts of the editor: reading an animation preview snapshot, and editing the selected
 * object's appearance, media settings and attached files. The public methods hand their work to
 * RunAsync with flags such as requireClean and canRetry. Reads hand back a result only when
 * RunAsync returns true. The write paths call RequireAppearanceContextAsync before and after each
 * document call. They then send one "element.set" edit, built by BuildAppearanceMutation, or one
 * "element.replace_asset" edit. A single staged edit lives in _appearanceDraft, and
 * _appearanceWritePending blocks staging or cancelling while that edit is being written.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Recovery;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>The complete editor workflow.</summary>
public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    private SlidesCanvasTextSession _canvasTextSession;
    private SetTextModelRequest _canvasTextDraft;
    private bool _canvasTextWritePending;
    private SlidesChartDraft _chartDraft;
    private bool _chartWritePending;
    private readonly ISlidesDocument _document;
    private readonly ISlidesCore _core;
    private readonly ISlidesNavigator _navigator;
    private readonly ISlidesFilePicker _picker;
    private readonly ISlidesShellHost _shell;
    private readonly IPdfExport _pdf;
    private readonly IRecentDecks _recents;
    private SavePass _savePass;
    private int _activeOperations;
    private bool _resourcesDisposed;
    private bool _titlePending;
    private bool _isOpeningDeck;
    private bool _isBusy;
    private string _recoveryError;
    private ISlidesRecoveryStatus _recoveryStatus;
    private DisplayList _displayList;
    private SelectionMovable _movableSelection;
    private bool _disposed;
    private bool _refreshRequested;
    private bool _busyLocksBar;
    private ResultToast _exportResult;
    private ResultToastClock _exportResultClock;
    private bool _overviewRefreshRequested;
    private int _outputStarts;
    private bool _licenceLocked;

    private const string SaveNotWrittenMessage = "RALVALIA couldn’t save the deck. Another app may be using the file, or the folder or disk may be unavailable. Your changes are still open; save again in a moment.";

    private SlidesTextEditRequest _textEditRequest;
    private SlidesEquationDraft _equationDraft;
    private bool _equationWritePending;
    private SlidesFormatDraft _formatDraft;
    private bool _formatWritePending;
    private SlidesStoryViewModel _story;

    private const string ClipboardPreparationError = "The selected objects could not be prepared for the clipboard.";
    private const string ClipboardUnavailableError = "The system clipboard is unavailable. The selected objects were not cut.";

    private CanvasNudgeDraft _canvasNudgeDraft;
    private ITimer _canvasNudgeTimer;
    private long _canvasNudgeGeneration;
    private SlidesSlideAppearanceDraft _slideAppearanceDraft;
    private bool _slideAppearanceWritePending;
    private SlidesTableCellDraft _tableCellDraft;
    private bool _tableWritePending;
    private SlidesTableRange? _tableSelection;
    private string _tableSelectionElement;

    /// <summary>Reports a non-secret failure while the preparation surface already owns the canvas area.</summary>
    public void ReportAnimationPreviewFailure(string message)
    {
        // Once disposed, the message is dropped and no property notification is raised.
        if (_disposed) return;
        // Both RecoveryError and HasRecoveryError are raised, so any binding to either one rereads
        // the stored message.
        _recoveryError = message;
        OnPropertyChanged(nameof(HasRecoveryError));
        OnPropertyChanged(nameof(RecoveryError));
    }

    /// <summary>Reads one complete preview snapshot.</summary>
    public async Task<SlidesAnimationPreviewSnapshot> ReadAnimationPreviewSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The appearance snapshot is read first, outside RunAsync. If it is null, or cancellation
        // was requested meanwhile, the method returns null without starting the preview read.
        var startAppearance = await ReadSlideAppearanceSnapshotAsync(cancellationToken);
        if (startAppearance is null || cancellationToken.IsCancellationRequested) return null;
        // The lambda writes into this captured local. It is returned only when RunAsync reports
        // success; otherwise the caller gets null.
        SlidesAnimationPreviewSnapshot result = null;
        return await RunAsync(async () =>
        {
            result = await ReadAnimationPreviewSnapshotCoreAsync(startAppearance, cancellationToken);
        }, requireClean: false, canRetry: true, cancellationToken: cancellationToken) ? result : null;
    }
    /// <summary>
    /// A display list is accepted only if it is non-null, has positive finite width and height, and
    /// has an element list with no null entries. For example, a width of +Infinity passes the &gt;
    /// 0 test but fails the infinity test.
    /// </summary>
    private static bool ValidAnimationDisplay(DisplayList list)
        => list is not null && list.Width > 0 && list.Height > 0 && list.Elements is not null
            && !double.IsNaN(list.Width) && !double.IsInfinity(list.Width)
            && !double.IsNaN(list.Height) && !double.IsInfinity(list.Height)
            && list.Elements.All(element => element is not null);
    /// <summary>
    /// Returns the extra margin an element needs around its frame. For example, a line with
    /// strokeWidth 4 gives 4/2+1 = 3. An outer shadow with blur 6 and distance 2 raises that to
    /// 1.5*6+2 = 11, and a glow of radius 4 would give 6, so the result is 11.
    /// </summary>
    private static double AnimationMaskReach(JsonElement element, RectValue frame)
    {
        // Only a line shape whose frame has zero width or zero height needs room
        // for its stroke; a fully degenerate frame is unusable geometry.
        if (Math.Min(frame.Width, frame.Height) != 0 || Math.Max(frame.Width, frame.Height) <= 0
            || SlideAppearanceOptional(element, "kind", JsonValueKind.String)?.GetString() != "shape"
            || SlideAppearanceOptional(element, "shape", JsonValueKind.Object) is not { } shape
            || SlideAppearanceOptional(shape, "preset", JsonValueKind.String)?.GetString() is not ("line" or "straightConnector1")
            || SlideAppearanceOptional(shape, "stroke", JsonValueKind.Object) is null)
            return 0;
        // The stroke width falls back to 0 when read, and any non-positive width means no margin
        // at all.
        var stroke = SlideAppearanceNumber(shape, "strokeWidth", 0);
        if (stroke <= 0) return 0;
        var reach = stroke / 2 + 1;
        // With no importMetadata object or no effects array, the margin is just half the stroke
        // plus one.
        if (SlideAppearanceOptional(element, "importMetadata", JsonValueKind.Object) is not { } metadata
            || SlideAppearanceOptional(metadata, "effects", JsonValueKind.Array) is not { } effects)
            return reach;
        // Each effect can only raise the margin, never lower it. Kinds other than outer shadow,
        // shadow and glow are ignored.
        foreach (var effect in effects.EnumerateArray())
        {
            var kind = SlideAppearanceOptional(effect, "kind", JsonValueKind.String)?.GetString();
            if (kind is "outerShdw" or "shadow")
                reach = Math.Max(reach, 1.5 * SlideAppearanceNumber(effect, "blur", 0)
                    + SlideAppearanceNumber(effect, "distance", 0));
            else if (kind == "glow")
                reach = Math.Max(reach, 1.5 * SlideAppearanceNumber(effect, "radius", 0));
        }
        return reach;
    }
    /// <summary>
    /// Builds a Conflict-coded SlidesException that tells the user to open the preview again.
    /// </summary>
    private static SlidesException AnimationPreviewChanged()
        => new(SlidesErrorCode.Conflict,
            "The slide changed while the animation preview was preparing. Open the preview again.");

    /// <summary>
    /// Holds the one staged appearance edit, or null. The flag below is true only while
    /// FlushAppearanceCoreAsync is writing that edit.
    /// </summary>
    private SlidesAppearanceDraft _appearanceDraft;
    private bool _appearanceWritePending;

    /// <summary>True while appearance settings contain a validated draft not yet submitted.</summary>
    public bool HasPendingAppearanceDraft => _appearanceDraft is not null;

    /// <summary>True only while the staged appearance edit is being submitted.</summary>
    public bool IsAppearanceWritePending => _appearanceWritePending;

    /// <summary>The unsubmitted appearance validation state, or null when idle.</summary>
    public SlidesAppearanceDraft PendingAppearanceDraft => _appearanceDraft;

    /// <summary>Reads the selected object's facts.</summary>
    public async Task<SlidesAppearanceSnapshot> ReadAppearanceSnapshotAsync(CancellationToken cancellationToken = default)
    {
        SlidesAppearanceSnapshot result = null;
        // Same pattern as the other reads: the result is captured by the lambda and returned only
        // if RunAsync returns true.
        return await RunAsync(async () => result = await ReadAppearanceSnapshotCoreAsync(cancellationToken),
            requireClean: false, canRetry: true, cancellationToken: cancellationToken)
            ? result : null;
    }

    /// <summary>Stages one selected-object value. A value that changes nothing clears the draft.</summary>
    public bool StageAppearanceDraft(SlidesAppearanceSnapshot snapshot, SlidesAppearanceProperty property, string value)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        // These refusals return false rather than throwing: after disposal, during a write, for a
        // snapshot owned by another editor, or for an undefined enum value.
        if (_disposed || _appearanceWritePending || snapshot.Owner != this
            || !Enum.IsDefined(property)) return false;
        var current = _appearanceDraft;
        // Only one draft can exist at a time. Restaging must use the same snapshot instance and
        // the same property; otherwise the call is refused and the existing draft is kept.
        if (current is not null && (!ReferenceEquals(current.Snapshot, snapshot) || current.Property != property))
            return false;
        // valid starts true, so a SlidesException swallowed from BuildAppearanceMutation leaves it
        // true and the bad value is still staged.
        var valid = true;
        try { valid = BuildAppearanceMutation(snapshot, property, value) is not null; }
        catch (SlidesException) { }
        // A value that builds no patch (no change) leaves no draft; an invalid value is still
        // staged, so its commit reports the error.
        _appearanceDraft = valid ? new SlidesAppearanceDraft(snapshot, property, value) : null;
        // Returns true even when the value cleared the draft, because the request was handled.
        NotifyAppearanceDraft();
        return true;
    }

    /// <summary>Discards the staged edit for its exact snapshot.</summary>
    public bool CancelAppearanceDraft(SlidesAppearanceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Reference equality means a draft staged for an older snapshot instance cannot be
        // cancelled through a newer one; that call returns false.
        if (_disposed || _appearanceWritePending || _appearanceDraft is null
            || !ReferenceEquals(_appearanceDraft.Snapshot, snapshot))
            return false;
        _appearanceDraft = null;
        NotifyAppearanceDraft();
        return true;
    }

    /// <summary>Commits the staged edit. A dirty editor can retry the same staged edit without silently losing it.</summary>
    public Task<bool> CommitAppearanceDraftAsync(CancellationToken cancellationToken = default)
        => RunAsync(null, requireClean: true, canRetry: true, clearsDraft: true, retriesDraft: true, cancellationToken: cancellationToken);

    /// <summary>Applies one selected-object change directly, such as a shape preset choice.</summary>
    public Task<bool> ApplyAppearanceAsync(SlidesAppearanceSnapshot snapshot,
        SlidesAppearanceProperty property, string value, CancellationToken cancellationToken = default)
    {
        // These null checks run before RunAsync, so they throw on the caller's thread instead of
        // through the returned task.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        return RunAsync(() => ApplyAppearanceCoreAsync(snapshot, property, value, cancellationToken),
            requireClean: true, canRetry: true, clearsDraft: true, retriesDraft: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Writes the staged draft. The pending flag is raised first, so staging and cancelling are
    /// refused until the write ends. The write uses CancellationToken.None, so no caller token can
    /// stop it.
    /// </summary>
    private async Task FlushAppearanceCoreAsync()
    {
        var draft = _appearanceDraft;
        if (draft is null) return;
        _appearanceWritePending = true;
        OnPropertyChanged(nameof(IsAppearanceWritePending));
        try
        {
            await ApplyAppearanceCoreAsync(draft.Snapshot, draft.Property, draft.Value, CancellationToken.None);
            // The draft is cleared only if it is still the same object that was written. If the
            // write throws, the draft stays staged for a retry.
            if (ReferenceEquals(_appearanceDraft, draft)) _appearanceDraft = null;
            _refreshRequested = true;
            NotifyAppearanceDraft();
        }
        finally
        {
            // Runs on success and on failure alike, so the pending flag never stays stuck at true.
            _appearanceWritePending = false;
            OnPropertyChanged(nameof(IsAppearanceWritePending));
        }
    }

    /// <summary>
    /// Checks that the snapshot still matches the deck before building the patch. A null patch,
    /// meaning no change, sends no edit.
    /// </summary>
    private async Task ApplyAppearanceCoreAsync(SlidesAppearanceSnapshot snapshot,
        SlidesAppearanceProperty property, string value, CancellationToken cancellationToken)
    {
        await RequireAppearanceContextAsync(snapshot, cancellationToken);
        var patch = BuildAppearanceMutation(snapshot, property, value);
        if (patch is not null)
            await _document.EditApplyAsync(new EditCommand { Op = "element.set", Id = snapshot.ElementId, Patch = patch },
                cancellationToken);
    }

    /// <summary>
    /// Cancellation and disposal are checked both before and after awaiting the summary, because
    /// either can change during the await.
    /// </summary>
    private async Task RequireAppearanceContextAsync(SlidesAppearanceSnapshot snapshot, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (snapshot.Owner != this) throw AppearanceFailure("This object belongs to another editor.");
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The snapshot is rejected if the document's revision has moved past the summary just
        // read, or if the snapshot's source no longer matches that summary.
        if (_document.Revision > summary.Revision || !snapshot.Source.Matches(summary))
            throw AppearanceFailure("The slide or selection changed. Reopen the object's settings.");
    }

    /// <summary>Adds one local picture, PDF, video or audio file and changes only this object's source reference.</summary>
    public Task<bool> ReplaceAppearanceAssetAsync(SlidesAppearanceSnapshot snapshot, bool poster,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return RunAsync(async () =>
        {
            // A poster can only be chosen for a media object. Any other replacement needs an
            // object that reports CanReplace.
            if (!snapshot.CanReplace || (poster && !snapshot.IsMedia))
                throw AppearanceFailure("Select a picture or media object.");
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            // The picker is asked for a media file only when replacing a media object's main
            // source. Posters and pictures ask for a picture or PDF.
            var request = await _picker.PickAppearanceAssetAsync(snapshot.IsMedia && !poster);
            cancellationToken.ThrowIfCancellationRequested();
            // A null request means the picker returned nothing, so the operation ends without
            // changes.
            if (request is null) return;
            // Takes a shallow copy of the picked request, so the checks below and the add read
            // this one instance.
            request = request with { };
            // Other edits can arrive while the native picker is open. A selection
            // replacement is a separate transaction; do not add bytes or split that history.
            if (HasPendingEditorEdits)
                throw AppearanceFailure("Your deck changed while the file picker was open. Finish those changes, then choose the file again.");
            // The context is checked again because the slide may have changed while the native
            // picker was open.
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            var mediaFile = snapshot.IsMedia && !poster;
            // The length limit is the Base64 length of 512 MiB: (536870912+2)/3*4 = 715827884
            // characters. Media sources must be video or audio; other objects accept any image
            // type or PDF.
            if (string.IsNullOrEmpty(request.Bytes) || request.Bytes.Length > (512 * 1024 * 1024 + 2) / 3 * 4
                || string.IsNullOrEmpty(request.MimeType)
                || (mediaFile
                    ? !request.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                        && !request.MimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                    : !request.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        && !request.MimeType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)))
                throw AppearanceFailure("Choose a supported picture, PDF, video or audio file smaller than 512 MB.");
            // After the asset is added, the context and pending edits are checked again. The
            // returned id must be a hyphenated GUID before the element is switched to it.
            var added = await _document.AssetAddAsync(request, cancellationToken);
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            if (HasPendingEditorEdits || added is null || !Guid.TryParseExact(added.AssetId, "D", out _))
                throw AppearanceFailure("The resource could not be attached to this object.");
            await _document.EditApplyAsync(new EditCommand { Op = "element.replace_asset", Id = snapshot.ElementId,
                AssetId = added.AssetId, Poster = poster }, cancellationToken);
        }, requireClean: true, canRetry: true, clearsDraft: true, retriesDraft: true, cancellationToken: cancellationToken);
    }

    /// <summary>Reads the retained bytes behind one local media element for preview.</summary>
    public async Task<AssetBytes> ReadAppearanceMediaPreviewAsync(SlidesAppearanceSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        AssetBytes result = null;
        return await RunAsync(async () =>
        {
            // Only media objects that already reference an asset can be previewed.
            if (!snapshot.IsMedia || snapshot.AssetId is null)
                throw AppearanceFailure("This object has no playable local media. Replace it with a video or audio file.");
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            // The bytes are copied when they arrive, and the context is checked again before they
            // are used.
            var asset = await _document.AssetBytesAsync(snapshot.AssetId, cancellationToken);
            if (asset is not null) asset = asset with { };
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            // The returned asset id is compared with the snapshot's id as GUID values, not as
            // strings. The same 512 MiB Base64 limit applies, and the MIME type must be video or
            // audio.
            if (asset is null || !Guid.TryParseExact(asset.AssetId, "D", out var assetId)
                || assetId != Guid.ParseExact(snapshot.AssetId, "D")
                || string.IsNullOrEmpty(asset.Bytes) || asset.Bytes.Length > (512 * 1024 * 1024 + 2) / 3 * 4
                || string.IsNullOrEmpty(asset.MimeType)
                || (!asset.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                    && !asset.MimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)))
                throw AppearanceFailure("This object has no playable local media. Replace it with a video or audio file.");
            // The caller receives a separate copy of the validated asset.
            result = asset with { };
        }, requireClean: false, canRetry: true, cancellationToken: cancellationToken) ? result : null;
    }

    /// <summary>Adds a poster and switches only the selected media element after copying it into the deck.</summary>
    public Task<bool> AttachAppearancePosterAsync(SlidesAppearanceSnapshot snapshot,
        AssetAddRequest poster, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(poster);
        // The poster request is copied before RunAsync, so the queued work uses this copy and not
        // the caller's instance.
        var request = poster with { };
        return RunAsync(async () =>
        {
            // The poster must be exactly "image/png", a case-sensitive match, and at most
            // (41943040+2)/3*4 = 55924056 Base64 characters, which is 40 MiB. Pending editor edits
            // also refuse it. Unlike asset replacement, this path runs with requireClean false.
            if (!snapshot.IsMedia || HasPendingEditorEdits || request.MimeType != "image/png"
                || string.IsNullOrEmpty(request.Bytes) || request.Bytes.Length > (40 * 1024 * 1024 + 2) / 3 * 4)
                throw AppearanceFailure("The poster could not be saved. Finish your changes, then capture the frame again.");
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            var added = await _document.AssetAddAsync(request, cancellationToken);
            await RequireAppearanceContextAsync(snapshot, cancellationToken);
            if (HasPendingEditorEdits || added is null || !Guid.TryParseExact(added.AssetId, "D", out _))
                throw AppearanceFailure("The slide changed while the poster was being captured. Capture it again.");
            await _document.EditApplyAsync(new EditCommand { Op = "element.replace_asset", Id = snapshot.ElementId,
                AssetId = added.AssetId, Poster = true }, cancellationToken);
        }, requireClean: false, canRetry: true, clearsDraft: true, retriesDraft: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// StorageStatus is raised along with the two draft properties whenever the draft changes.
    /// </summary>
    private void NotifyAppearanceDraft()
    {
        OnPropertyChanged(nameof(HasPendingAppearanceDraft));
        OnPropertyChanged(nameof(PendingAppearanceDraft));
        OnPropertyChanged(nameof(StorageStatus));
    }

    /// <summary>
    /// Returns null when the value would change nothing, or a patch carrying only the changed
    /// setting. Invalid input throws the SlidesException built by AppearanceFailure. Shape
    /// properties need a native shape; every other property takes the media branch.
    /// </summary>
    private static ElementPatch BuildAppearanceMutation(SlidesAppearanceSnapshot snapshot,
        SlidesAppearanceProperty property, string value)
    {
        if (property is SlidesAppearanceProperty.ShapePreset or SlidesAppearanceProperty.StrokeWidth
            or SlidesAppearanceProperty.Fill or SlidesAppearanceProperty.Stroke)
        {
            if (!snapshot.CanEditShape) throw AppearanceFailure("Select a native shape.");
            switch (property)
            {
                case SlidesAppearanceProperty.ShapePreset:
                    // Choosing the current preset gives no patch. Only the six listed presets are
                    // accepted.
                    if (value == snapshot.ShapePreset) return null;
                    if (value is not ("rect" or "roundRect" or "ellipse" or "triangle" or "rightArrow" or "line"))
                        throw AppearanceFailure("Choose an available shape.");
                    return new ElementPatch { ShapePreset = value };
                case SlidesAppearanceProperty.StrokeWidth:
                {
                    // The stroke width is clamped to 0–100, so "150" becomes 100 and "-3" becomes
                    // 0. The clamped value is compared with the current width.
                    var width = Math.Clamp(ParseAppearanceNumber(value), 0, 100);
                    if (width != snapshot.StrokeWidth) return new ElementPatch { StrokeWidth = width };
                    return null;
                }
                default:
                    ColorValue color;
                    try
                    {
                        // The value is parsed as a JSON color. The using statement disposes the
                        // parsed document once AppearanceColor has read it, and a JsonException
                        // becomes a user-facing failure.
                        using var colorDocument = JsonDocument.Parse(value);
                        color = AppearanceColor(colorDocument.RootElement);
                    }
                    catch (JsonException) { throw AppearanceFailure("Choose a valid color and opacity."); }
                    // Fill and stroke each produce a patch only when the parsed color differs from
                    // the snapshot's.
                    if (property == SlidesAppearanceProperty.Fill)
                        return snapshot.Fill != color ? new ElementPatch { Fill = color } : null;
                    return snapshot.Stroke != color ? new ElementPatch { Stroke = color } : null;
            }
        }

        // Every remaining property edits media settings, so a non-media object is refused here.
        if (!snapshot.IsMedia) throw AppearanceFailure("Select a media object.");
        var media = snapshot.Media;
        // The settings are serialized before any change, so the final result can be compared as
        // JSON text.
        var original = JsonSerializer.Serialize(media, SlidesJsonContext.Default.MediaEditingValue);
        switch (property)
        {
            case SlidesAppearanceProperty.TrimStart:
                // The trim start is clamped to 0–86400 seconds, which is one day.
                media.TrimStart = Math.Clamp(ParseAppearanceNumber(value), 0, 24 * 60 * 60);
                break;
            case SlidesAppearanceProperty.TrimEnd:
                // The trim end is kept at least 0.01 s after the start and at most one day. With a
                // start of 5 and a value of 3, the end becomes 5.01.
                media.TrimEnd = Math.Min(24 * 60 * 60,
                    Math.Max(media.TrimStart + .01, ParseAppearanceNumber(value)));
                break;
            case SlidesAppearanceProperty.HasTrimEnd:
                // Turning the trim end on keeps any existing end, or uses 10, but never less than
                // start+1. With a start of 12 and no end, it becomes 13. Turning it off clears the
                // end to null.
                media.TrimEnd = ParseAppearanceFlag(value)
                    ? Math.Max(media.TrimStart + 1, media.TrimEnd ?? 10) : null;
                break;
            case SlidesAppearanceProperty.Autoplay:
                media.Autoplay = ParseAppearanceFlag(value);
                break;
            case SlidesAppearanceProperty.Loop:
                media.Loop = ParseAppearanceFlag(value);
                break;
            case SlidesAppearanceProperty.Volume:
                media.Volume = Math.Clamp(ParseAppearanceNumber(value), 0, 1);
                break;
            case SlidesAppearanceProperty.ClearPoster:
                // With no poster set, clearing it gives no patch.
                if (media.PosterAssetID is null) return null;
                media.PosterAssetID = null;
                break;
            default:
                throw AppearanceFailure("Choose an available object setting.");
        }
        // A new trim start can pass the end. For example, with an end of 5, setting the start to 8
        // moves the end to 8.01.
        if (media.TrimEnd is { } trimEnd && trimEnd <= media.TrimStart)
            media.TrimEnd = media.TrimStart + .01;
        // No patch is returned only when the object already has media settings and the serialized
        // JSON is unchanged. An object without settings always gets a media patch.
        return snapshot.HasMediaSettings
            && JsonSerializer.Serialize(media, SlidesJsonContext.Default.MediaEditingValue) == original
                ? null : new ElementPatch { Media = media };
    }
}
