using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesPromptViewModel
{
    /// <summary>
    /// Writes the cue to its slide: a new cue is added at the anchor, an existing one is replaced.
    /// True once the cue is saved; the dialog stays open otherwise.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        if (!CanSave)
            return false;
        _saving = true;
        _error = null;
        NotifyState();
        try
        {
            _saved = await _editor.ApplyCanvasEditAsync(_slideId, new EditCommand
            {
                Op = _cueId is null ? "cue.add" : "cue.set",
                SlideId = _slideId,
                Id = _cueId,
                Caret = _caret,
                Kind = Kind,
                Title = Title.Trim(),
                Approved = _approved,
                ImageAssetId = _imageAssetId,
                Choices = IsPoll ? TrimmedAnswers() : null,
            });
        }
        catch (Exception caught) when (caught is SlidesException or IOException or UnauthorizedAccessException)
        {
            _error = caught.Message;
        }
        finally
        {
            _saving = false;
            NotifyState();
        }
        return _saved;
    }
}
