/*
 * Turns JSON messages from a live presentation engine into immutable records: whole-slide
 * snapshots, single item-change events and slide moves. Each public Try method parses with
 * JsonDocument, checks a type field, then builds its record through shared private helpers. Those
 * helpers turn GUID identities into one standard form, map state and effect names to enums, and
 * range-check or clamp numbers. Helpers report bad input by throwing, and the Try methods turn
 * JSON, format, invalid-operation and missing-key exceptions into a false return. Callers must
 * check that result, because the out value is then null or default.
 */
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// One revealable item: its own id, the element it targets and its reveal state; when built by
/// SlideLiveProtocol both ids are lowercase hyphenated GUID strings.
/// </summary>
public sealed record LiveEngineItem(
    string Id,
    string ElementId,
    LiveRevealState State)
{
    public bool IsStatic { get; init; }
    /// <summary>
    /// Null when the target had no paragraphIndex or held JSON null; a parsed value is never
    /// negative.
    /// </summary>
    public int? ParagraphIndex { get; init; }
    /// <summary>
    /// Only ever set together with ParagraphIndex; it is then positive, and index plus count fits
    /// in an int.
    /// </summary>
    public int? ParagraphLineCount { get; init; }
    public IReadOnlyList<string> CompanionElementIds { get; init; } = [];
    public LiveEffectPresentation? Effect { get; init; }
}

public sealed record LiveEngineEvent(LiveEngineIdentity Identity, string SlideId, LiveEngineItem Item)
{
    /// <summary>
    /// Sequence, epoch and timestamp are 0 when the message omits them.
    /// </summary>
    public ulong Sequence { get; init; }
    public ulong ManualEpoch { get; init; }
    public ulong TimestampNanos { get; init; }
    /// <summary>
    /// After parsing, holds one of the three names in SlideLiveProtocol.EventTypes.
    /// </summary>
    public string Type { get; init; } = "";
    public string Reason { get; init; } = "";
    public bool ReduceMotion { get; init; }
}

public sealed record LiveEngineSnapshot(LiveEngineIdentity Identity, string SlideId)
{
    public ulong ManualEpoch { get; init; }
    public bool AutomationPaused { get; init; }
    public bool ReduceMotion { get; init; }
    public bool FocusMode { get; init; }
    /// <summary>
    /// The parser uses the same 0.65 fallback and clamps to 0..1, so a sent 1.4 becomes 1.
    /// </summary>
    public double PastOpacity { get; init; } = 0.65;
    public IReadOnlyList<LiveEngineItem> Items { get; init; } = [];
}

public static class SlideLiveProtocol
{
    /// <summary>
    /// Ordinal comparison makes the check case-sensitive, so "Item_State" is rejected.
    /// </summary>
    private static readonly HashSet<string> EventTypes = new(StringComparer.Ordinal) { "element_reveal", "effect_start", "item_state" };

