using System.Diagnostics;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// The live story at show time: Story's preview of what the talk has revealed at a word, and the
/// live session a show walks. A slide's items are its story chips (<see cref="ChipsOf"/>): one
/// without an anchor is shown as the slide enters; an anchored, manual-only or effect item waits
/// hidden until the preview reaches its word, or the presenter's next in a session.
/// </summary>
public sealed partial class FakeSlidesDocument
{
    private readonly string _liveDeckId = Guid.NewGuid().ToString("D");
    private LiveSession? _liveSession;

    /// <summary>One walk of a slide's items: their states, under the session's identity and epochs.</summary>
    private sealed class LiveSession
    {
        public string Id { get; } = Guid.NewGuid().ToString("D");
        /// <summary>The deck revision the walk began on, as the wire's GUID; it stays for the walk.</summary>
        public required string Revision { get; init; }
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
        public string SlideId { get; set; } = "";
        public Dictionary<string, string> States { get; } = new(StringComparer.Ordinal);
        public ulong ManualEpoch { get; set; }
        public ulong Sequence { get; set; }
        public bool ReduceMotion { get; set; }
        public bool AutomationPaused { get; set; }
    }

    /// <summary>A story chip under its wire id; one at entry is shown as its slide enters.</summary>
    private sealed record LiveItem(string Id, LiveStoryChip Chip, bool AtEntry);

    private sealed record LiveChange(LiveItem Item, string State, ulong Nanos, string Reason);

    private async Task<string?> TryCallLiveAsync(string fn, string requestJson, CancellationToken cancellationToken)
    {
        switch (fn)
        {
            case "live.preview":
                var preview = JsonSerializer.Deserialize(requestJson, LiveStoryJsonContext.Default.LiveStoryPreviewRequest) ?? new LiveStoryPreviewRequest();
                return await Read(() => PreviewOf(preview, fn), cancellationToken).ConfigureAwait(false);
            case "live.session.begin":
            case "live.session.command":
                using (var request = JsonDocument.Parse(requestJson))
                {
                    var root = request.RootElement.Clone();
                    return await Run(() => fn == "live.session.begin" ? BeginLive(root, fn) : CommandLive(root, fn), cancellationToken)
                        .ConfigureAwait(false);
                }
            case "live.session.end":
                return await Run(() =>
                {
                    _liveSession = null;
                    return "{}";
                }, cancellationToken).ConfigureAwait(false);
            default:
                return null;
        }
    }

    /// <summary>The slide at a word of its talk: each item whose anchor the word has reached has entered, the last one now current.</summary>
    private string PreviewOf(LiveStoryPreviewRequest request, string fn)
    {
        var slide = SlideOf(request.SlideId, fn);
        var session = new LiveSession { Revision = LiveRevision(), ReduceMotion = request.ReduceMotion };
        var wordsPerMinute = request.WordsPerMinute > 0 ? request.WordsPerMinute : 150;
        var changes = new List<LiveChange>();
        foreach (var item in EnterLive(session, slide).Where(item => !item.AtEntry && !item.Chip.ManualOnly && item.Chip.StartToken < request.TokenIndex))
        {
            RevealLive(session, item);
            // Stamped at its word at the reading pace: word 30 at 150 words a minute comes 12 seconds in.
            changes.Add(new(item, "entering", (ulong)((item.Chip.StartToken!.Value + 1) * 60e9 / wordsPerMinute), "speech"));
        }
        foreach (var change in changes.TakeLast(1)) session.States[change.Item.Id] = "current";
        return LiveReply(session, slide, changes, withRevision: true);
    }

    private string BeginLive(JsonElement request, string fn)
    {
        _liveSession = new LiveSession
        {
            Revision = LiveRevision(),
            ReduceMotion = request.TryGetProperty("reduceMotion", out var reduce) && reduce.GetBoolean(),
        };
        var slide = SlideOf(request.GetProperty("slideId").GetString() ?? "", fn);
        EnterLive(_liveSession, slide);
        return LiveReply(_liveSession, slide, [], withRevision: false);
    }

