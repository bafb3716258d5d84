/*
 * Serves annotation.* calls against an in-memory store of per-slide ink, looked up by slide id
 * without regard to case. TryCallAnnotationAsync parses the request and hands it to
 * AnnotationCall, which dispatches on the function name. Enter and clear set the single current
 * visit (slide, generation and view size), and every other known call takes effect only when its
 * slide and generation match that visit. Edits to marks go through Change, which records the prior
 * list for the slide's undo, while fading, effects and answer regions are edited directly. Most
 * calls answer with InkReply's snapshot; saving answers with the placed ink ids, and the
 * display-list calls answer with a serialized slide display.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// Annotating while presenting, in the wire shapes <see cref="NativeAnnotationModel"/> reads. Each
/// slide keeps its marks, playful effects and authored answer regions; a visit (enter) names the
/// slide and generation every other call must match, or the call is answered not accepted. Marks
/// are kept as drawn (no shape recognition, no snapping to text); an unpinned mark fades out and
/// a timed snapshot drops it once faded. Saving puts the marks on the slide as one placed ink
/// element (<see cref="FakeSavedInk"/>), an edit the deck's undo takes back.
/// </summary>
public sealed partial class FakeSlidesDocument
{
    /// <summary>
    /// PlayfulDuration is the play time given to each tear, scratch-off, crumple or peel effect,
    /// unless the request asks for reduced motion, in which case the effect gets 0.
    /// </summary>
    private const double InkFadeDelay = 3, InkFadeDuration = 0.4, PlayfulDuration = 0.45;

    /// <summary>
    /// Filled lazily by InkOf; the case-insensitive comparer lets ids that differ only in case
    /// share one slide's ink.
    /// </summary>
    private readonly Dictionary<string, SlideInk> _ink = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty SlideId means no visit, so no call counts as current. A width or height of 0 makes
    /// InkReply fall back to the deck's size.
    /// </summary>
    private (string SlideId, long Generation, double Width, double Height) _inkVisit = ("", -1, 0, 0);

    /// <summary>One slide's annotations, and its marks as they were before each change.</summary>
    private sealed class SlideInk
    {
        public List<AnnotationMark> Marks { get; set; } = [];
        public List<AnnotationPlayfulEffect> Effects { get; } = [];
        public List<JsonElement> Underlays { get; set; } = [];
        /// <summary>
        /// Each entry is a full copy of Marks taken before one change; popping it replaces Marks
        /// wholesale, which is why Marks has a setter.
        /// </summary>
        public Stack<List<AnnotationMark>> Undo { get; } = new();
    }

    /// <summary>
    /// Names outside the annotation prefix get null. Clone detaches the root from the pooled
    /// document, which the using disposes when this method returns.
    /// </summary>
    private async Task<string?> TryCallAnnotationAsync(string fn, string requestJson, CancellationToken cancellationToken)
    {
        if (!fn.StartsWith("annotation.", StringComparison.Ordinal)) return null;
        using var request = JsonDocument.Parse(requestJson);
        var root = request.RootElement.Clone();
        return await Run(() => AnnotationCall(fn, root), cancellationToken).ConfigureAwait(false);
    }

    private string AnnotationCall(string fn, JsonElement request)
    {
        // slideId and generation are required on every call; GetProperty throws when either is
        // missing.
        var slideId = request.GetProperty("slideId").GetString() ?? "";
        var generation = request.GetProperty("generation").GetInt64();
        if (fn == "annotation.enter")
        {
            // The slide id is resolved through SlideOf, so the visit keeps the slide's own id. The
            // width and height kept here size whole-slide playful effects and the replies.
            _inkVisit = (SlideOf(slideId, fn).Id, generation, request.GetProperty("width").GetDouble(), request.GetProperty("height").GetDouble());
            return InkReply(request, true);
        }
        if (fn == "annotation.clear")
        {
            // Clearing with no slide ends the visit; with one, it empties that slide under its new generation.
            _inkVisit = (slideId.Length == 0 ? "" : SlideOf(slideId, fn).Id, generation, _inkVisit.Width, _inkVisit.Height);
            if (slideId.Length > 0)
            {
                var cleared = InkOf(slideId);
                // An empty slide pushes no undo step. Effects are cleared outside Change, so undo
                // brings back marks but never effects.
                if (cleared.Marks.Count > 0) Change(cleared, marks => marks.Clear());
                cleared.Effects.Clear();
            }
            return InkReply(request, true);
        }
        // The match needs the generation to be exactly equal. For example, after enter on slide s1
        // with generation 5, a commit naming s1 with generation 4 is not current: it skips the
        // guarded cases and falls through to the not-accepted reply below.
        var current = _inkVisit.SlideId.Length > 0 && _inkVisit.Generation == generation
            && string.Equals(_inkVisit.SlideId, slideId, StringComparison.OrdinalIgnoreCase);
        switch (fn)
        {
            case "annotation.commit" when current:
                var points = PointsOf(request, "points");
                var highlight = request.GetProperty("kind").GetString() == "highlight";
                // A highlight of width 3 is stored 12 wide at 0.35 opacity; a raw stroke keeps its
                // width at full opacity. liftedAt is the start point for the mark's fade.
                var width = request.GetProperty("width").GetDouble();
                // A highlighter lays a wide, see-through band, as the wet stroke shows it.
                Change(InkOf(slideId), marks => marks.Add(new AnnotationMark(Guid.NewGuid().ToString("D"),
                    highlight ? AnnotationMarkKind.Highlight : AnnotationMarkKind.Raw, [new AnnotationPath(points)], BoundsOf(points),
                    ColorOf(request.GetProperty("color")), highlight ? width * 4 : width, highlight ? .35 : 1, null,
                    request.GetProperty("pinned").GetBoolean(), liftedAt: request.GetProperty("time").GetDouble())));
                return InkReply(request, true);
            case "annotation.undo" when current:
                var ink = InkOf(slideId);
                // With nothing to undo, the marks stay as they are and the call is still accepted.
                if (ink.Undo.TryPop(out var before)) ink.Marks = before;
                return InkReply(request, true);
            case "annotation.erase" when current:
                var (x, y, radius) = (request.GetProperty("x").GetDouble(), request.GetProperty("y").GetDouble(), request.GetProperty("radius").GetDouble());
                // A mark without paths (a sticky note or stamp) is hit when the point falls inside
                // its bounds grown by the radius. A stroke is hit when any sampled point is within
                // the radius, inclusive: for a point at (10,10) with radius 5, a stroke point at
                // (13,14) gives 9+16=25, which is a hit.
                bool Hit(AnnotationMark mark) => mark.Paths.Count == 0
                    ? x >= mark.Bounds.X - radius && x <= mark.Bounds.X + mark.Bounds.Width + radius
                        && y >= mark.Bounds.Y - radius && y <= mark.Bounds.Y + mark.Bounds.Height + radius
                    : mark.Paths.SelectMany(path => path.Points).Any(point => Math.Pow(point.X - x, 2) + Math.Pow(point.Y - y, 2) <= radius * radius);
                // The check comes first so that an erase that hits nothing pushes no undo step.
                if (InkOf(slideId).Marks.Any(Hit)) Change(InkOf(slideId), marks => marks.RemoveAll(Hit));
                return InkReply(request, true);
            // These three calls share one path: they drop whatever has faded or finished by the
            // request's time. Fading bypasses Change, so it adds no undo step.
            case "annotation.snapshot" when current:
            case "annotation.update_anchors" when current:
            case "annotation.scene" when current:
                // Marks are not snapped to the scene's text, so the scene and anchors leave them where they were drawn.
                Fade(InkOf(slideId), request.GetProperty("time").GetDouble());
                return InkReply(request, true);
            case "annotation.playful" when current:
                Playful(InkOf(slideId), request);
                return InkReply(request, true);
            case "annotation.set_underlays" when current:
                // This replaces the slide's answer regions as a whole; each region is cloned so
                // the stored element stands apart from the request.
                InkOf(slideId).Underlays = request.GetProperty("underlays").EnumerateArray().Select(underlay => underlay.Clone()).ToList();
                return InkReply(request, true);
            // Saving has no guard: SaveInk checks the visit itself so that even a stale call gets
            // its usual reply shape.
            case "annotation.save_to_slide":
                return SaveInk(request, current, fn);
            case "annotation.audience_display_list" when current:
                return DisplayOf(slideId, request);
            case "annotation.preview_display_list" when current:
                // The preview may name a slide other than the visited one, such as the next slide;
                // only the visit check uses the request's own slideId.
                return DisplayOf(request.GetProperty("targetSlideID").GetString() ?? "", request);
            case "annotation.underlay_display_list" when current:
                var id = request.GetProperty("underlayerId").GetString();
                // With no matching region, FirstOrDefault yields a default JsonElement, whose
                // ValueKind is Undefined, so the pattern fails and the call is refused.
                if (InkOf(slideId).Underlays.FirstOrDefault(underlay => string.Equals(underlay.GetProperty("id").GetString(), id,
                        StringComparison.OrdinalIgnoreCase)) is not { ValueKind: JsonValueKind.Object } region)
                    return """{"accepted":false}""";
                return UnderlayOf(slideId, region);
            // A stale display-list call gets only the bare refusal, without the snapshot that the
            // ink calls return.
            case "annotation.audience_display_list":
            case "annotation.preview_display_list":
            case "annotation.underlay_display_list":
                return """{"accepted":false}""";
            // A stale ink call is answered by InkReply with accepted false, which carries empty
            // marks, effects and regions.
            case "annotation.commit" or "annotation.undo" or "annotation.erase" or "annotation.snapshot" or "annotation.update_anchors"
                or "annotation.scene" or "annotation.playful" or "annotation.set_underlays":
                return InkReply(request, false);
            default:
                // Any other name that has the annotation prefix is an error, not a null.
                throw new SlidesException(SlidesErrorCode.UnknownFunction, $"The fake knows no function '{fn}'.", "unknownFunction", -1, fn);
        }
    }

    /// <summary>
    /// Sticky notes and stamps are marks; a tear, crumple or peel of the slide itself turns to the
    /// next slide, while a scratch or a tear of an answer region stays open on this one.
    /// </summary>
    private void Playful(SlideInk ink, JsonElement request)
    {
        var time = request.GetProperty("time").GetDouble();
        var position = PointOf(request.GetProperty("position"));
        var text = request.TryGetProperty("text", out var written) ? written.GetString() : null;
        // Without a color, the colour defaults to black through the three-argument constructor.
        // pinned and width are required for every kind.
        var color = request.TryGetProperty("color", out var given) ? ColorOf(given) : new AnnotationColor(0, 0, 0);
        var pinned = request.GetProperty("pinned").GetBoolean();
        var width = request.GetProperty("width").GetDouble();
        switch (request.GetProperty("kind").GetString())
        {
            case "stickyNote":
                // A sticky note is a fixed 240 by 140 box whose top-left corner is at the touch
                // point.
                Change(ink, marks => marks.Add(new AnnotationMark(Guid.NewGuid().ToString("D"), AnnotationMarkKind.StickyNote, [],
                    new AnnotationBounds(position.X, position.Y, 240, 140), color, width, 1, null, pinned, text, liftedAt: time)));
                return;
            case "stamp":
                // A stamp is a 64 by 64 box centred on the touch point, so a stamp at (100,100)
                // gets bounds (68,68,64,64). It defaults to "tick" when the request names no
                // stamp.
                Change(ink, marks => marks.Add(new AnnotationMark(Guid.NewGuid().ToString("D"), AnnotationMarkKind.Stamp, [],
                    new AnnotationBounds(position.X - 32, position.Y - 32, 64, 64), color, width, 1, null, pinned, null,
                    request.TryGetProperty("stamp", out var stamp) ? stamp.GetString() : "tick", liftedAt: time)));
                return;
        }
        // Any kind not matched here, including an unrecognised one, becomes a corner peel.
        var kind = request.GetProperty("kind").GetString() switch
        {
            "tear" => AnnotationPlayfulKind.Tear,
            "scratchOff" => AnnotationPlayfulKind.ScratchOff,
            "crumple" => AnnotationPlayfulKind.Crumple,
            _ => AnnotationPlayfulKind.PeelCorner,
        };
        // Without points, the path is just the touch point, which the bounds rule below treats as
        // a whole-slide gesture.
        List<AnnotationPoint> path = request.TryGetProperty("points", out _) ? PointsOf(request, "points") : [position];
        var underlay = request.TryGetProperty("underlayerId", out var region) ? region.GetString() : null;
        var reduceMotion = request.GetProperty("reduceMotion").GetBoolean();
        // A gesture with no path of its own takes the whole slide.
        var bounds = path.Count > 1 ? BoundsOf(path) : new AnnotationBounds(0, 0, _inkVisit.Width, _inkVisit.Height);
        // Only a tear, crumple or peel of the slide itself requests an advance; these are the only
        // effects Fade removes. For example, a tear at time 10 is dropped by a snapshot at time
        // 10.45 or later, or at 10 or later with reduced motion. Scratch-offs and region effects
        // stay until a clear.
        ink.Effects.Add(new AnnotationPlayfulEffect(Guid.NewGuid().ToString("D"), kind, bounds, path, text, underlay, time,
            reduceMotion ? 0 : PlayfulDuration, request.GetProperty("progress").GetDouble(),
            RequestsAdvance: underlay is null && kind != AnnotationPlayfulKind.ScratchOff, FinishedAt: time, UnderlayId: underlay));
    }

    /// <summary>
    /// Puts the chosen marks, or all the slide has, on the slide as one ink element; they leave the
    /// overlay, whose undo then starts afresh.
    /// </summary>
    private string SaveInk(JsonElement request, bool current, string fn)
    {
        List<string> saved = [];
        if (current)
        {
            var slide = SlideOf(_inkVisit.SlideId, fn);
            var ink = InkOf(slide.Id);
            // Without markIds, chosen is null and every mark is taken. An empty array takes none,
            // so nothing is saved, yet the reply is still accepted. Ids that match no mark are
            // ignored.
            var chosen = request.TryGetProperty("markIds", out var ids) ? ids.EnumerateArray().Select(id => id.GetString()).ToHashSet() : null;
            var marks = ink.Marks.Where(mark => chosen?.Contains(mark.Id) ?? true).ToList();
            if (marks.Count > 0)
            {
                // Saving is an edit of the deck, undone with it.
                var element = FakeSavedInk.ElementOf(marks);
                // The deck is snapshotted before it is changed, so the deck's undo returns to the
                // deck as it was before the save; any redo is dropped as for any new edit.
                _undo.Push((_deck.Clone(), "Save Ink"));
                _redo.Clear();
                slide.Elements.Add(element);
                saved.Add(element.Id);
                ink.Marks = ink.Marks.Except(marks).ToList();
                // Older overlay undo entries still hold the saved marks, so popping one would put
                // them back on the overlay alongside the saved ink.
                ink.Undo.Clear();
                _dirty = true;
                Bump(fn);
            }
        }
        // slideId and generation are echoed from the request. savedIds has at most one id and is
        // empty when the call was stale or nothing was chosen.
        return System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            writer.WriteString("slideId", request.GetProperty("slideId").GetString());
            writer.WriteNumber("generation", request.GetProperty("generation").GetInt64());
            writer.WriteBoolean("accepted", current);
            writer.WriteNumber("revision", _revision);
            writer.WriteStartArray("savedIds");
            foreach (var id in saved) writer.WriteStringValue(id);
            writer.WriteEndArray();
        }));
    }

    /// <summary>A slide as the audience or the next-slide preview sees it, at the build step asked for.</summary>
    private string DisplayOf(string slideId, JsonElement request) =>
        JsonSerializer.Serialize(FakeDisplay.Slide(SlideOf(slideId, "annotation.display_list"), _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1,
            request.TryGetProperty("buildStep", out var step) ? step.GetInt32() : null), SlidesJsonContext.Default.DisplayList);

    /// <summary>An answer region: the slide's elements it hides, with its region and the slide's authored regions.</summary>
    private string UnderlayOf(string slideId, JsonElement underlay)
    {
        // Both the region's element ids and the display's element ids go through GuidOf, so they
        // are compared in the same GUID form.
        var owners = underlay.GetProperty("elementIDs").EnumerateArray().Select(id => GuidOf(id.GetString() ?? "")).ToHashSet();
        var display = FakeDisplay.Slide(SlideOf(slideId, "annotation.underlay_display_list"), _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1);
        // The display record is copied with only the elements the region hides, then turned into a
        // mutable node so the region fields can be added.
        var answer = JsonSerializer.SerializeToNode(display with { Elements = display.Elements.Where(element => owners.Contains(GuidOf(element.Id))).ToList() },
            SlidesJsonContext.Default.DisplayList)!.AsObject();
        answer["underlayerId"] = underlay.GetProperty("id").GetString();
        // Re-parsing the raw text gives independent nodes that can be placed in the answer object.
        answer["region"] = JsonNode.Parse(underlay.GetProperty("region").GetRawText());
        answer["authorizedRegions"] = new JsonArray(InkOf(slideId).Underlays.Select(region => JsonNode.Parse(region.GetRawText())).ToArray());
        return answer.ToJsonString();
    }

    /// <summary>Drops the marks that have faded by <paramref name="time"/> and the page turns that have played.</summary>
    private static void Fade(SlideInk ink, double time)
    {
        // A mark goes once its fade has ended: for example, one lifted at 5 with a fade delay of 3
        // and a fade duration of 0.4 is removed at time 8.4 or later. Pinned marks never fade.
        ink.Marks.RemoveAll(mark => !mark.Pinned && mark.LiftedAt + mark.FadeDelay + mark.FadeDuration <= time);
        ink.Effects.RemoveAll(effect => effect.RequestsAdvance && (effect.FinishedAt ?? effect.StartedAt) + effect.Duration <= time);
    }

    /// <summary>A content change to the slide's marks, undoable; the newest 256 are kept.</summary>
    private static SlideInk Change(SlideInk ink, Action<List<AnnotationMark>> change)
    {
        // ToList stores a copy, so the in-place edit that follows cannot alter the saved state.
        ink.Undo.Push(ink.Marks.ToList());
        change(ink.Marks);
        // The oldest marks, at the front, are trimmed: a 257th mark drops the first. The trim runs
        // after the push, so undo restores the trimmed mark too.
        if (ink.Marks.Count > 256) ink.Marks.RemoveRange(0, ink.Marks.Count - 256);
        return ink;
    }

    private SlideInk InkOf(string slideId)
    {
        if (!_ink.TryGetValue(slideId, out var ink)) _ink[slideId] = ink = new SlideInk();
        return ink;
    }

    /// <summary>The visit's snapshot; one not accepted carries no marks, effects or regions.</summary>
    private string InkReply(JsonElement request, bool accepted)
    {
        var slideId = request.GetProperty("slideId").GetString() ?? "";
        // A refused reply, or one with no slide, reads a fresh empty SlideInk, so it shows no
        // marks and reports canUndo and needsTick as false.
        var ink = accepted && slideId.Length > 0 ? InkOf(slideId) : new SlideInk();
        // The next moment something fades or finishes playing, for the caller's tick.
        var next = ink.Marks.Where(mark => !mark.Pinned).Select(mark => mark.LiftedAt + mark.FadeDelay + mark.FadeDuration)
            .Concat(ink.Effects.Where(effect => effect.RequestsAdvance).Select(effect => (effect.FinishedAt ?? effect.StartedAt) + effect.Duration))
            .DefaultIfEmpty(-1).Min();
        return System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            writer.WriteString("slideId", slideId);
            writer.WriteNumber("generation", request.GetProperty("generation").GetInt64());
            writer.WriteBoolean("accepted", accepted);
            // Before any enter, the visit's size is 0, so the deck's own size is reported.
            writer.WriteNumber("width", _inkVisit.Width > 0 ? _inkVisit.Width : _deck.Width);
            writer.WriteNumber("height", _inkVisit.Height > 0 ? _inkVisit.Height : _deck.Height);
            writer.WriteNumber("revision", _revision);
            writer.WriteBoolean("canUndo", ink.Undo.Count > 0);
            writer.WriteBoolean("needsTick", next >= 0);
            if (next >= 0) writer.WriteNumber("nextChangeTime", next);
            writer.WriteStartArray("marks");
            foreach (var mark in ink.Marks) WriteMark(writer, mark);
            writer.WriteEndArray();
            writer.WriteStartArray("effects");
            foreach (var effect in ink.Effects) WriteEffect(writer, effect);
            writer.WriteEndArray();
            writer.WriteStartArray("underlays");
            foreach (var underlay in ink.Underlays) underlay.WriteTo(writer);
            writer.WriteEndArray();
        }));
    }

    private static void WriteMark(Utf8JsonWriter writer, AnnotationMark mark)
    {
        writer.WriteStartObject();
        writer.WriteString("id", mark.Id);
        // Raw, and any kind not listed here, is written as "raw".
        writer.WriteString("kind", mark.Kind switch
        {
            AnnotationMarkKind.Highlight => "highlight",
            AnnotationMarkKind.StickyNote => "stickyNote",
            AnnotationMarkKind.Stamp => "stamp",
            _ => "raw",
        });
        writer.WriteStartArray("paths");
        foreach (var path in mark.Paths)
        {
            writer.WriteStartObject();
            WritePoints(writer, "points", path.Points);
            writer.WriteBoolean("closed", path.Closed);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        WriteBounds(writer, "bounds", mark.Bounds);
        writer.WriteStartObject("color");
        writer.WriteNumber("r", mark.Color.R);
        writer.WriteNumber("g", mark.Color.G);
        writer.WriteNumber("b", mark.Color.B);
        writer.WriteNumber("a", mark.Color.A);
        writer.WriteEndObject();
        writer.WriteNumber("width", mark.Width);
        writer.WriteNumber("opacity", mark.Opacity);
        writer.WriteBoolean("pinned", mark.Pinned);
        if (mark.Text is { } text) writer.WriteString("text", text);
        if (mark.Stamp is { } stamp) writer.WriteString("stamp", stamp);
        writer.WriteNumber("liftedAt", mark.LiftedAt);
        writer.WriteNumber("fadeDelay", mark.FadeDelay);
        writer.WriteNumber("fadeDuration", mark.FadeDuration);
        writer.WriteEndObject();
    }

    private static void WriteEffect(Utf8JsonWriter writer, AnnotationPlayfulEffect effect)
    {
        writer.WriteStartObject();
        writer.WriteString("id", effect.Id);
        writer.WriteString("kind", effect.Kind switch
        {
            AnnotationPlayfulKind.Tear => "tear",
            AnnotationPlayfulKind.ScratchOff => "scratchOff",
            AnnotationPlayfulKind.Crumple => "crumple",
            _ => "peelCorner",
        });
        WriteBounds(writer, "bounds", effect.Bounds);
        WritePoints(writer, "path", effect.Path);
        if (effect.Text is { } text) writer.WriteString("text", text);
        if (effect.UnderlayId is { } underlay)
        {
            // The one underlay id is written under both keys.
            writer.WriteString("underlayKey", underlay);
            writer.WriteString("underlayId", underlay);
        }
        writer.WriteNumber("startedAt", effect.StartedAt);
        writer.WriteNumber("duration", effect.Duration);
        writer.WriteNumber("progress", effect.Progress);
        writer.WriteBoolean("requestsAdvance", effect.RequestsAdvance);
        if (effect.FinishedAt is { } finished) writer.WriteNumber("finishedAt", finished);
        writer.WriteEndObject();
    }

    private static void WritePoints(Utf8JsonWriter writer, string name, IEnumerable<AnnotationPoint> points)
    {
        writer.WriteStartArray(name);
        foreach (var point in points)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", point.X);
            writer.WriteNumber("y", point.Y);
            writer.WriteNumber("pressure", point.Pressure);
            writer.WriteNumber("time", point.Time);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteBounds(Utf8JsonWriter writer, string name, AnnotationBounds bounds)
    {
        writer.WriteStartObject(name);
        writer.WriteNumber("x", bounds.X);
        writer.WriteNumber("y", bounds.Y);
        writer.WriteNumber("width", bounds.Width);
        writer.WriteNumber("height", bounds.Height);
        writer.WriteEndObject();
    }

    private static List<AnnotationPoint> PointsOf(JsonElement request, string name) =>
        request.GetProperty(name).EnumerateArray().Select(PointOf).ToList();

    /// <summary>
    /// A point with no pressure gets 1, and one with no time gets 0; x and y are required.
    /// </summary>
    private static AnnotationPoint PointOf(JsonElement point) => new(point.GetProperty("x").GetDouble(), point.GetProperty("y").GetDouble(),
        point.TryGetProperty("pressure", out var pressure) ? pressure.GetDouble() : 1, point.TryGetProperty("time", out var time) ? time.GetDouble() : 0);

    /// <summary>
    /// Every channel, alpha included, is required, and GetByte throws for a value that does not fit
    /// in a byte, such as 300 or 0.5.
    /// </summary>
    private static AnnotationColor ColorOf(JsonElement color) => new(color.GetProperty("r").GetByte(), color.GetProperty("g").GetByte(),
        color.GetProperty("b").GetByte(), color.GetProperty("a").GetByte());

    /// <summary>
    /// No points give all-zero bounds. Points (2,5) and (8,1) give x 2, y 1, width 6 and height 4.
    /// </summary>
    private static AnnotationBounds BoundsOf(IReadOnlyList<AnnotationPoint> points) => points.Count == 0 ? default : new(
        points.Min(point => point.X), points.Min(point => point.Y),
        points.Max(point => point.X) - points.Min(point => point.X), points.Max(point => point.Y) - points.Min(point => point.Y));
}
