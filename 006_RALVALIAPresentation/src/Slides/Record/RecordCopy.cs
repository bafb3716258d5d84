/*
 * Passes the title, message and notice text for record problems and notes through to RecordCopy.
 * Announcement text is returned unchanged.
 */
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Presentation.Slides.Record;

public static class RecordSurfaceCopy
{
    public static string Title(RecordProblem problem) => RecordCopy.Title(problem);

    public static string Message(RecordProblem problem) => RecordCopy.Message(problem);

    public static string NoticeText(RecordProblem problem) => RecordCopy.NoticeText(problem);

    public static string Message(RecordNote note) => RecordCopy.Message(note);

    public static string AnnouncementText(string text)
    {
        // Null throws; any other string comes back as given.
        ArgumentNullException.ThrowIfNull(text);
        return text;
    }
}