    /// <summary>One presenter or show command: enter a slide, next, an entrance completed, resume, or the motion setting.</summary>
    private string CommandLive(JsonElement command, string fn)
    {
        var session = _liveSession ?? throw Failure(SlidesErrorCode.InvalidCommand, "No live session is running.", fn);
        var slide = SlideOf(session.SlideId, fn);
        var items = LiveItemsOf(slide);
        var changes = new List<LiveChange>();
        var nanos = (ulong)session.Clock.Elapsed.Ticks * 100;
        var op = command.GetProperty("op").GetString();
        switch (op)
        {
            case "enter":
            case "auto_enter":
                slide = SlideOf(command.GetProperty("slideId").GetString() ?? "", fn);
                EnterLive(session, slide);
                session.ManualEpoch++;
                session.AutomationPaused = false;
                break;
            case "next":
                // The next hidden item enters; with none left, the one entering finishes.
                if (items.FirstOrDefault(item => State(item) == "hidden") is { } next)
                {
                    RevealLive(session, next);
                    changes.Add(new(next, "entering", nanos, "manual"));
                }
                else if (items.FirstOrDefault(item => State(item) == "entering") is { } entering)
                {
                    session.States[entering.Id] = "current";
                    changes.Add(new(entering, "current", nanos, "manual"));
                }
                session.ManualEpoch++;
                session.AutomationPaused = true;
                break;
            case "complete":
                // A completion from before the latest manual move is moot.
                var id = Guid.TryParse(command.GetProperty("itemId").GetString(), out var guid) ? guid.ToString("D") : "";
                if (command.GetProperty("manualEpoch").GetUInt64() == session.ManualEpoch
                    && items.FirstOrDefault(item => item.Id == id && State(item) == "entering") is { } done)
                {
                    session.States[done.Id] = "current";
                    changes.Add(new(done, "current", nanos, "completion"));
                }
                break;
            case "resume":
                session.AutomationPaused = false;
                break;
            case "reduce_motion":
                session.ReduceMotion = command.GetProperty("on").GetBoolean();
                break;
            default:
                throw Failure(SlidesErrorCode.InvalidCommand, $"The live session knows no command '{op}'.", fn);
        }
        return LiveReply(session, slide, changes, withRevision: false);

        string State(LiveItem item) => session.States.GetValueOrDefault(item.Id, "hidden");
    }

    private static List<LiveItem> EnterLive(LiveSession session, FakeSlide slide)
    {
        var items = LiveItemsOf(slide);
        session.SlideId = slide.Id;
        session.States.Clear();
        foreach (var item in items) session.States[item.Id] = item.AtEntry ? "current" : "hidden";
        return items;
    }

    /// <summary>An item enters; whatever was shown before it is past.</summary>
    private static void RevealLive(LiveSession session, LiveItem item)
    {
        foreach (var shown in session.States.Where(pair => pair.Value != "hidden").Select(pair => pair.Key).ToList())
            session.States[shown] = "past";
        session.States[item.Id] = "entering";
    }

    /// <summary>The slide's items in the order they enter: those at entry, then by their anchor word, manual-only ones last.</summary>
    private static List<LiveItem> LiveItemsOf(FakeSlide slide) =>
        ChipsOf(slide).Select(chip => new LiveItem(GuidOf(chip.Id), chip, chip.StartToken is null && !chip.ManualOnly))
            .OrderBy(item => item.AtEntry ? -1 : item.Chip.StartToken ?? int.MaxValue).ThenBy(item => item.Chip.Order).ToList();

