using System.IO;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// The toast copy for exported files, and the small fact behind the title: the name of the folder
/// the file was saved to, as in "saved to Decks".
public static class SlidesExportResult
{
    public static string FolderName(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string? folder;
        // Full path first, so a relative path still has a folder; the path as given when it
        // can't be resolved.
        try
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Falls back to the path as given, so a path that cannot be made full still yields a
            // folder when it has one.
            folder = Path.GetDirectoryName(path);
        }

        // A bare root such as "C:\" has no parent folder, so the root itself names where the file
        // went; a path with neither returns unchanged.
        if (string.IsNullOrEmpty(folder))
        {
            var root = Path.GetPathRoot(path);
            return root is { Length: > 0 } ? root : path;
        }

        // Separators are trimmed first, since a folder ending in one would give an empty file
        // name.
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A folder that is only separators leaves an empty name, so the folder text is used as is.
        return name.Length > 0 ? name : folder;
    }

    /// "PDF saved to Decks" / "PowerPoint file saved to Decks".
    public static string Title(SlidesExportFormat format, string path) =>
        What(format) + " saved to " + FolderName(path);

    /// The default action's label: it opens the file itself.
    public static string OpenLabel(SlidesExportFormat format) =>
        format == SlidesExportFormat.Pdf ? "Open PDF" : "Open";

    /// One exported file's toast: "Show in folder" and "Open PDF"/"Open", the open action the
    /// default. The caller supplies the notes.
    public static ResultToast For(SlidesExportFormat format, string path, IReadOnlyList<string> notes,
        Action open, Action reveal)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(reveal);
        var openLabel = OpenLabel(format);
        // The spoken value is the file name alone, while the title names only its folder.
        return new ResultToast(Title(format, path), Path.GetFileName(path), notes,
        [
            new ResultToastAction(ResultToastCopy.RevealLabel, "Export: " + ResultToastCopy.RevealLabel, false, reveal),
            new ResultToastAction(openLabel, "Export: " + openLabel, true, open),
        ], CanDismiss: true, FileTag: format == SlidesExportFormat.Pdf ? "PDF" : "PPTX");
    }

    private static string What(SlidesExportFormat format) =>
        format == SlidesExportFormat.Pdf ? "PDF" : "PowerPoint file";
}
