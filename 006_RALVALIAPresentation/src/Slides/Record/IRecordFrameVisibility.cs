/*
 * Reports whether the latest recorded frame was drawn blacked out.
 */
namespace RALVALIA.Presentation.Slides.Record;

public interface IRecordFrameVisibility
{
    bool LastFrameBlackedOut { get; }
}
