// Stands in for the sample scripts the native engine holds (behind ralvalia_text_call): the stand-in's own
// short texts, as MockEngine holds its own, since a sample cannot be computed from any input.
namespace RALVALIA.TextStandIn;

internal static class Samples
{
    /// <summary>The first-read sample: a short script that shows the markup while it is read aloud.</summary>
    internal static readonly (string Title, string Content) FirstRead = ("First Read",
        "Good morning, and thank you for being here.\n\n" +
        "Read this at your own pace. The text moves as you speak, so there is no need to hurry. " +
        "Words marked for **emphasis** show bold. [A note like this one is not read aloud.]\n\n" +
        "When you reach the end, stop, take a breath, and look up.");

    /// <summary>The sample scripts, the first of them opened first.</summary>
    internal static readonly (string Title, string Content)[] Scripts =
    [
        ("Welcome Toast",
            "Friends, thank you for coming tonight.\n\n" +
            "A year ago this team was three people and an idea. [pause] Tonight it is **all of you**.\n\n" +
            "Please raise a glass to the year behind us, and to the one ahead."),
        ("Weekly Update",
            "# This week\n\n" +
            "We shipped the new sign-up flow on Tuesday, and it is holding up well.\n\n" +
            "# Next week\n\n" +
            "We start on the reports page. (look at the board) The first draft is due on Friday."),
    ];
}
