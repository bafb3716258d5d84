using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>One remembered but unrehearsed form of the Home prompt.</summary>
public sealed record HomeTalkDraft(string Talk, string Look);

/// <summary>The remembered, not-yet-prepared talk that <see cref="RecentDecks"/> does not keep.</summary>
/// <remarks>
/// At most one draft exists. The document is small and replaced in full.
/// </remarks>
public sealed class HomeTalkDraftStore
{
    internal const string DraftFileName = "home-talk-draft.json";

    private readonly string _folder;
    private readonly string _draftPath;
    private readonly object _gate = new();

    public HomeTalkDraftStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
        // The path is fixed at construction; the folder itself may not exist until the first save.
        _draftPath = Path.Combine(folder, DraftFileName);
    }

    public static string DefaultFolder => RecentDecks.DefaultFolder;

    /// <summary>The remembered draft. <c>null</c> is no draft, including after a read failure.</summary>
    public HomeTalkDraft? Load()
    {
        lock (_gate)
        {
            try
            {
                using var stream = File.OpenRead(_draftPath);
                var draft = JsonSerializer.Deserialize(stream, HomeTalkDraftJson.Default.HomeTalkDraft);
                // Whitespace never becomes a draft. The Look reference is not validated here.
                return string.IsNullOrWhiteSpace(draft?.Talk) ? null : draft;
            }
            catch (Exception exception) when (exception is IOException
                                                 or UnauthorizedAccessException
                                                 or JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Replaces the draft with exactly <paramref name="talk"/> and the named recipe. The draft is
    /// written to a uniquely named temporary file and moved over the committed one, so a failure
    /// leaves the previous draft and no temporary file behind.
    /// </summary>
    public bool Save(string talk, string look)
    {
        ArgumentNullException.ThrowIfNull(talk);
        if (string.IsNullOrWhiteSpace(talk))
            return Clear(); // nothing worth remembering is not a stored draft

        lock (_gate)
        {
            // A unique name per save means two stores on the same folder never write into the same
            // temporary file.
            var temporary = _draftPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(_folder);
                // CreateNew fails rather than reuse any file that happens to hold the generated
                // name.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, new HomeTalkDraft(talk, look),
                        HomeTalkDraftJson.Default.HomeTalkDraft);
                    // Flushing to disk before the move means the committed file never points at
                    // contents still in the OS cache.
                    stream.Flush(flushToDisk: true);
                }
                // The replace is a single move, so a reader sees either the old draft or the new
                // one, never a half-written file.
                File.Move(temporary, _draftPath, overwrite: true);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            finally
            {
                // After a successful move the temporary name no longer exists, and deleting a
                // missing file does not throw, so this is harmless on success.
                DeleteTemporaryQuietly(temporary);
            }
        }
    }

    /// <summary>Removes the draft; an absent draft is already cleared.</summary>
    public bool Clear()
    {
        lock (_gate)
        {
            try
            {
                // File.Delete does not throw when the file is absent, so an already cleared draft
                // returns true here.
                File.Delete(_draftPath);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <remarks>A leaked, never-promoted candidate under its own distinctive name is inert.</remarks>
    private static void DeleteTemporaryQuietly(string temporary)
    {
        try
        {
            File.Delete(temporary);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
