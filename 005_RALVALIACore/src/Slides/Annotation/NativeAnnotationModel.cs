/*
 * Validates annotation requests from the slide editor, writes each one as a JSON object that
 * always begins with the slide id and generation, and sends it through one call delegate that
 * takes a function name, the request text and a cancellation token. Replies come back as JSON text
 * and are parsed into snapshots, save results or display lists. Hard limits on size, nesting,
 * counts and a shared point budget make an oversized or malformed reply fail with JsonException.
 * Snapshot and save replies that claim acceptance must echo the request's slide epoch, and
 * rejected snapshots carry no marks, effects or underlays. Argument problems raise
 * ArgumentOutOfRangeException: checks made before the call throw at once, while checks made while
 * the payload is written surface inside the returned task.
 */
using System.Buffers;
using RALVALIA.Core.Slides.Contracts;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Core.Slides.Annotation;

/// <summary>
/// Annotation model that validates each request and forwards it as JSON through the slides document call bridge.
/// Replies are checked against the requesting slide epoch.
/// </summary>
public sealed class NativeAnnotationModel :
    IAnnotationModel,
    IAnnotationSceneModel,
    IAnnotationAudienceModel,
    IAnnotationAuthoringModel,
    IAnnotationSnapshotOptionsModel,
    IAnnotationEraseModel
{
    /// <summary>Maximum sampled points in one submitted stroke.</summary>
    public const int MaximumStrokePoints = 4096;
    /// <summary>Maximum size in bytes of one annotation request or response.</summary>
    public const int MaximumJsonBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Upper bound on marks in one snapshot reply, and on mark ids that a save request may name.
    /// </summary>
    private const int MaximumMarks = 256;
    /// <summary>
    /// Upper bound on playful effects read from one snapshot reply.
    /// </summary>
    private const int MaximumEffects = 136;
    /// <summary>
    /// Upper bound on paths in one resolved mark; their points are bounded separately by the shared
    /// budget.
    /// </summary>
    private const int MaximumPathsPerMark = 4096;
    /// <summary>
    /// Total points across all mark paths, effect outlines and text corners of one snapshot.
    /// ReadUnderlays also reuses this value as the total UTF-8 byte budget for notes.
    /// </summary>
    private const int MaximumResolvedPoints = 65_536;
    /// <summary>
    /// Transport for every request: it takes the function name and request JSON and returns the
    /// reply JSON. It is the only instance field, so the model keeps no annotation data of its own
    /// between calls.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<string>> _call;

    public NativeAnnotationModel(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Binds the document's CallAsync method as the transport, so every request goes through
        // that document.
        _call = document.CallAsync;
    }

    /// <summary>
    /// Lets code inside the assembly supply any transport with the same signature.
    /// </summary>
    internal NativeAnnotationModel(Func<string, string, CancellationToken, Task<string>> call)
    {
        ArgumentNullException.ThrowIfNull(call);
        _call = call;
    }

    public Task<AnnotationModelSnapshot> EnterAsync(
        AnnotationSlideEpoch epoch,
        double width,
        double height,
        CancellationToken cancellationToken = default)
    {
        // Both dimensions must be finite and above zero. A zero, negative, NaN or infinite size
        // throws before any call is made.
        Positive(width, nameof(width));
        Positive(height, nameof(height));
        // Sends the size as width and height next to the epoch, and parses the reply as a full
        // snapshot.
        return SnapshotCallAsync("annotation.enter", epoch, writer =>
        {
            writer.WriteNumber("width", width);
            writer.WriteNumber("height", height);
        }, cancellationToken);
    }

    public Task<AnnotationModelSnapshot> CommitAsync(
        AnnotationStrokeSubmission stroke,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stroke);
        // Each point needs a finite X, Y and time and a pressure in 0..1, and a stroke may hold at
        // most 4096 points.
        ValidatePoints(stroke.Points);
        // Width and end time are checked before the call, so these failures throw synchronously
        // rather than inside the task.
        Positive(stroke.Width, nameof(stroke));
        Finite(stroke.EndTime, nameof(stroke));
        // At most 25 background colour samples are allowed. A null list passes and leaves the
        // backgrounds property out.
        if (stroke.BackgroundSamples?.Count > 25) throw new ArgumentOutOfRangeException(nameof(stroke));
        // Only Raw and Highlight strokes may be submitted. Shaped kinds such as Line or Ellipse
        // only appear in replies, where ReadMark reads them.
        if (stroke.Kind is not (AnnotationMarkKind.Raw or AnnotationMarkKind.Highlight))
            throw new ArgumentOutOfRangeException(nameof(stroke), "The shared recognizer decides the final shape.");
        return SnapshotCallAsync("annotation.commit", stroke.Epoch, writer =>
        {
            WritePoints(writer, "points", stroke.Points);
            // The colour is written inline as an r, g, b, a object, the same layout that
            // WriteColor produces.
            writer.WritePropertyName("color"); writer.WriteStartObject();
            writer.WriteNumber("r", stroke.Color.R); writer.WriteNumber("g", stroke.Color.G);
            writer.WriteNumber("b", stroke.Color.B); writer.WriteNumber("a", stroke.Color.A);
            writer.WriteEndObject();
            writer.WriteNumber("width", stroke.Width); writer.WriteBoolean("pinned", stroke.Pinned);
            writer.WriteBoolean("keepRaw", stroke.KeepRaw);
            writer.WriteNumber("time", stroke.EndTime);
            // Kind is already limited to Raw or Highlight, so any value other than Highlight is
            // sent as raw.
            writer.WriteString("kind", stroke.Kind == AnnotationMarkKind.Highlight ? "highlight" : "raw");
            // Uses the same layout as WriteBackgrounds. A null list omits the property, and an
            // empty list sends an empty array.
            if (stroke.BackgroundSamples is not null)
            {
                writer.WriteStartArray("backgrounds");
                foreach (AnnotationColor color in stroke.BackgroundSamples)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("r", color.R); writer.WriteNumber("g", color.G);
                    writer.WriteNumber("b", color.B); writer.WriteNumber("a", color.A);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Clear is the only call that accepts an empty slide id, because SnapshotCallAsync passes
    /// allowEmptySlide for this function name.
    /// </summary>
    public Task<AnnotationModelSnapshot> ClearAsync(
        AnnotationSlideEpoch epoch,
        CancellationToken cancellationToken = default)
        => SnapshotCallAsync("annotation.clear", epoch, null, cancellationToken);

    /// <summary>
    /// Sends only the epoch; the reply snapshot carries the updated canUndo flag and revision.
    /// </summary>
    public Task<AnnotationModelSnapshot> UndoAsync(
        AnnotationSlideEpoch epoch,
        CancellationToken cancellationToken = default)
        => SnapshotCallAsync("annotation.undo", epoch, null, cancellationToken);

    public Task<AnnotationModelSnapshot> EraseAsync(
        AnnotationSlideEpoch epoch,
        double x,
        double y,
        double radius,
        CancellationToken cancellationToken = default)
    {
        // The centre may be any finite value, including a negative one, while the radius must be
        // above zero.
        Finite(x, nameof(x)); Finite(y, nameof(y)); Positive(radius, nameof(radius));
        return SnapshotCallAsync("annotation.erase", epoch, writer =>
        {
            writer.WriteNumber("x", x); writer.WriteNumber("y", y); writer.WriteNumber("radius", radius);
        }, cancellationToken);
    }

    /// <summary>
    /// Sends only the current time; unlike the overload below, it writes no reduceMotion field.
    /// </summary>
    public Task<AnnotationModelSnapshot> SnapshotAsync(
        AnnotationSlideEpoch epoch,
        double nowSeconds,
        CancellationToken cancellationToken = default)
        => TimedCallAsync("annotation.snapshot", epoch, nowSeconds, cancellationToken);

    public Task<AnnotationModelSnapshot> SnapshotAsync(
        AnnotationSlideEpoch epoch,
        double nowSeconds,
        bool reduceMotion,
        CancellationToken cancellationToken = default)
    {
        // Applies the same time check as TimedCallAsync and adds the reduceMotion flag to the
        // payload.
        Finite(nowSeconds, nameof(nowSeconds));
        return SnapshotCallAsync("annotation.snapshot", epoch, writer =>
        {
            writer.WriteNumber("time", nowSeconds);
            writer.WriteBoolean("reduceMotion", reduceMotion);
        }, cancellationToken);
    }

    /// <summary>
    /// Shares the time-only payload with SnapshotAsync and differs only in the function name.
    /// </summary>
    public Task<AnnotationModelSnapshot> UpdateAnchorsAsync(
        AnnotationSlideEpoch epoch,
        double nowSeconds,
        CancellationToken cancellationToken = default)
        => TimedCallAsync("annotation.update_anchors", epoch, nowSeconds, cancellationToken);

    public Task<AnnotationModelSnapshot> ApplyPlayfulAsync(
        AnnotationPlayfulRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Position is checked like a stroke point. Points is optional, but when present it obeys
        // the same 4096-point limit.
        ValidatePoint(request.Position);
        if (request.Points is not null) ValidatePoints(request.Points);
        Finite(request.Time, nameof(request));
        // Progress must lie in 0..1 inclusive, text may have at most 4096 UTF-16 chars and the
        // underlayer id at most 128 chars. The length check runs before the GUID check, so an
        // overlong id fails here.
        if (!double.IsFinite(request.Progress) || request.Progress < 0 || request.Progress > 1
                || request.Text?.Length > 4096
                || request.UnderlayerId?.Length > 128)
            throw new ArgumentOutOfRangeException(nameof(request));
        string? underlayerId = request.UnderlayerId;
        if (underlayerId is not null) ValidateId(underlayerId);
        Positive(request.Width, nameof(request));
        // Width must be in (0, 100]: for example, 100 passes and 100.5 throws. Background samples
        // are capped at 25, as for strokes.
        if (request.Width > 100d || request.BackgroundSamples?.Count > 25)
            throw new ArgumentOutOfRangeException(nameof(request));
        // Maps the six request kinds to wire names, and any other enum value throws. Replies
        // return only Tear, ScratchOff, Crumple and PeelCorner as effects (see ReadEffect), while
        // sticky notes and stamps are read back as marks in ReadMark.
        string kind = request.Kind switch
        {
            AnnotationPlayfulKind.Tear => "tear",
            AnnotationPlayfulKind.ScratchOff => "scratchOff",
            AnnotationPlayfulKind.Crumple => "crumple",
            AnnotationPlayfulKind.PeelCorner => "peelCorner",
            AnnotationPlayfulKind.StickyNote => "stickyNote",
            AnnotationPlayfulKind.Stamp => "stamp",
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };
        return SnapshotCallAsync("annotation.playful", request.Epoch, writer =>
        {
            writer.WriteString("kind", kind);
            writer.WritePropertyName("position"); WritePoint(writer, request.Position);
            if (request.Points is not null) WritePoints(writer, "points", request.Points);
            // Optional fields are left out of the JSON when null rather than written as null.
            if (request.Text is not null) writer.WriteString("text", request.Text);
            if (request.UnderlayerId is not null) writer.WriteString("underlayerId", request.UnderlayerId);
            if (request.Stamp is not null) writer.WriteString("stamp", request.Stamp);
            writer.WriteNumber("time", request.Time);
            writer.WriteBoolean("reduceMotion", request.ReduceMotion);
            writer.WriteNumber("progress", request.Progress);
            writer.WriteBoolean("pinned", request.Pinned);
            writer.WriteNumber("width", request.Width);
            // Color is nullable here, unlike in CommitAsync; when it is absent no color property
            // is sent.
            if (request.Color is { } color) WriteColor(writer, "color", color);
            WriteBackgrounds(writer, request.BackgroundSamples);
        }, cancellationToken);
    }

    public Task<AnnotationModelSnapshot> UpdateSceneAsync(
        AnnotationSlideEpoch epoch,
        AnnotationSceneGeometry geometry,
        double nowSeconds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(geometry.Targets);
        ArgumentNullException.ThrowIfNull(geometry.Objects);
        Finite(nowSeconds, nameof(nowSeconds));
        // Counts are capped before serialization at 2000 targets and 10000 objects. The per-word,
        // per-id and per-bounds checks run inside the writer callback, so their failures surface
        // in the returned task.
        if (geometry.Targets.Count > 2000 || geometry.Objects.Count > 10000)
            throw new ArgumentOutOfRangeException(nameof(geometry));
        return SnapshotCallAsync("annotation.scene", epoch, writer =>
        {
            writer.WriteNumber("time", nowSeconds);
            writer.WriteStartArray("targets");
            // Counts words across all targets rather than per target, so the 32768 limit applies
            // to the whole scene. For example, 2000 targets of 17 words each make 34000 words, and
            // the call throws on the 32769th.
            int words = 0;
            foreach (AnnotationSnapTarget target in geometry.Targets)
            {
                ValidateId(target.ElementId);
                writer.WriteStartObject();
                writer.WriteString("elementID", target.ElementId); WriteBounds(writer, "bounds", target.Bounds);
                Finite(target.Rotation, nameof(geometry)); writer.WriteNumber("rotation", target.Rotation);
                writer.WriteBoolean("isVisible", target.IsVisible);
                writer.WriteStartArray("words");
                // A null word list is sent as an empty array rather than left out.
                foreach (AnnotationMeasuredWord word in target.Words ?? [])
                {
                    // The pre-increment counts this word before the comparison, so exactly 32768
                    // words pass. Word text is limited to 4096 chars, and all indices must be
                    // non-negative.
                    if (++words > 32768 || word.Text.Length > 4096
                        || word.Utf16Location < 0 || word.Utf16Length < 0 || word.ParagraphIndex < 0)
                        throw new ArgumentOutOfRangeException(nameof(geometry));
                    Finite(word.Baseline, nameof(geometry));
                    writer.WriteStartObject(); WriteBounds(writer, "bounds", word.Bounds); writer.WriteNumber("baseline", word.Baseline);
                    writer.WriteString("text", word.Text); writer.WriteNumber("utf16Location", word.Utf16Location);
                    writer.WriteNumber("utf16Length", word.Utf16Length); writer.WriteNumber("paragraphIndex", word.ParagraphIndex);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                // Null cell and row lists become empty arrays. Each target may have at most 4096
                // cells and 1024 rows.
                WriteBoundsArray(writer, "cellBounds", target.CellBounds ?? [], 4096);
                WriteBoundsArray(writer, "rowBounds", target.RowBounds ?? [], 1024);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("objects");
            foreach (AnnotationObjectState value in geometry.Objects)
            {
                ValidateId(value.ElementId);
                Finite(value.Rotation, nameof(geometry));
                // Opacity must be finite and within 0..1 inclusive.
                if (!double.IsFinite(value.Opacity) || value.Opacity is < 0 or > 1)
                    throw new ArgumentOutOfRangeException(nameof(geometry));
                writer.WriteStartObject();
                writer.WriteString("elementID", value.ElementId); WriteBounds(writer, "bounds", value.Bounds);
                writer.WriteNumber("rotation", value.Rotation); writer.WriteNumber("opacity", value.Opacity);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }, cancellationToken);
    }

    public Task<AnnotationModelSnapshot> SetUnderlaysAsync(
        AnnotationSlideEpoch epoch,
        IReadOnlyList<AnnotationAuthoredUnderlayer> underlays,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(underlays);
        // At most 128 underlays are allowed. Each needs a GUID id, 1 to 10000 member element ids
        // and a note of at most 16000 UTF-16 chars. Reply parsing in ReadUnderlays applies tighter
        // limits that are shared across all regions.
        if (underlays.Count > 128)
            throw new ArgumentOutOfRangeException(nameof(underlays));
        return SnapshotCallAsync("annotation.set_underlays", epoch, writer =>
        {
            writer.WriteStartArray("underlays");
            foreach (AnnotationAuthoredUnderlayer value in underlays)
            {
                ValidateId(value.Id);
                int membershipCount = value.ElementIds.Count;
                // Zero members is rejected just like too many, so every underlay names at least
                // one element.
                if (membershipCount is > 10000 or 0
                    || value.Note?.Length > 16000)
                    throw new ArgumentOutOfRangeException(nameof(underlays));
                writer.WriteStartObject();
                writer.WriteString("id", value.Id);
                WriteBounds(writer, "region", value.Region);
                writer.WriteStartArray("elementIDs");
                // Each member id must be a GUID. An invalid one throws partway through writing,
                // before anything is sent.
                foreach (string ownerId in value.ElementIds) { ValidateId(ownerId); writer.WriteStringValue(ownerId); }
                writer.WriteEndArray();
                if (value.Note is not null) writer.WriteString("note", value.Note);
                // Only Scratch and Tear map to wire names; other enum values throw.
                writer.WriteString("mode", value.Mode switch
                {
                    AnnotationUnderlayerMode.Scratch => "scratch",
                    AnnotationUnderlayerMode.Tear => "tear",
                    _ => throw new ArgumentOutOfRangeException(nameof(underlays))
                });
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }, cancellationToken);
    }

    public async Task<AnnotationSaveResult> SaveToSlideAsync(
        AnnotationSlideEpoch epoch,
        IReadOnlyList<string>? markIds = null,
        CancellationToken cancellationToken = default)
    {
        // A null list sends no markIds property, while any list, even an empty one, sends the
        // array. At most 256 ids are allowed, each non-blank and at most 128 chars, and they are
        // not GUID-checked.
        if (markIds?.Count > MaximumMarks) throw new ArgumentOutOfRangeException(nameof(markIds));
        string request = Request(epoch, writer =>
        {
            if (markIds is null) return;
            writer.WriteStartArray("markIds");
            foreach (string id in markIds)
            {
                if (string.IsNullOrWhiteSpace(id) || id.Length > 128) throw new ArgumentOutOfRangeException(nameof(markIds));
                writer.WriteStringValue(id);
            }
            writer.WriteEndArray();
        });
        // Save replies use their own parser because they return saved shape ids instead of a
        // snapshot.
        string response = await _call("annotation.save_to_slide", request, cancellationToken).ConfigureAwait(false);
        return ParseSaveResponse(epoch, response);
    }

    /// <summary>
    /// Unlike ParseSnapshotResponse, this parser does not wrap KeyNotFoundException or
    /// InvalidOperationException, so a missing or mistyped field surfaces as one of those types.
    /// </summary>
    private static AnnotationSaveResult ParseSaveResponse(AnnotationSlideEpoch epoch, string response)
    {
        using AnnotationPriorityScope _ = AnnotationPriorityScope.Enter();
        using JsonDocument document = Parse(response);
        JsonElement root = document.RootElement;
        AnnotationSlideEpoch replyEpoch = ReadEpoch(root);
        bool accepted = Boolean(root, "accepted");
        // A rejected reply may carry any epoch. Only an accepted reply must match the request's
        // generation and slide id.
        CheckAcceptedEpoch(epoch, replyEpoch, accepted);
        // A rejected save returns the reply's epoch, its revision and no ids, without reading
        // savedIds.
        if (!accepted) return new AnnotationSaveResult(replyEpoch, false, Integer(root, "revision"), []);
        JsonElement ids = root.GetProperty("savedIds");
        // An accepted reply must list at most 10000 saved ids, and every entry must be a JSON
        // string: a null entry throws JsonException, and other kinds make GetString throw.
        Require(ids.ValueKind == JsonValueKind.Array && ids.GetArrayLength() <= 10000, "Invalid saved shape list.");
        string[] saved = [.. ids.EnumerateArray().Select(static value =>
            value.GetString() ?? throw new JsonException("Missing saved shape id."))];
        // Returns the request epoch, which CheckAcceptedEpoch has matched to the reply apart from
        // the letter case of the slide id.
        return new AnnotationSaveResult(accepted ? epoch : replyEpoch, accepted,
            Integer(root, "revision"), Array.AsReadOnly(saved));
    }

    public async Task<DisplayList?> AudienceDisplayListAsync(
        AnnotationSlideEpoch epoch,
        int? buildStep = null,
        CancellationToken cancellationToken = default)
    {
        // buildStep is written only when supplied. The result is the deserialized display list, or
        // null when the reply says accepted is false.
        string response = await _call("annotation.audience_display_list", Request(epoch, writer =>
        {
            if (buildStep is { } step) writer.WriteNumber("buildStep", step);
        }), cancellationToken).ConfigureAwait(false);
        return ParseDisplayListResponse(response);
    }

    public async Task<AnnotationUnderlayerFrame?> UnderlayerDisplayListAsync(
        AnnotationSlideEpoch epoch,
        string underlayerId,
        CancellationToken cancellationToken = default)
    {
        // The underlayer id must be a GUID before the request is built.
        ValidateId(underlayerId);
        string response = await _call("annotation.underlay_display_list", Request(epoch, writer =>
        writer.WriteString("underlayerId", underlayerId)), cancellationToken).ConfigureAwait(false);
        return ParseUnderlayerResponse(response);
    }

    private static AnnotationUnderlayerFrame? ParseUnderlayerResponse(string response)
    {
        using AnnotationPriorityScope _ = AnnotationPriorityScope.Enter();
        using JsonDocument document = Parse(response);
        JsonElement root = document.RootElement;
        // A missing accepted field counts as accepted, and only an explicit false returns null. A
        // non-boolean value makes GetBoolean throw.
        if (root.TryGetProperty("accepted", out JsonElement accepted) && !accepted.GetBoolean()) return null;
        JsonElement region = root.GetProperty("region");
        // The same reply text is deserialized a second time with the source-generated DisplayList
        // metadata. The display list fields therefore sit at the reply root, beside region and
        // underlayerId.
        DisplayList display = JsonSerializer.Deserialize(response, SlidesJsonContext.Default.DisplayList)
            ?? throw new JsonException("Missing answer display list.");
        // authorizedRegions is optional and is parsed with the same limits and budgets as snapshot
        // underlays.
        return new AnnotationUnderlayerFrame(Text(root, "underlayerId"), new AnnotationBounds(
            Number(region, "x"), Number(region, "y"), Number(region, "width"), Number(region, "height")), display,
            ReadUnderlays(root, "authorizedRegions"));
    }

    public async Task<DisplayList?> PreviewDisplayListAsync(
        AnnotationSlideEpoch sourceEpoch,
        string targetSlideId,
        int? buildStep = null,
        CancellationToken cancellationToken = default)
    {
        // The target slide is named separately from the source epoch and must be a GUID.
        ValidateId(targetSlideId);
        string response = await _call("annotation.preview_display_list", Request(sourceEpoch, writer =>
        {
            writer.WriteString("targetSlideID", targetSlideId);
            if (buildStep is { } step) writer.WriteNumber("buildStep", step);
        }), cancellationToken).ConfigureAwait(false);
        return ParseDisplayListResponse(response);
    }

    private static DisplayList? ParseDisplayListResponse(string response)
    {
        using AnnotationPriorityScope _ = AnnotationPriorityScope.Enter();
        using JsonDocument document = Parse(response);
        // Display list replies skip the epoch check; the only gate is an explicit accepted false,
        // which yields null.
        if (document.RootElement.TryGetProperty("accepted", out JsonElement accepted) && !accepted.GetBoolean()) return null;
        return JsonSerializer.Deserialize(response, SlidesJsonContext.Default.DisplayList)
               ?? throw new JsonException("Missing annotation display list.");
    }

    private Task<AnnotationModelSnapshot> TimedCallAsync(
        string function,
        AnnotationSlideEpoch epoch,
        double nowSeconds,
        CancellationToken cancellationToken)
    {
        // Rejects NaN and infinite times before writing the time field.
        Finite(nowSeconds, nameof(nowSeconds));
        return SnapshotCallAsync(function, epoch, writer => writer.WriteNumber("time", nowSeconds), cancellationToken);
    }

    private async Task<AnnotationModelSnapshot> SnapshotCallAsync(
        string function,
        AnnotationSlideEpoch epoch,
        Action<Utf8JsonWriter>? payload,
        CancellationToken cancellationToken)
    {
        // Clear is matched by function name, so it is the only function that may pass an empty
        // slide id to Request.
        string response = await _call(function, Request(epoch, payload, function == "annotation.clear"), cancellationToken)
            .ConfigureAwait(false);
        return ParseSnapshotResponse(epoch, response);
    }

    private static AnnotationModelSnapshot ParseSnapshotResponse(AnnotationSlideEpoch epoch, string response)
    {
        using AnnotationPriorityScope priority = AnnotationPriorityScope.Enter();
        using JsonDocument document = Parse(response);
        // The whole read sits inside this try, so JsonElement failures on missing fields, wrong
        // value kinds or out-of-range numbers are rethrown as JsonException, the same type the
        // Require checks throw.
        try
        {
            JsonElement root = document.RootElement;
            AnnotationSlideEpoch replyEpoch = ReadEpoch(root);
            bool accepted = Boolean(root, "accepted");
            // Rejected replies skip the epoch match. Accepted ones must echo the request's
            // generation and slide id, ignoring letter case.
            CheckAcceptedEpoch(epoch, replyEpoch, accepted);
            double width = Number(root, "width"), height = Number(root, "height");
            // Dimensions are checked even on rejected replies, so a rejection must still report a
            // positive width and height.
            Require(width > 0 && height > 0, "Invalid slide dimensions.");
            JsonElement marks = root.GetProperty("marks");
            // The marks array must exist and hold at most 256 items whether or not the reply is
            // accepted, but its entries are read only on acceptance.
            Require(marks.ValueKind == JsonValueKind.Array && marks.GetArrayLength() <= MaximumMarks,
                    "Too many annotation marks.");
            var values = new List<AnnotationMark>(accepted ? marks.GetArrayLength() : 0);
            // One point budget bounds every resolved path of the snapshot.
            int pointBudget = MaximumResolvedPoints;
            // Marks are read in order, and each one subtracts its points from the budget. For
            // example, two paths of 1000 and 500 points leave 64036, and a text quad then takes 4
            // more, leaving 64032.
            if (accepted) foreach (JsonElement value in marks.EnumerateArray()) values.Add(ReadMark(value, ref pointBudget));
            var effects = new List<AnnotationPlayfulEffect>();
            // The effects property is optional; when present, it must be an array of at most 136
            // entries.
            if (accepted && root.TryGetProperty("effects", out JsonElement valueEffects))
            {
                Require(valueEffects.ValueKind == JsonValueKind.Array
                        && valueEffects.GetArrayLength() <= MaximumEffects, "Too many annotation effects.");
                // Effects draw on the same budget after the marks. A 4096-point effect following
                // the marks above leaves 59936, and an effect that no longer fits throws.
                foreach (JsonElement value in valueEffects.EnumerateArray()) effects.Add(ReadEffect(value, ref pointBudget));
            }
            // Underlays are read only on acceptance, and an absent property yields an empty list.
            IReadOnlyList<AnnotationAuthoredUnderlayer> underlays = !accepted ? [] : ReadUnderlays(root, "underlays");
            // On acceptance the reply's epoch replaces the request's. The two can differ only in
            // slide id letter case, so the frame carries the reply's spelling.
            if (accepted) epoch = replyEpoch;
            // When needsTick is true, a non-negative nextChangeTime must be present. Without
            // needsTick the deadline is optional, and any finite value is kept.
            bool needsTick = Boolean(root, "needsTick");
            double? nextChangeTime = root.TryGetProperty("nextChangeTime", out _)
                ? Number(root, "nextChangeTime") : null;
            Require(!needsTick || nextChangeTime is >= 0,
                    "A shared lifetime deadline is required for bounded idle scheduling.");
            // Rejected replies still carry width, height, revision, canUndo and needsTick, with
            // empty marks, effects and underlays.
            return new(
                epoch,
                new AnnotationRenderFrame(epoch.SlideId, width, height, values),
                accepted,
                Integer(root, "revision"),
                Boolean(root, "canUndo"),
                needsTick,
                Array.AsReadOnly(effects.ToArray()),
                underlays,
                nextChangeTime);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException
            or FormatException or OverflowException)
        {
            // Keeps the original exception as the inner one. Exceptions outside these four types,
            // such as the JsonException from Require, pass through unchanged.
            throw new JsonException("The annotation engine returned an invalid snapshot.", exception);
        }
    }

    private static AnnotationMark ReadMark(JsonElement value, ref int pointBudget)
    {
        // Kind names are matched case-sensitively against ten known names, and any other name
        // throws.
        string kindName = Text(value, "kind");
        AnnotationMarkKind kind = kindName switch
        {
            "raw" => AnnotationMarkKind.Raw,
            "line" => AnnotationMarkKind.Line,
            "ellipse" => AnnotationMarkKind.Ellipse,
            "rectangle" => AnnotationMarkKind.Rectangle,
            "arrow" => AnnotationMarkKind.Arrow,
            "tick" => AnnotationMarkKind.Tick,
            "cross" => AnnotationMarkKind.Cross,
            "highlight" => AnnotationMarkKind.Highlight,
            "stickyNote" => AnnotationMarkKind.StickyNote,
            "stamp" => AnnotationMarkKind.Stamp,
            _ => throw new JsonException("Unknown resolved annotation kind.")
        };
        JsonElement paths = value.GetProperty("paths");
        // A mark may have up to 4096 paths, but all their points together still come from the
        // shared budget.
        Require(paths.ValueKind == JsonValueKind.Array && paths.GetArrayLength() <= MaximumPathsPerMark,
                "Too many mark paths.");
        var walked = new List<AnnotationPath>(paths.GetArrayLength());
        foreach (JsonElement path in paths.EnumerateArray())
        {
            JsonElement pathPoints = path.GetProperty("points");
            // The array length is checked against the remaining budget before any point is read,
            // so a reply cannot make the parser read past the budget.
            Require(pathPoints.ValueKind == JsonValueKind.Array && pathPoints.GetArrayLength() <= pointBudget,
                    "Too many resolved points.");
            pointBudget -= pathPoints.GetArrayLength();
            var points = pathPoints.EnumerateArray().Select(ReadPoint).ToArray();
            walked.Add(new AnnotationPath(points, Boolean(path, "closed"),
                    path.TryGetProperty("filled", out JsonElement valueFilled) && valueFilled.GetBoolean()));
        }
        JsonElement bounds = value.GetProperty("bounds");
        JsonElement color = value.GetProperty("color");
        double boundsWidth = Number(bounds, "width"), boundsHeight = Number(bounds, "height");
        // Zero-size bounds pass, while negative sizes throw.
        Require(boundsWidth >= 0 && boundsHeight >= 0, "Invalid annotation bounds.");
        double opacity = Number(value, "opacity");
        Require(opacity is >= 0.0 and <= 1.0, "Invalid mark opacity.");
        double markWidth = Number(value, "width");
        Require(markWidth > 0, "Invalid mark width.");
        // Absent fields take fixed defaults: liftedAt 0, fadeDelay 3, fadeDuration 0.4 and
        // haloWidth 0. Present values must be finite and non-negative.
        double liftedAt = OptionalNumber(value, "liftedAt", 0), fadeDelay = OptionalNumber(value, "fadeDelay", 3);
        double fadeDuration = OptionalNumber(value, "fadeDuration", 0.4), haloWidth = OptionalNumber(value, "haloWidth", 0);
        Require(liftedAt >= 0 && fadeDelay >= 0 && fadeDuration >= 0 && haloWidth >= 0,
                "Invalid shared annotation timing or halo.");
        return new(
            Text(value, "id"),
            kind,
            walked,
            new AnnotationBounds(Number(bounds, "x"), Number(bounds, "y"), boundsWidth, boundsHeight),
            ReadColor(color),
            markWidth,
            opacity,
            OptionalText(value, "anchorId"),
            Boolean(value, "pinned"),
            OptionalText(value, "text"),
            OptionalText(value, "stamp"),
            liftedAt,
            fadeDelay,
            fadeDuration,
            value.TryGetProperty("halo", out JsonElement valueHalo) ? ReadColor(valueHalo) : null,
            haloWidth,
            value.TryGetProperty("textColor", out JsonElement valueTextColor) ? ReadColor(valueTextColor) : null,
            ReadTextGeometry(value, ref pointBudget));
    }

    private static AnnotationTextGeometry? ReadTextGeometry(JsonElement mark, ref int pointBudget)
    {
        // Text geometry is optional, and the result is null when it is absent.
        if (!mark.TryGetProperty("textGeometry", out JsonElement value)) return null;
        JsonElement quad = value.GetProperty("quad");
        // The quad must have exactly four corners, and the budget must still hold four points;
        // those four are then charged.
        Require(quad.ValueKind == JsonValueKind.Array && quad.GetArrayLength() == 4 && pointBudget >= 4,
            "Invalid annotation text corners.");
        double width = Number(value, "width"), height = Number(value, "height"), fontSize = Number(value, "fontSize");
        // Font size must lie in (0, 1000], and width and height must be above zero.
        Require(width > 0 && height > 0 && fontSize is > 0 and <= 1000, "Invalid shared text dimensions.");
        pointBudget -= 4;
        return new AnnotationTextGeometry([.. quad.EnumerateArray().Select(ReadPoint)], width, height,
            fontSize, value.TryGetProperty("bold", out JsonElement bold) && bold.GetBoolean());
    }

    /// <summary>
    /// Each channel must fit in a byte. A value such as 256 or -1 makes GetByte throw, and the
    /// snapshot parser turns that into JsonException.
    /// </summary>
    private static AnnotationColor ReadColor(JsonElement color) => new(
        color.GetProperty("r").GetByte(), color.GetProperty("g").GetByte(),
        color.GetProperty("b").GetByte(), color.GetProperty("a").GetByte());

    private static IReadOnlyList<AnnotationAuthoredUnderlayer> ReadUnderlays(JsonElement root, string property)
    {
        // An absent property yields an empty list; a present one must be an array of at most 128
        // regions.
        if (!root.TryGetProperty(property, out JsonElement values)) return [];
        Require(values.ValueKind == JsonValueKind.Array && values.GetArrayLength() <= 128,
            "Too many authored answer regions.");
        var regions = new List<AnnotationAuthoredUnderlayer>(values.GetArrayLength());
        // Three budgets are shared across all regions of one reply: 4096 member ids in total,
        // 65536 note bytes in total, and 262144 note bytes weighted by each region's member count.
        int memberships = 4096;
        int noteBudget = MaximumResolvedPoints;
        int noteValueBudget = 262_144;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement value in values.EnumerateArray())
        {
            JsonElement region = value.GetProperty("region");
            double width = Number(region, "width"), height = Number(region, "height");
            Require(width > 0 && height > 0, "Invalid authored answer region.");
            string id = Text(value, "id");
            // Ids must be GUIDs and unique when letter case is ignored. HashSet.Add returns false
            // on a repeat, which fails the check.
            Require(Guid.TryParse(id, out _) && ids.Add(id), "Invalid or repeated authored answer id.");
            JsonElement owners = value.GetProperty("elementIDs");
            // Each region needs at least one member, and the remaining membership budget shrinks
            // by each region's count. For example, regions of 3000 and 1096 members use the whole
            // budget, and any further region fails.
            Require(owners.ValueKind == JsonValueKind.Array && owners.GetArrayLength() > 0
                    && owners.GetArrayLength() <= memberships, "Too many answer objects.");
            memberships -= owners.GetArrayLength();
            string[] ownerIds = [.. owners.EnumerateArray().Select(item =>
                item.GetString() ?? throw new JsonException("Invalid answer object id."))];
            // Every member id must be a GUID, with no repeats under case-insensitive comparison.
            Require(ownerIds.All(item => Guid.TryParse(item, out _))
                    && ownerIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() == ownerIds.Length,
                    "Invalid or repeated answer object id.");
            string? note = OptionalText(value, "note");
            // Notes are measured in UTF-8 bytes, so a 16000-char note containing accented letters
            // can exceed 16000 bytes and fail.
            int noteUtf8Bytes = note is null ? 0 : Encoding.UTF8.GetByteCount(note);
            // Example: a 1000-byte note on 50 members passes the weighted check because 262144 /
            // 50 = 5242. It then takes 1000 from the note budget and 50000 from the weighted
            // budget, leaving 212144.
            Require(noteUtf8Bytes <= 16000
                    && noteUtf8Bytes <= noteBudget
                    && noteUtf8Bytes <= noteValueBudget / ownerIds.Length,
                    "Authored answer notes exceed their shared bounds.");
            noteBudget -= noteUtf8Bytes;
            noteValueBudget -= noteUtf8Bytes * ownerIds.Length;
            // Mode names are case-sensitive, and only scratch and tear are known.
            AnnotationUnderlayerMode mode = Text(value, "mode") switch
            {
                "scratch" => AnnotationUnderlayerMode.Scratch,
                "tear" => AnnotationUnderlayerMode.Tear,
                _ => throw new JsonException("Invalid authored answer mode.")
            };
            regions.Add(new(id, new AnnotationBounds(
                Number(region, "x"), Number(region, "y"), width, height), Array.AsReadOnly(ownerIds), note, mode));
        }
        // Returned as a read-only wrapper over a fresh array, so later changes to the list cannot
        // reach callers.
        return Array.AsReadOnly(regions.ToArray());
    }

    private static AnnotationPlayfulEffect ReadEffect(JsonElement value, ref int pointBudget)
    {
        string kindName = Text(value, "kind");
        // Replies may contain only four effect kinds, and an unknown name throws.
        AnnotationPlayfulKind kind = kindName switch
        {
            "tear" => AnnotationPlayfulKind.Tear,
            "scratchOff" => AnnotationPlayfulKind.ScratchOff,
            "crumple" => AnnotationPlayfulKind.Crumple,
            "peelCorner" => AnnotationPlayfulKind.PeelCorner,
            _ => throw new JsonException("Unknown shared effect.")
        };
        JsonElement bounds = value.GetProperty("bounds");
        JsonElement path = value.GetProperty("path");
        // The path must satisfy both its own 4096-point cap and the snapshot-wide budget.
        Require(path.ValueKind == JsonValueKind.Array && path.GetArrayLength() <= 4096
                && path.GetArrayLength() <= pointBudget, "Too many effect points.");
        pointBudget -= path.GetArrayLength();
        AnnotationPoint[] points = path.EnumerateArray().Select(ReadPoint).ToArray();
        var breaks = new List<int>();
        if (value.TryGetProperty("strokeBreaks", out JsonElement strokeBreaks))
        {
            // Break indices split the path into strokes. There must be fewer breaks than points,
            // and each break must be strictly above the previous one and below the point count.
            // With 10 points, [3, 7] passes, while [3, 3], [0] and [10] fail.
            Require(strokeBreaks.ValueKind == JsonValueKind.Array && strokeBreaks.GetArrayLength() < points.Length,
                    "Invalid scratch stroke breaks.");
            int previous = 0;
            foreach (JsonElement item in strokeBreaks.EnumerateArray())
            {
                Require(item.TryGetInt32(out int index) && index > previous && index < points.Length,
                        "Invalid scratch stroke break.");
                breaks.Add(index);
                previous = index;
            }
        }
        double duration = Number(value, "duration");
        // Duration must lie within 0..3.4 inclusive.
        Require(duration >= 0 && duration <= 3.4, "Effect duration exceeds the shared limit.");
        double progress = Number(value, "progress"), startedAt = Number(value, "startedAt");
        double? finishedAt = value.TryGetProperty("finishedAt", out _) ? Number(value, "finishedAt") : null;
        // Progress must lie in 0..1, startedAt must be non-negative, and finishedAt, when present,
        // must not come before startedAt.
        Require(progress is >= 0.0 and <= 1.0 && startedAt >= 0 && (finishedAt is null || finishedAt >= startedAt),
                "Invalid shared effect timing.");
        return new(
            Text(value, "id"), kind,
            new AnnotationBounds(Number(bounds, "x"), Number(bounds, "y"),
                                  Number(bounds, "width"), Number(bounds, "height")),
            Array.AsReadOnly(points), OptionalText(value, "text"), OptionalText(value, "underlayKey"),
            startedAt, duration, progress, Boolean(value, "requestsAdvance"),
            finishedAt, Array.AsReadOnly(breaks.ToArray()),
            OptionalText(value, "underlayId"), OptionalText(value, "stamp"));
    }

    /// <summary>
    /// All four fields are required and must be finite. Unlike ValidatePoint, this allows pressure
    /// to be any finite value.
    /// </summary>
    private static AnnotationPoint ReadPoint(JsonElement value) => new(
        Number(value, "x"), Number(value, "y"), Number(value, "pressure"), Number(value, "time"));

    private static string Request(
        AnnotationSlideEpoch epoch,
        Action<Utf8JsonWriter>? payload,
        bool allowEmptySlide = false)
    {
        using AnnotationPriorityScope priority = AnnotationPriorityScope.Enter();
        // The slide id must parse as a GUID, except that an empty id is allowed when
        // allowEmptySlide is set. A negative generation also throws.
        if ((!Guid.TryParse(epoch.SlideId, out _) && (!allowEmptySlide || epoch.SlideId.Length != 0)) || epoch.Generation < 0)
            throw new ArgumentOutOfRangeException(nameof(epoch));
        // Writes into a growable byte buffer. The writer is disposed, which flushes it, before the
        // size check reads WrittenCount.
        var output = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            // slideId and generation always come first in the object, ahead of any payload fields.
            writer.WriteString("slideId", epoch.SlideId);
            writer.WriteNumber("generation", epoch.Generation);
            // The payload writes properties into the open root object. A validation throw from it
            // stops the request before any call is made.
            payload?.Invoke(writer);
            writer.WriteEndObject();
        }
        // The 4 MiB cap applies to the finished UTF-8 request; a larger request throws instead of
        // being sent.
        if (output.WrittenCount > MaximumJsonBytes) throw new ArgumentOutOfRangeException(nameof(payload));
        return Encoding.UTF8.GetString(output.WrittenSpan);
    }

    private static JsonDocument Parse(string response)
    {
        // The char-count test comes first as a shortcut. UTF-8 never needs fewer bytes than there
        // are UTF-16 code units, so a string that is already longer than the cap needs no byte
        // count.
        if (response.Length > MaximumJsonBytes || Encoding.UTF8.GetByteCount(response) > MaximumJsonBytes)
            throw new JsonException("The annotation response exceeds its bounded transport.");
        // Nesting deeper than 32 levels makes parsing throw.
        var document = JsonDocument.Parse(response, new JsonDocumentOptions { MaxDepth = 32 });
        if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
        // The document is disposed on this path because the caller never receives it.
        document.Dispose();
        throw new JsonException("The annotation response is not an object.");
    }

    /// <summary>
    /// Reads slideId and generation from the reply root, and both are required.
    /// </summary>
    private static AnnotationSlideEpoch ReadEpoch(JsonElement root) => new(
        Text(root, "slideId"), Integer(root, "generation"));

    private static void CheckAcceptedEpoch(
        AnnotationSlideEpoch request, AnnotationSlideEpoch response, bool accepted)
    {
        // Operator precedence makes this read as "not accepted, or both generation and slide id
        // match". Slide ids are compared ordinally, ignoring case.
        Require(!accepted || request.Generation == response.Generation
                && string.Equals(request.SlideId, response.SlideId, StringComparison.OrdinalIgnoreCase),
                "An accepted reply has the wrong slide epoch.");
    }

    /// <summary>
    /// A missing or null value throws, and a non-string value makes GetString throw.
    /// </summary>
    private static string Text(JsonElement value, string name) =>
        value.GetProperty(name).GetString() ?? throw new JsonException("Missing annotation text field.");

    /// <summary>
    /// A property set to null yields null just like an absent one; a non-string value throws.
    /// </summary>
    private static string? OptionalText(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement item) ? item.GetString() : null;

    /// <summary>
    /// The fallback applies only when the property is absent; a present null or non-number still
    /// throws.
    /// </summary>
    private static double OptionalNumber(JsonElement value, string name, double fallback) =>
        value.TryGetProperty(name, out _) ? Number(value, name) : fallback;

    /// <summary>
    /// Requires a JSON number that fits in a long; a fraction or an overflow makes GetInt64 throw
    /// FormatException.
    /// </summary>
    private static long Integer(JsonElement value, string name) => value.GetProperty(name).GetInt64();

    /// <summary>
    /// Requires a JSON true or false; any other kind makes GetBoolean throw.
    /// </summary>
    private static bool Boolean(JsonElement value, string name) => value.GetProperty(name).GetBoolean();

    private static double Number(JsonElement value, string name)
    {
        // Reads the value as a double and refuses any non-finite result.
        double number = value.GetProperty(name).GetDouble();
        Require(double.IsFinite(number), "Non-finite annotation coordinate.");
        return number;
    }

    private static void Require(bool condition, string message)
    {
        // Every reply rule failure becomes a JsonException carrying the given message.
        if (!condition) throw new JsonException(message);
    }

    private static void ValidatePoints(IReadOnlyList<AnnotationPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // More than 4096 points throws before any single point is inspected.
        if (points.Count > MaximumStrokePoints) throw new ArgumentOutOfRangeException(nameof(points));
        foreach (AnnotationPoint point in points) ValidatePoint(point);
    }

    private static void ValidatePoint(AnnotationPoint point)
    {
        Finite(point.X, nameof(point));
        Finite(point.Y, nameof(point));
        Finite(point.Time, nameof(point));
        // Pressure must be finite and within 0..1 inclusive, while X, Y and time only need to be
        // finite.
        if (!double.IsFinite(point.Pressure) || point.Pressure is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(point));
    }

    private static void Positive(double number, string name)
    {
        // Rejects zero, negative numbers, NaN and both infinities.
        if (!double.IsFinite(number) || number <= 0) throw new ArgumentOutOfRangeException(name);
    }

    private static void Finite(double number, string name)
    {
        // Allows zero and negative values and rejects only NaN and the infinities.
        if (!double.IsFinite(number)) throw new ArgumentOutOfRangeException(name);
    }

    private static void WritePoints(Utf8JsonWriter writer, string name, IReadOnlyList<AnnotationPoint> points)
    {
        writer.WriteStartArray(name);
        foreach (AnnotationPoint point in points) WritePoint(writer, point);
        writer.WriteEndArray();
    }

    private static void WriteColor(Utf8JsonWriter writer, string name, AnnotationColor color)
    {
        // Writes a named colour object, used by playful requests; CommitAsync writes the same
        // layout inline.
        writer.WriteStartObject(name);
        writer.WriteNumber("r", color.R); writer.WriteNumber("g", color.G);
        writer.WriteNumber("b", color.B); writer.WriteNumber("a", color.A);
        writer.WriteEndObject();
    }

    private static void WriteBackgrounds(Utf8JsonWriter writer, IReadOnlyList<AnnotationColor>? colors)
    {
        // A null list writes nothing, while an empty list writes an empty backgrounds array.
        if (colors is null) return;
        writer.WriteStartArray("backgrounds");
        foreach (AnnotationColor color in colors)
        {
            writer.WriteStartObject();
            writer.WriteNumber("r", color.R); writer.WriteNumber("g", color.G);
            writer.WriteNumber("b", color.B); writer.WriteNumber("a", color.A);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void ValidateId(string id)
    {
        // Any format that Guid.TryParse accepts passes, and the id is then sent exactly as given,
        // not normalized.
        if (!Guid.TryParse(id, out _)) throw new ArgumentOutOfRangeException(nameof(id));
    }

    private static void WriteBoundsArray(
        Utf8JsonWriter writer, string name, IReadOnlyList<AnnotationBounds> bounds, int maximum)
    {
        // The count limit is checked before the array is opened, so nothing is written for an
        // oversized list.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bounds.Count, maximum, nameof(bounds));
        writer.WriteStartArray(name);
        foreach (AnnotationBounds value in bounds) WriteBounds(writer, null, value);
        writer.WriteEndArray();
    }

    private static void WriteBounds(Utf8JsonWriter writer, string? name, AnnotationBounds bounds)
    {
        // X and Y may be negative. Width and height must be finite and not negative, so zero-size
        // bounds pass.
        Finite(bounds.X, nameof(bounds));
        Finite(bounds.Y, nameof(bounds));
        if (!double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) || bounds.Width < 0 || bounds.Height < 0)
            throw new ArgumentOutOfRangeException(nameof(bounds));
        // A null name writes a bare object, as array elements need.
        if (name is not null) writer.WritePropertyName(name);
        writer.WriteStartObject();
        writer.WriteNumber("x", bounds.X); writer.WriteNumber("y", bounds.Y);
        writer.WriteNumber("width", bounds.Width); writer.WriteNumber("height", bounds.Height);
        writer.WriteEndObject();
    }

    private static void WritePoint(Utf8JsonWriter writer, AnnotationPoint point)
    {
        writer.WriteStartObject();
        writer.WriteNumber("x", point.X);
        writer.WriteNumber("y", point.Y);
        // Points are sent as x, y, pressure and time, the same four fields that ReadPoint requires
        // in replies.
        writer.WriteNumber("pressure", point.Pressure);
        writer.WriteNumber("time", point.Time);
        writer.WriteEndObject();
    }
}
