/*
 * Loads and saves ShareChoices through an interface with two stores: one kept in memory and one
 * backed by a JSON file. The in-memory store counts its saves. The file store turns read and write
 * failures into the defaults or into a skipped save, so neither call surfaces I/O errors to its
 * caller.
 */
using System.IO;

namespace RALVALIA.Presentation.Slides.Share;

public interface IShareChoicesStore
{
    ShareChoices Load();
    void Save(ShareChoices choices);
}

public sealed class MemoryShareChoicesStore(ShareChoices? initial = null) : IShareChoicesStore
{
    /// <summary>
    /// Starts from the given choices, or from the defaults when none are given.
    /// </summary>
    private ShareChoices _value = initial ?? ShareChoices.Fresh;
    /// <summary>
    /// Counts every Save call, including calls that pass the choices already held.
    /// </summary>
    public int Saves { get; private set; }
    public ShareChoices Load() => _value;
    public void Save(ShareChoices choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        _value = choices;
        Saves++;
    }
}

public sealed class FileShareChoicesStore(string path) : IShareChoicesStore
{
    public ShareChoices Load()
    {
        // A missing file raises FileNotFoundException, which is an IOException, so a first run
        // gets Fresh. Unreadable content is handled inside Parse.
        try
        {
            return ShareChoices.Parse(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            return ShareChoices.Fresh;
        }
    }

    public void Save(ShareChoices choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        try
        {
            // Writes the full text to a sibling ".tmp" file and then moves it over the target, so
            // the target file is replaced in one step rather than rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, choices.ToJson());
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
        }
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RALVALIA", "Slides", "share-choices.json");
}