    /// <summary>The plan's live part: the story's settings and, for each slide shown, the items its walk reveals.</summary>
    private JsonElement LivePlanOf(PresentPlan plan)
    {
        using var live = JsonDocument.Parse(Json(writer =>
        {
            writer.WriteStartObject("options");
            writer.WriteBoolean("enabled", _deck.LiveSettings.Enabled);
            writer.WriteBoolean("focusEnabled", _deck.LiveSettings.FocusEnabled);
            writer.WriteNumber("leadSeconds", _deck.LiveSettings.LeadSeconds);
            writer.WriteEndObject();
            writer.WriteStartArray("slides");
            foreach (var shown in plan.Slides)
            {
                writer.WriteStartObject();
                writer.WriteString("slideId", shown.SlideId);
                writer.WriteStartObject("live");
                writer.WriteStartArray("items");
                foreach (var item in LiveItemsOf(_deck.Slides[shown.SlideIndex]).Where(item => !item.AtEntry))
                {
                    writer.WriteStartObject();
                    WriteLiveItem(writer, item, "hidden");
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }));
        return live.RootElement.Clone();
    }

    /// <summary>The walk's snapshot and the changes that led to it, as <c>SlideLiveProtocol</c> reads them.</summary>
    private string LiveReply(LiveSession session, FakeSlide slide, List<LiveChange> changes, bool withRevision) =>
        System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            if (withRevision) writer.WriteNumber("revision", _revision);
            writer.WriteStartObject("snapshot");
            writer.WriteString("type", "live_snapshot");
            WriteLiveIdentity(writer, session, slide);
            writer.WriteNumber("manualEpoch", session.ManualEpoch);
            writer.WriteBoolean("automationPaused", session.AutomationPaused);
            writer.WriteBoolean("reduceMotion", session.ReduceMotion);
            writer.WriteBoolean("focusMode", _deck.LiveSettings.FocusEnabled);
            writer.WriteStartArray("items");
            foreach (var item in LiveItemsOf(slide))
            {
                writer.WriteStartObject();
                WriteLiveItem(writer, item, session.States.GetValueOrDefault(item.Id, "hidden"));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteStartArray("events");
            foreach (var change in changes)
            {
                writer.WriteStartObject();
                writer.WriteString("type", change.State != "entering" ? "item_state" : change.Item.Chip.IsEffect ? "effect_start" : "element_reveal");
                WriteLiveIdentity(writer, session, slide);
                WriteLiveItem(writer, change.Item, change.State);
                writer.WriteNumber("sequence", ++session.Sequence);
                writer.WriteNumber("manualEpoch", session.ManualEpoch);
                writer.WriteNumber("timestampNanos", change.Nanos);
                writer.WriteString("reason", change.Reason);
                writer.WriteBoolean("reduceMotion", session.ReduceMotion);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }));

    private void WriteLiveIdentity(Utf8JsonWriter writer, LiveSession session, FakeSlide slide)
    {
        writer.WriteString("deck_id", _liveDeckId);
        writer.WriteString("revision", session.Revision);
        writer.WriteString("session_id", session.Id);
        writer.WriteString("slideId", slide.Id);
    }

    private static void WriteLiveItem(Utf8JsonWriter writer, LiveItem item, string state)
    {
        writer.WriteString("itemId", item.Id);
        writer.WriteString("state", state);
        writer.WriteStartObject("target");
        writer.WriteString("elementID", GuidOf(item.Chip.ElementId));
        if (item.Chip.ParagraphIndex is { } paragraph) writer.WriteNumber("paragraphIndex", paragraph);
        writer.WriteEndObject();
        if (!item.Chip.IsEffect) return;
        writer.WriteStartObject("effect");
        writer.WriteString("kind", item.Chip.Kind);
        if (item.Chip.Kind is "callout" or "zoom")
        {
            // The story keeps no effect's region, so a callout or zoom takes its whole element.
            writer.WriteStartObject("region");
            writer.WriteNumber("x", 0);
            writer.WriteNumber("y", 0);
            writer.WriteNumber("width", 1);
            writer.WriteNumber("height", 1);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    private string LiveRevision() => GuidOf(FakeText.Invariant($"{_liveDeckId}/{_revision}"));

    /// <summary>
    /// The live and annotation wires name slides, elements and items by GUID; an id of this fake
    /// that is not one (a decoration such as "…#accent", a revision) maps to the same GUID every time.
    /// </summary>
    private static string GuidOf(string id) => (Guid.TryParse(id, out var guid) ? guid
        : new Guid(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)).AsSpan(0, 16))).ToString("D");
}
