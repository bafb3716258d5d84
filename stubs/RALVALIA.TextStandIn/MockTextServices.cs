// Stand-in for the text half of the native engine: ralvalia_text_call in ralvalia_engine, which 004's
// NativeTextServices.Call reaches by P/Invoke, as MockEngine stands in for its speech half. It answers every
// function Core's TextServices and FileImport send, in the JSON shapes they read, by doing the plain work on
// the text it is given; only the samples come from a short text it holds.
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RALVALIA.Engine;

namespace RALVALIA.TextStandIn;

/// <summary>
/// Answers text functions by name: the request JSON is parsed once, the switch picks a handler by
/// the function name, and most handlers build their answer through Answer, which wraps whatever
/// they write in one JSON object and returns it as UTF-8 text. Handlers pass request fields read by
/// String (a missing key throws, a JSON null becomes empty) or Optional to ScriptMarkup, TextRules
/// and Imports, and the shared writers turn ranges into [start, length] arrays. Edit returns the
/// literal JSON null when the toggle makes no change, and Imported writes either an error and
/// message or the text. An unknown name raises TextServiceException with code -2, and a malformed
/// request raises it with code -1; a malformed request is one that throws a JSON, missing-key,
/// wrong-kind or format exception.
/// </summary>
public static class MockTextServices
{
    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Calls one text function as <c>NativeTextServices.Call</c> does: the function name and the request
    /// JSON in, the answer JSON out; an unknown function or a malformed request fails with the same
    /// <see cref="TextServiceException"/> the native call raises for a refused call.
    /// </summary>
    public static string Call(string fn, string inJson)
    {
        try
        {
            using var document = JsonDocument.Parse(inJson);
            var request = document.RootElement;
            return fn switch
            {
                "script.stats" => Stats(String(request, "content"), Optional(request, "title_typed")),
                "script.stage_words" => Answer(w => w.WriteNumber("words", ScriptMarkup.StageWords(String(request, "content"), Optional(request, "title_typed")).Count)),
                "stage.text" => Answer(w =>
                {
                    w.WriteStartArray("words");
                    foreach (var word in ScriptMarkup.StageWords(String(request, "content"), Optional(request, "saved_title"))) w.WriteStringValue(word.Text);
                    w.WriteEndArray();
                }),
                "script.tricky_spots" => TrickySpots(String(request, "content")),
                "editor.ranges" => Ranges(String(request, "paragraph")),
                "markup.emphasis" => Edit(request, (text, start, length) => ScriptMarkup.Toggle(text, start, length, "**", "**")),
                "markup.note" => Edit(request, (text, start, length) => ScriptMarkup.Toggle(text, start, length, "[", "]")),
                "markup.aside" => Edit(request, ScriptMarkup.ToggleAside),
                "row.title" => Answer(w => w.WriteString("text", TextRules.RowTitle(String(request, "title"), String(request, "content")))),
                "row.preview" => Answer(w => w.WriteString("text", TextRules.RowPreview(String(request, "content")))),
                "title.edited" => Answer(w => w.WriteString("limited", TextRules.TitleEdited(String(request, "old"), String(request, "new")))),
                "title.committed" => Answer(w => w.WriteString("committed", TextRules.TitleCommitted(String(request, "title")))),
                "title.copy" => Answer(w => w.WriteString("title", TextRules.CopyTitle(String(request, "title")))),
                "title.limited" => Answer(w => w.WriteString("title", TextRules.Limited(String(request, "title")))),
                "text.fold" => Answer(w => w.WriteString("folded", TextRules.Fold(String(request, "text")))),
                "text.paste" => Answer(w => w.WriteString("text", TextRules.Paste(String(request, "text")))),
                "markdown.clean" => Answer(w => w.WriteString("content", TextRules.CleanMarkdown(String(request, "content")))),
                "samples.list" => Answer(w =>
                {
                    w.WriteString("first_open_title", Samples.Scripts[0].Title);
                    WritePairs(w, "scripts", Samples.Scripts);
                }),
                "firstread.sample" => Answer(w =>
                {
                    w.WriteString("title", Samples.FirstRead.Title);
                    w.WriteString("content", Samples.FirstRead.Content);
                }),
                "split.parts" => Answer(w => WritePairs(w, "parts",
                    ScriptMarkup.SplitParts(String(request, "title"), String(request, "content"), Optional(request, "title_typed")))),
                "speech_forms.apply" => Answer(w => w.WriteString("content", TextRules.ApplySpeechForms(String(request, "content"),
                    request.GetProperty("chosen").EnumerateArray().Select(id => id.GetString() ?? "").ToHashSet()))),
                "import.plain" => Imported(Imports.Plain(request)),
                "import.docx" => Imported(Imports.Docx(request)),
                "import.pptx" => Imported(Imports.Pptx(request)),
                "import.paragraphs" => Imported(Imports.Paragraphs(request)),
                "import.pdf_reflow" => Imported(Imports.PdfReflow(request)),
                _ => throw new TextServiceException(-2, fn, $"ralvalia_text_call({fn}) returned -2: unknown function"),
            };
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new TextServiceException(-1, fn, $"ralvalia_text_call({fn}) returned -1: invalid request ({e.Message})");
        }
    }