    /// <summary>A live snapshot: <c>"type":"live_snapshot"</c> with its identity, slide and items.</summary>
    public static bool TryParseSnapshot(string json, out LiveEngineSnapshot snapshot)
    {
        snapshot = null!;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Text throws when "type" is missing or not a string; the catch below turns that into
            // false.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "type") != "live_snapshot") return false;
            // Each item reads its own itemId plus the fields Item expects, so one bad item fails
            // the whole snapshot. A missing "items" gives an empty list, but a non-array value
            // throws.
            snapshot = new LiveEngineSnapshot(Identity(root), Id(root, "slideId"))
            {
                ManualEpoch = root.TryGetProperty("manualEpoch", out var epoch) ? epoch.GetUInt64() : 0,
                AutomationPaused = root.TryGetProperty("automationPaused", out var paused) && paused.GetBoolean(),
                ReduceMotion = root.TryGetProperty("reduceMotion", out var reduce) && reduce.GetBoolean(),
                FocusMode = root.TryGetProperty("focusMode", out var focus) && focus.GetBoolean(),
                PastOpacity = Math.Clamp(Number(root, "pastOpacity", 0.65), 0, 1),
                Items = root.TryGetProperty("items", out var items)
                    ? items.EnumerateArray().Select(item => Item(item, Id(item, "itemId"))).ToArray()
                    : [],
            };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // Only the listed exception types become false; any other exception still reaches the
            // caller.
            return false;
        }
    }

    /// <summary>One live item change: <c>"type"</c> element_reveal, effect_start or item_state.</summary>
    public static bool TryParseEvent(string json, out LiveEngineEvent item)
    {
        item = null!;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !EventTypes.Contains(Text(root, "type"))) return false;
            // Event item fields are read from the root object itself, so itemId, state, target and
            // effect sit beside "type" rather than in a nested object.
            item = new LiveEngineEvent(Identity(root), Id(root, "slideId"), Item(root, Id(root, "itemId")))
            {
                Sequence = root.TryGetProperty("sequence", out var sequence) ? sequence.GetUInt64() : 0,
                ManualEpoch = root.TryGetProperty("manualEpoch", out var epoch) ? epoch.GetUInt64() : 0,
                TimestampNanos = root.TryGetProperty("timestampNanos", out var time) ? time.GetUInt64() : 0,
                Type = Text(root, "type"),
                Reason = OptionalText(root, "reason") ?? "",
                ReduceMotion = root.TryGetProperty("reduceMotion", out var reduce) && reduce.GetBoolean(),
            };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>A slide move from the engine: <c>"t":"slide"</c> with its index, build step and reason.</summary>
    public static bool TryParseSlide(string json, out SlideEvent slide)
    {
        slide = default;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // This message uses the key "t", read through OptionalText, so a missing key returns
            // false without throwing.
            if (root.ValueKind != JsonValueKind.Object || OptionalText(root, "t") != "slide") return false;
            // "index" is required and "build" defaults to 0. Any reason other than exactly
            // "manual" or "auto", including a missing one or "Manual", maps to Voice.
            slide = new SlideEvent(
                root.GetProperty("index").GetInt32(),
                root.TryGetProperty("build", out var build) ? build.GetInt32() : 0,
                OptionalText(root, "reason") switch { "manual" => SlideEventReason.Manual, "auto" => SlideEventReason.Auto, _ => SlideEventReason.Voice });
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The three snake_case keys must each hold a GUID string, or the whole message fails.
    /// </summary>
    private static LiveEngineIdentity Identity(JsonElement root) => new(
        Id(root, "deck_id"),
        Id(root, "revision"),
        Id(root, "session_id"));

    private static LiveEngineItem Item(JsonElement root, string id)
    {
        // "target" is required; GetProperty throws KeyNotFoundException when it is absent.
        var target = root.GetProperty("target");
        var state = Text(root, "state") switch
        {
            "hidden" => LiveRevealState.Hidden,
            "entering" => LiveRevealState.Entering,
            "current" => LiveRevealState.Current,
            "past" => LiveRevealState.Past,
            _ => throw new FormatException("Unknown live state.")
        };
        var elementId = Id(target, "elementID");
        // Absent or JSON null gives null. For a null index the lifted comparison below is false,
        // so only real negatives are rejected.
        int? paragraph = target.TryGetProperty("paragraphIndex", out var paragraphValue) && paragraphValue.ValueKind != JsonValueKind.Null ? paragraphValue.GetInt32() : null;
        if (paragraph < 0) throw new FormatException("Invalid paragraph index.");
        int? paragraphLineCount = target.TryGetProperty("paragraphLineCount", out var spanValue) && spanValue.ValueKind != JsonValueKind.Null ? spanValue.GetInt32() : null;
        // A line count needs an index, must be positive, and index plus count must not overflow.
        // Index 3 with count 2 passes; index int.MaxValue - 1 with count 2 is rejected.
        if (paragraphLineCount is { } span && (paragraph is null || span <= 0 || paragraph.Value > int.MaxValue - span))
            throw new FormatException("Invalid paragraph span.");
        // Every companion must be a GUID string. A JSON null array throws
        // InvalidOperationException. The 128 limit is checked only after all entries are parsed.
        var companions = target.TryGetProperty("companionElementIDs", out var companionValue)
            ? companionValue.EnumerateArray().Select(value => CanonicalId(value.GetString())).ToArray()
            : [];
        if (companions.Length > 128) throw new FormatException("Invalid companion count.");
        // A missing isStatic reads as false, and a missing or null effect leaves Effect null.
        return new LiveEngineItem(id, elementId, state)
        {
            IsStatic = root.TryGetProperty("isStatic", out var staticValue) && staticValue.GetBoolean(),
            ParagraphIndex = paragraph,
            ParagraphLineCount = paragraphLineCount,
            CompanionElementIds = companions,
            Effect = root.TryGetProperty("effect", out var effect) && effect.ValueKind != JsonValueKind.Null ? Effect(effect, id, elementId, paragraph) : null
        };
    }

    private static LiveEffectPresentation Effect(JsonElement effect, string id, string elementId, int? paragraph)
    {
        var kind = Text(effect, "kind") switch
        {
            "highlightCurrent" => LiveEffectKind.HighlightCurrent,
            "callout" => LiveEffectKind.Callout,
            "zoom" => LiveEffectKind.Zoom,
            "countUp" => LiveEffectKind.CountUp,
            "chartBuild" => LiveEffectKind.ChartBuild,
            _ => throw new FormatException("Unknown live effect.")
        };
        // The region is a fraction of the slide. Missing fields default to 0, so an omitted width
        // or height is rejected by the check below.
        RectValue? region = null;
        if (effect.TryGetProperty("region", out var regionValue) && regionValue.ValueKind != JsonValueKind.Null)
        {
            region = new RectValue
            {
                X = Number(regionValue, "x", 0),
                Y = Number(regionValue, "y", 0),
                Width = Number(regionValue, "width", 0),
                Height = Number(regionValue, "height", 0)
            };
            // For example, x 0.25 with width 0.75 ends exactly at 1 and passes, while x 0.5 with
            // width 0.6 reaches 1.1 and fails.
            if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 || region.X + region.Width > 1 || region.Y + region.Height > 1)
                throw new FormatException("Invalid live region.");
        }
        // Callout and zoom need a region; highlightCurrent, countUp and chartBuild may omit it.
        if (region is null && kind is LiveEffectKind.Callout or LiveEffectKind.Zoom)
            throw new FormatException("A live region is required.");
        var chartIndices = effect.TryGetProperty("chartIndices", out var chartIndicesValue)
            ? chartIndicesValue.EnumerateArray().Select(index => index.GetInt32()).ToArray()
            : [];
        // At most 10,000 indices are allowed, each in 0..9999; a single 10000 fails the message.
        if (chartIndices.Length > 10_000 || chartIndices.Any(index => index < 0 || index >= 10_000))
            throw new FormatException("Invalid chart index.");
        // Clamping silently corrects values instead of failing: duration 9 becomes 5, and
        // zoomScale 0.5 becomes 1. From and to values are only checked to be finite.
        return new LiveEffectPresentation(id, elementId, kind)
        {
            ParagraphIndex = paragraph,
            Region = region,
            CalloutStyle = OptionalText(effect, "calloutStyle") ?? "circle",
            DurationSeconds = Math.Clamp(Number(effect, "duration", 0.3), 0, 5),
            HoldSeconds = Math.Clamp(Number(effect, "holdSeconds", 1), 0, 60),
            Scale = Math.Clamp(Number(effect, "zoomScale", 1.5), 1, 4),
            FromValue = Number(effect, "fromValue", 0),
            ToValue = Number(effect, "toValue", 0),
            NumberFormat = OptionalText(effect, "numberFormat"),
            ChartIndices = chartIndices
        };
    }

    private static double Number(JsonElement root, string name, double fallback)
    {
        // Only a missing property uses the fallback; a JSON null or a non-number throws
        // InvalidOperationException and fails the parse.
        var value = root.TryGetProperty(name, out var item) ? item.GetDouble() : fallback;
        if (!double.IsFinite(value)) throw new FormatException("Invalid live number.");
        return value;
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException, a non-string throws InvalidOperationException,
    /// and JSON null throws FormatException.
    /// </summary>
    private static string Text(JsonElement root, string name)
        => root.GetProperty(name).GetString() ?? throw new FormatException("Missing live string.");

    /// <summary>
    /// Missing and null both give null, but a number or other non-string value still throws.
    /// </summary>
    private static string? OptionalText(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetString()
            : null;

    private static string Id(JsonElement root, string name) => CanonicalId(Text(root, name));

    /// <summary>
    /// Accepts any format Guid.TryParse reads, such as braces, upper case or 32 bare digits, and
    /// always emits lowercase hyphenated 8-4-4-4-12 text, so equal ids compare equal as strings.
    /// </summary>
    private static string CanonicalId(string? value)
        => Guid.TryParse(value, out var guid) ? guid.ToString("D") : throw new FormatException("Invalid live identity.");
}
