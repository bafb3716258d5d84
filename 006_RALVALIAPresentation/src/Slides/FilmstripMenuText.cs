namespace RALVALIA.Presentation.Slides;

// The canvas and filmstrip menus word the same sheet-and-slide operations, so
// a person moving between them meets one vocabulary. Slide-only freedoms stay
// on the filmstrip, named the same way: Present from This Slide is the
// canvas's own construction.
public static class FilmstripMenuText
{
    public const string PresentFromThisSlide = "Present from This Slide";

    /// <summary>
    /// A count of zero or one gets the singular wording, so an empty set never reads "(0)".
    /// </summary>
    public static string Duplicate(int count) => count <= 1 ? "Duplicate Slide" : $"Duplicate Slides ({count})";

    public static string Delete(int count) => count <= 1 ? "Delete Slide" : $"Delete Slides ({count})";

    /// <summary>
    /// The single form says Hide where the batch says Skip; skips picks the hide wording, false the
    /// show wording.
    /// </summary>
    public static string Skip(bool skips, int count) => count <= 1
        ? (skips ? "Hide in Presentation" : "Show in Presentation")
        : $"{(skips ? "Skip" : "Show")} in Presentation ({count})";
}