    private static string Stats(string content, string? typedTitle)
    {
        var reading = ScriptMarkup.Read(content);
        var words = ScriptMarkup.StageWords(content, typedTitle);
        var emphasized = ScriptMarkup.Emphasized(words, reading);
        var (p50, p90, text) = TextRules.Duration(words.Count);
        return Answer(w =>
        {
            w.WriteNumber("words", words.Count);
            w.WriteNumber("emphasized", emphasized);
            // More than a fifth of the words emphasized leaves nothing standing out.
            w.WriteBoolean("emphasis_dense", emphasized * 5 > words.Count);
            w.WriteNumber("notes", reading.Notes.Count);
            w.WriteBoolean("looks_like_markdown", ScriptMarkup.LooksLikeMarkdown(content));
            // Telling languages apart is the language identifier's work (LanguageNotice), not this one's.
            w.WriteNull("other_language");
            w.WriteNull("other_language_name");
            if (words.Count > ScriptMarkup.StageWordLimit)
            {
                w.WriteStartObject("too_long");
                w.WriteNumber("words", words.Count);
                w.WriteNumber("limit", ScriptMarkup.StageWordLimit);
                w.WriteEndObject();
            }
            w.WriteStartArray("outline");
            foreach (var heading in ScriptMarkup.Outline(content, words))
            {
                w.WriteStartObject();
                w.WriteString("text", heading.Text);
                w.WriteNumber("ordinal", heading.Ordinal);
                w.WriteNumber("token_index", heading.TokenIndex);
                w.WriteNumber("token_count", heading.TokenCount);
                WriteRange(w, "utf16", heading.Range);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("speech_forms");
            foreach (var form in TextRules.SpeechForms(content))
            {
                w.WriteStartObject();
                w.WriteString("id", form.Id);
                WriteRange(w, "range", (form.Start, form.Length));
                w.WriteString("original", form.Original);
                w.WriteString("replacement", form.Replacement);
                w.WriteString("kind", form.Kind);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("duration");
            w.WriteNumber("p50_s", p50);
            w.WriteNumber("p90_s", p90);
            w.WriteString("text", text);
            w.WriteNull("qualifier");
            w.WriteEndObject();
        });
    }

    private static string TrickySpots(string content) => Answer(w =>
    {
        w.WriteStartArray("marks");
        foreach (var (id, kind, places) in ScriptMarkup.TrickySpots(content))
        {
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteString("kind", kind);
            w.WriteStartArray("places");
            foreach (var place in places) WriteRange(w, null, place);
            w.WriteEndArray();
            w.WriteStartArray("texts");
            foreach (var place in places) w.WriteStringValue(content.Substring(place.Start, place.Length));
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    });

    private static string Ranges(string paragraph)
    {
        var reading = ScriptMarkup.Read(paragraph);
        return Answer(w =>
        {
            WriteRanges(w, "bold", reading.Bold);
            WriteRanges(w, "emphasis", reading.Emphasis);
            WriteRanges(w, "notes", reading.Notes);
            w.WriteStartArray("markers");
            foreach (var (marker, span) in reading.Markers)
            {
                w.WriteStartObject();
                WriteRange(w, "r", marker);
                WriteRange(w, "span", span);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteBoolean("plain", reading.Bold.Count + reading.Emphasis.Count + reading.Notes.Count == 0);
        });
    }

    // A JSON null answer is "no edit".
    private static string Edit(JsonElement request, Func<string, int, int, MarkupChange?> toggle)
    {
        var selection = request.GetProperty("sel");
        if (toggle(String(request, "text"), selection[0].GetInt32(), selection[1].GetInt32()) is not { } change)
            return "null";
        return Answer(w =>
        {
            WriteRange(w, "range", change.Range);
            w.WriteString("replacement", change.Replacement);
            WriteRange(w, "sel_after", change.SelectionAfter);
        });
    }

    private static string Imported(Decoded decoded) => Answer(w =>
    {
        if (decoded.Error is { } error)
        {
            w.WriteString("error", error);
            w.WriteString("message", decoded.Message);
            return;
        }
        w.WriteString("text", decoded.Text);
    });

    private static string String(JsonElement request, string name) => request.GetProperty(name).GetString() ?? "";

    // A JSON null (or an absent key) reads as null.
    private static string? Optional(JsonElement request, string name) =>
        request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string Answer(Action<Utf8JsonWriter> write)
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

    // a two-element [start, length] array, named or as an array element
    private static void WriteRange(Utf8JsonWriter w, string? name, (int Start, int Length) range)
    {
        if (name is null) w.WriteStartArray();
        else w.WriteStartArray(name);
        w.WriteNumberValue(range.Start);
        w.WriteNumberValue(range.Length);
        w.WriteEndArray();
    }

    private static void WriteRanges(Utf8JsonWriter w, string name, IEnumerable<(int Start, int Length)> ranges)
    {
        w.WriteStartArray(name);
        foreach (var range in ranges) WriteRange(w, null, range);
        w.WriteEndArray();
    }

    private static void WritePairs(Utf8JsonWriter w, string name, IEnumerable<(string Title, string Content)> pairs)
    {
        w.WriteStartArray(name);
        foreach (var (title, content) in pairs)
        {
            w.WriteStartObject();
            w.WriteString("title", title);
            w.WriteString("content", content);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }
}
