/*
 * Loads one cue of one slide for a preview card that only the speaker sees. InitializeAsync sends
 * a serialized request to the document's "slide.cues" call, checks that the reply is for the same
 * slide, picks the cue by its id and, if the cue has an image asset id, fetches that image's
 * bytes. Failures of the four caught kinds are kept as ErrorMessage instead of thrown. The bound
 * properties read the loaded cue, and one change notification refreshes them all at the end.
 */
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;

using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

// The private preview of one slide cue: only the speaker sees this card.
public sealed class SlidesPromptPreviewViewModel : ObservableObject
{
    private readonly ISlidesDocument _document;
    private readonly string _slideId;
    private readonly string _cueId;

    private CueValue? _cue;
    private string? _error;
    private bool _loaded;

    public SlidesPromptPreviewViewModel(ISlidesDocument document, string slideId, string cueId)
    {
        _document = document;
        _slideId = slideId;
        _cueId = cueId;
        Heading = "Cues · only you see this";
    }

    public string Heading { get; }
    public string Title => _cue?.Title ?? "";
    /// <summary>
    /// Non-poll cues, and a cue not yet loaded, give an empty list.
    /// </summary>
    public IReadOnlyList<string> Choices =>
        _cue?.Kind == "poll" ? _cue.Choices : [];
    public bool IsPoll => _cue?.Kind == "poll";
    public string Status => _cue is null
        ? "Prepare a cue before the talk, or choose an image privately."
        : "Only you can see this card.";
    public bool HasError => _error is not null;
    public string? ErrorMessage => _error;
    public string? ImageBytes { get; private set; }
    public bool HasImage => !string.IsNullOrEmpty(ImageBytes);

    public bool CanShowToAudience { get; }
    public bool CanKeepInDeck { get; }
    public bool CanDiscard { get; }
    public bool CanChooseImage { get; }

    public async Task InitializeAsync()
    {
        // Only a successful load sets the flag, so a call after a failure tries again.
        if (_loaded)
            return;
        try
        {
            string request = JsonSerializer.Serialize(
                new SlideCuesRequest { SlideId = _slideId },
                SlidesJsonContext.Default.SlideCuesRequest);
            string response = await _document.CallAsync("slide.cues", request);
            SlideCues cues = JsonSerializer.Deserialize(
                response,
                SlidesJsonContext.Default.SlideCues) ?? throw new JsonException("Missing slide cues.");
            // A reply for another slide id counts as a failure, just like a missing reply or a
            // missing cue.
            if (cues.SlideId != _slideId)
                throw new JsonException("The slide cues belong to another slide.");
            _cue = cues.Cues.FirstOrDefault(c => c.Cue.Id == _cueId)?.Cue;
            if (_cue is null)
                throw new JsonException("That cue is no longer in this slide.");
            string? assetId = _cue.ImageAssetId;
            if (assetId is not null)
            {
                // The image is fetched from the document by its asset id.
                AssetBytes raster = await _document.AssetBytesAsync(assetId);
                ImageBytes = raster.Bytes;
            }
            _error = null;
            _loaded = true;
        }
        catch (Exception caught) when (caught is SlidesException or IOException or UnauthorizedAccessException or JsonException)
        {
            _error = caught.Message;
        }
        // An empty property name tells bindings that every property changed, after success or
        // failure alike.
        OnPropertyChanged(string.Empty);
    }
}
