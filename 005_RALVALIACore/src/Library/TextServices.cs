/*
 * Wraps a string-in, string-out text service call with typed methods. Each method builds a JSON
 * object through Request and passes the function name and that JSON to the call delegate. Run then
 * parses the answer with a method-specific reader. Every string value written first goes through
 * Clean, so lone UTF-16 surrogates reach the wire as U+FFFD rather than as text UTF-8 cannot hold.
 * Ranges travel both ways as [start, length] arrays in UTF-16 code units.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RALVALIA.Core.Markup;
using RALVALIA.Engine;

namespace RALVALIA.Core.Library;

/// <summary>
/// Typed surface over the <c>ralvalia_text_call</c> exports. This type owns the JSON shapes going out and coming in, and
/// turns malformed answers into the typed failure the screen already knows. UTF-16 offsets are copied straight onto
/// these records.
/// </summary>
public sealed class TextServices : ITextServices
{
    // relaxed escaping keeps the text as it is instead of \u-escaping non-ASCII characters
    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Takes the function name and the request JSON and returns the answer JSON; Run is its only
    /// caller.
    /// </summary>
    private readonly Func<string, string, string> _call;

    /// <summary>
    /// Binds to the native export; the other constructor accepts any delegate with the same shape.
    /// </summary>
    public TextServices() : this(NativeTextServices.Call) { }

    public TextServices(Func<string, string, string> call) => _call = call;

    /// <summary>
    /// A null titleTyped goes out as "title_typed": null rather than being dropped; ParseStats
    /// reads the whole answer.
    /// </summary>
    public ScriptStats Stats(string content, string titleTyped, string locale) => Run("script.stats", Request(w =>
    {
        w.WriteString("content", Clean(content));
        WriteNullableString(w, "title_typed", titleTyped);
        w.WriteString("locale", Clean(locale));
    }), ParseStats);

    /// <summary>
    /// A missing or non-integer "words" ends up as a TextServiceException through Run.
    /// </summary>
    public int StageWords(string content, string titleTyped) => Run("script.stage_words", Request(w =>
    {
        w.WriteString("content", Clean(content));
        WriteNullableString(w, "title_typed", titleTyped);
    }), root => root.GetProperty("words").GetInt32());

    /// <summary>
    /// This request names the typed title "saved_title", not "title_typed". The answer's word array
    /// is joined with single spaces, so ["Hello","world"] gives "Hello world", and a JSON null word
    /// joins as an empty string.
    /// </summary>
    public string StageText(string content, string titleTyped) => Run("stage.text", Request(w =>
    {
        w.WriteString("content", Clean(content));
        WriteNullableString(w, "saved_title", titleTyped);
    }), root => string.Join(" ", root.GetProperty("words").EnumerateArray().Select(word => word.GetString())));

    public IReadOnlyList<TrickySpot> TrickySpots(string content, string locale) => Run("script.tricky_spots", Request(w =>
    {
        w.WriteString("content", Clean(content));
        w.WriteString("locale", Clean(locale));
    }), ParseTrickySpots);

    /// <summary>
    /// Each of bold, emphasis and notes is an array of [start, length] pairs, while markers are
    /// objects holding two such pairs; all five keys are required.
    /// </summary>
    public MarkupRanges Ranges(string paragraph) => Run("editor.ranges", Request(
        w => w.WriteString("paragraph", Clean(paragraph))),
        root => new MarkupRanges(
            ReadRanges(root.GetProperty("bold")),
            ReadRanges(root.GetProperty("emphasis")),
            ReadRanges(root.GetProperty("notes")),
            ReadMarkers(root.GetProperty("markers")),
            root.GetProperty("plain").GetBoolean()));

    // the three editor transforms take the text plus the selection as (start, length) in UTF-16 units and hand back
    // a replacement together with the selection to land on; null means no edit was made
    public MarkupEdit? Emphasis(string text, int start, int length) => Edit("markup.emphasis", text, start, length);

    public MarkupEdit? Note(string text, int start, int length) => Edit("markup.note", text, start, length);

    public MarkupEdit? Aside(string text, int start, int length) => Edit("markup.aside", text, start, length);

    /// <summary>
    /// The selection goes out as "sel": [start, length], e.g. start 4 and length 3 give [4,3]. A
    /// JSON null answer maps to null, and any other answer must carry range, replacement and
    /// sel_after.
    /// </summary>
    private MarkupEdit? Edit(string fn, string text, int start, int length) => Run(fn, Request(w =>
    {
        w.WriteString("text", Clean(text));
        w.WritePropertyName("sel");
        WriteRange(w, start, length);
    }), root => root.ValueKind == JsonValueKind.Null ? null : new MarkupEdit(
        ReadRange(root.GetProperty("range")),
        root.GetProperty("replacement").GetString() ?? "",
        ReadRange(root.GetProperty("sel_after"))));

    /// <summary>
    /// A null "text" in the answer becomes an empty string, but a missing key throws.
    /// </summary>
    public string RowTitle(string title, string content) => Run("row.title", Request(w =>
    {
        w.WriteString("title", Clean(title));
        w.WriteString("content", Clean(content));
    }), root => root.GetProperty("text").GetString() ?? "");

    // null means there is no preview to show
    public string RowPreview(string content) => Run("row.preview", Request(
        w => w.WriteString("content", Clean(content))), root => NullableString(root, "text"));

    /// <summary>
    /// Unlike RowTitle, a missing or non-string "limited" returns null instead of failing.
    /// </summary>
    public string TitleEdited(string old, string @new, string stored) => Run("title.edited", Request(w =>
    {
        w.WriteString("old", Clean(old));
        w.WriteString("new", Clean(@new));
        w.WriteString("stored", Clean(stored));
    }), root => NullableString(root, "limited"));

    public string TitleCommitted(string title) => Run("title.committed", Request(
        w => w.WriteString("title", Clean(title))), root => NullableString(root, "committed"));

    public string CopyTitle(string title) => Run("title.copy", Request(
        w => w.WriteString("title", Clean(title))), root => root.GetProperty("title").GetString() ?? "");

    public string Fold(string text) => Run("text.fold",
        Request(w => w.WriteString("text", Clean(text))), root => root.GetProperty("folded").GetString() ?? "");

    public string Paste(string text) => Run("text.paste", Request(
        w => w.WriteString("text", Clean(text))), root => root.GetProperty("text").GetString() ?? "");

    public string CleanMarkdown(string content) => Run("markdown.clean", Request(
        w => w.WriteString("content", Clean(content))), root => root.GetProperty("content").GetString() ?? "");

    /// <summary>
    /// The request is the literal empty object. Because the out value is assigned only after Run
    /// returns, a malformed answer throws before firstOpenTitle is set.
    /// </summary>
    public IReadOnlyList<(string Title, string Content)> Samples(out string firstOpenTitle)
    {
        var (first, scripts) = Run("samples.list", "{}", root => (
            root.GetProperty("first_open_title").GetString() ?? "",
            ReadPairs(root.GetProperty("scripts"))));
        firstOpenTitle = first;
        return scripts;
    }

    public (string Title, string Content) FirstReadSample() => Run("firstread.sample", "{}", root => (
        root.GetProperty("title").GetString() ?? "",
        root.GetProperty("content").GetString() ?? ""));

    /// <summary>
    /// Parts come back in the order of the answer's "parts" array.
    /// </summary>
    public IReadOnlyList<(string Title, string Content)> SplitParts(string title, string content, string titleTyped) =>
        Run("split.parts", Request(w =>
        {
            w.WriteString("title", Clean(title));
            w.WriteString("content", Clean(content));
            WriteNullableString(w, "title_typed", titleTyped);
        }), root => ReadPairs(root.GetProperty("parts")));

    /// <summary>
    /// An empty chosenIds list still writes "chosen": [], and each id is cleaned like any other
    /// string.
    /// </summary>
    public string ApplySpeechForms(string content, IReadOnlyList<string> chosenIds) => Run("speech_forms.apply", Request(w =>
    {
        w.WriteString("content", Clean(content));
        w.WriteStartArray("chosen");
        foreach (var id in chosenIds) w.WriteStringValue(Clean(id));
        w.WriteEndArray();
    }), root => root.GetProperty("content").GetString() ?? "");

    public string LimitedTitle(string title) => Run("title.limited",
        Request(w => w.WriteString("title", Clean(title))), root => root.GetProperty("title").GetString() ?? "");

    /// <summary>
    /// Wraps whatever the callback writes in one object, so writing "text":"hi" yields
    /// {"text":"hi"}. The writer is disposed, which flushes it, before WrittenSpan is read; reading
    /// the buffer inside the using block could miss unflushed bytes.
    /// </summary>
    internal static string Request(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private T Run<T>(string fn, string request, Func<JsonElement, T> parse)
    {
        // The call sits outside the try, so a failure from the call itself propagates unchanged
        // and is not turned into the -1 failure.
        var answer = _call(fn, request);
        // The caught types cover the ways JsonElement reading fails: a bad document, a missing
        // property, a value of the wrong kind, a number outside int range, and a too-short range
        // array.
        try
        {
            // The document is disposed when Run returns, so parse must copy everything into
            // strings, numbers and records. A JsonElement kept past this point would be unusable.
            using var document = JsonDocument.Parse(answer);
            return parse(document.RootElement);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException
                                    or InvalidOperationException or FormatException or IndexOutOfRangeException)
        {
            // a malformed answer surfaces as the same typed failure, with -1 as its code
            throw new TextServiceException(-1, fn, $"ralvalia_text_call({fn}): unexpected answer ({e.Message})");
        }
    }

    /// <summary>
    /// Utf16Text.Clean returns the same instance when nothing needs replacing and copies only when
    /// a lone surrogate exists.
    /// </summary>
    private static string Clean(string text) => Utf16Text.Clean(text);

    // a null value goes down as an explicit JSON null
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        // Non-null values are cleaned like every other outgoing string.
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, Clean(value));
    }

    // a two-element [start, length] array
    private static void WriteRange(Utf8JsonWriter writer, int start, int length)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(start);
        writer.WriteNumberValue(length);
        writer.WriteEndArray();
    }

    // an absent key and an explicit null answer the same here
    private static string? NullableString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Reads zero when the key is absent, is not a number, or does not fit an int, e.g. 3.5 or
    /// 5000000000.
    /// </summary>
    private static int OptionalInt(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Only the first two elements are read, so extra elements are ignored. Fewer than two throws
    /// and is reported through Run.
    /// </summary>
    private static Utf16Range ReadRange(JsonElement pair) => new(pair[0].GetInt32(), pair[1].GetInt32());

    private static List<Utf16Range> ReadRanges(JsonElement array)
    {
        var result = new List<Utf16Range>();
        foreach (var range in array.EnumerateArray()) result.Add(ReadRange(range));
        return result;
    }

    /// <summary>
    /// Each marker object carries its own range under "r" and a second range under "span".
    /// </summary>
    private static List<MarkerSpan> ReadMarkers(JsonElement array)
    {
        var result = new List<MarkerSpan>();
        foreach (var item in array.EnumerateArray())
            result.Add(new MarkerSpan(ReadRange(item.GetProperty("r")), ReadRange(item.GetProperty("span"))));
        return result;
    }

    /// <summary>
    /// A null title or content becomes an empty string, but a missing key throws.
    /// </summary>
    private static List<(string Title, string Content)> ReadPairs(JsonElement array)
    {
        var result = new List<(string Title, string Content)>();
        foreach (var pair in array.EnumerateArray())
            result.Add((pair.GetProperty("title").GetString() ?? "", pair.GetProperty("content").GetString() ?? ""));
        return result;
    }

    /// <summary>
    /// "too_long" is optional: an absent key or a non-object value leaves the notice null.
    /// </summary>
    private static ScriptStats ParseStats(JsonElement root)
    {
        TooLongNotice? tooLong = null;
        if (root.TryGetProperty("too_long", out var notice) && notice.ValueKind == JsonValueKind.Object)
            tooLong = new TooLongNotice(notice.GetProperty("words").GetInt32(), notice.GetProperty("limit").GetInt32());

        var outline = new List<OutlineHeading>();
        foreach (var heading in root.GetProperty("outline").EnumerateArray())
        {
            // A heading without a "utf16" array gets a null range. Missing token_index or
            // token_count read as 0 through OptionalInt.
            Utf16Range? range = heading.TryGetProperty("utf16", out var pair) && pair.ValueKind == JsonValueKind.Array
                ? ReadRange(pair) : null;
            outline.Add(new OutlineHeading(
                heading.GetProperty("text").GetString() ?? "",
                heading.GetProperty("ordinal").GetInt32(),
                OptionalInt(heading, "token_index"),
                OptionalInt(heading, "token_count"),
                range));
        }

        var forms = new List<SpeechFormSuggestion>();
        foreach (var form in root.GetProperty("speech_forms").EnumerateArray())
            forms.Add(new SpeechFormSuggestion(
                form.GetProperty("id").GetString() ?? "",
                ReadRange(form.GetProperty("range")),
                form.GetProperty("original").GetString() ?? "",
                form.GetProperty("replacement").GetString() ?? "",
                form.GetProperty("kind").GetString() ?? ""));

        // "duration" and its p50_s, p90_s and text are required, while "qualifier" may be absent
        // or null.
        var duration = root.GetProperty("duration");
        return new ScriptStats(
            root.GetProperty("words").GetInt32(),
            root.GetProperty("emphasized").GetInt32(),
            root.GetProperty("emphasis_dense").GetBoolean(),
            root.GetProperty("notes").GetInt32(),
            root.GetProperty("looks_like_markdown").GetBoolean(),
            NullableString(root, "other_language"),
            NullableString(root, "other_language_name"),
            tooLong,
            outline,
            forms,
            new DurationEstimate(
                duration.GetProperty("p50_s").GetDouble(),
                duration.GetProperty("p90_s").GetDouble(),
                duration.GetProperty("text").GetString() ?? "",
                NullableString(duration, "qualifier")));
    }

    /// <summary>
    /// Marks with an unrecognised kind or an empty places array are dropped silently instead of
    /// failing. Places are read before that check, so a malformed places array still fails the
    /// whole answer, while id and texts are read only for marks that are kept.
    /// </summary>
    private static List<TrickySpot> ParseTrickySpots(JsonElement root)
    {
        var spots = new List<TrickySpot>();
        foreach (var mark in root.GetProperty("marks").EnumerateArray())
        {
            // Only these three wire names map to a kind; any other string, or a null kind, yields
            // null and the mark is skipped below.
            var kind = mark.GetProperty("kind").GetString() switch
            {
                "repeatedOpening" => TrickySpotKind.RepeatedOpening,
                "quoteOfLaterText" => TrickySpotKind.QuoteOfLaterText,
                "similarListItems" => TrickySpotKind.SimilarListItems,
                _ => (TrickySpotKind?)null,
            };
            var places = ReadRanges(mark.GetProperty("places"));
            if (kind is null || places.Count == 0) continue;
            var texts = new List<string>();
            foreach (var text in mark.GetProperty("texts").EnumerateArray()) texts.Add(text.GetString() ?? "");
            spots.Add(new TrickySpot(mark.GetProperty("id").GetString() ?? "", kind.Value, places, texts));
        }
        return spots;
    }
}
