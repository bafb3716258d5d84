/*
 * Holds the presenter's recording choices (camera layout, microphone, caption mode and whether the
 * extra options panel is open) as an immutable record, and converts them to and from a small JSON
 * object. Every change goes through a With method that returns the current instance when the value
 * is unchanged or not allowed, so callers always get a valid set. Parse starts from the defaults
 * and applies only the keys it recognises through those same With methods. ToJson writes all four
 * keys, and its output reads back through Parse to the same choices.
 */
using System.Text;
using System.Text.Json;

namespace RALVALIA.Presentation.Slides.Share;

public sealed record ShareChoices
{
    /// <summary>
    /// Shared default instance: Bubble camera, microphone off, CommittedWords captions, options
    /// closed. It can be shared because the record has no public setters.
    /// </summary>
    public static ShareChoices Fresh { get; } = new();
    /// <summary>
    /// Only the three camera layouts a user can pick; Slides is left out because WithCamera refuses
    /// it.
    /// </summary>
    public static IReadOnlyList<RecordCameraLayout> CameraMenu { get; } =
    [RecordCameraLayout.Bubble, RecordCameraLayout.SideBySide, RecordCameraLayout.PresenterOverlay];

    public RecordCameraLayout Camera { get; private init; } = RecordCameraLayout.Bubble;
    public bool IncludeMicrophone { get; private init; }
    public RecordCaptionMode Captions { get; private init; } = RecordCaptionMode.CommittedWords;
    public bool MoreOptionsOpen { get; private init; }

    /// <summary>
    /// Keeps the current instance for Slides, for the layout already set, and for any number
    /// outside the enum, so Camera only ever holds one of the menu layouts.
    /// </summary>
    public ShareChoices WithCamera(RecordCameraLayout layout) =>
        layout != RecordCameraLayout.Slides && layout != Camera && Enum.IsDefined(layout)
            ? this with { Camera = layout }
            : this;

    public ShareChoices WithMicrophone(bool include) =>
        include == IncludeMicrophone ? this : this with { IncludeMicrophone = include };

    public ShareChoices WithCaptions(RecordCaptionMode mode) =>
        mode != Captions && Enum.IsDefined(mode) ? this with { Captions = mode } : this;

    public ShareChoices WithMoreOptionsOpen(bool open) =>
        open == MoreOptionsOpen ? this : this with { MoreOptionsOpen = open };

    /// <summary>
    /// Any value outside the three menu layouts, Slides included, gets the "Slides only" title.
    /// </summary>
    public static string LayoutTitle(RecordCameraLayout layout) => layout switch
    {
        RecordCameraLayout.Bubble => "Round camera",
        RecordCameraLayout.SideBySide => "Side by side",
        RecordCameraLayout.PresenterOverlay => "Presenter in front",
        _ => "Slides only"
    };

    /// <summary>
    /// Never throws on bad content: blank text, a non-object root or malformed JSON all give Fresh.
    /// Keys that are missing, of the wrong JSON type or unrecognised keep their defaults, e.g.
    /// {"camera":"slides","microphone":"yes"} yields Bubble with the microphone off.
    /// </summary>
    public static ShareChoices Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Fresh;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return Fresh;
            }

            // Each value is applied through its With method, so these checks stay in one place.
            var choices = Fresh;
            if (Text(root, "camera") is { } camera && TryCamera(camera, out var layout))
            {
                choices = choices.WithCamera(layout);
            }

            if (Flag(root, "microphone") is { } microphone)
            {
                choices = choices.WithMicrophone(microphone);
            }

            if (Text(root, "captions") is { } captions && TryCaptions(captions, out var mode))
            {
                choices = choices.WithCaptions(mode);
            }

            if (Flag(root, "moreOptionsOpen") is { } open)
            {
                choices = choices.WithMoreOptionsOpen(open);
            }

            return choices;
        }
        catch (JsonException)
        {
            return Fresh;
        }
    }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is closed before the stream is read so that any bytes it still buffers are
        // flushed into the stream first.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("camera", CameraName(Camera));
            writer.WriteBoolean("microphone", IncludeMicrophone);
            // Every mode other than CommittedWords is written as "estimatedScript".
            writer.WriteString("captions", Captions == RecordCaptionMode.CommittedWords
                ? "committedWords"
                : "estimatedScript");
            writer.WriteBoolean("moreOptionsOpen", MoreOptionsOpen);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Bubble and any value not listed map to "bubble".
    /// </summary>
    private static string CameraName(RecordCameraLayout layout) => layout switch
    {
        RecordCameraLayout.SideBySide => "sideBySide",
        RecordCameraLayout.PresenterOverlay => "presenterOverlay",
        _ => "bubble"
    };

    private static bool TryCamera(string name, out RecordCameraLayout layout)
    {
        // Unknown names map to Slides, which the return value reports as a failure.
        layout = name switch
        {
            "bubble" => RecordCameraLayout.Bubble,
            "sideBySide" => RecordCameraLayout.SideBySide,
            "presenterOverlay" => RecordCameraLayout.PresenterOverlay,
            _ => RecordCameraLayout.Slides
        };
        return layout != RecordCameraLayout.Slides;
    }

    private static bool TryCaptions(string name, out RecordCaptionMode mode)
    {
        // The out value is filled even for unknown names, so callers must check the return value
        // before using it.
        mode = name == "estimatedScript" ? RecordCaptionMode.EstimatedScript : RecordCaptionMode.CommittedWords;
        return name is "committedWords" or "estimatedScript";
    }

    /// <summary>
    /// Gives null when the key is missing or is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a literal true or false counts; strings or numbers such as "true" or 1 give null.
    /// </summary>
    private static bool? Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
}
