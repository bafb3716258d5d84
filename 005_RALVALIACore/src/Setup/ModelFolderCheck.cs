using System.Security.Cryptography;

namespace RALVALIA.Core.Setup;

/// <summary>
/// A model folder's audit against its SHA256SUMS file. Every file that file lists
/// has to exist inside the folder and carry the SHA-256 checksum listed for it.
/// </summary>
public static class ModelFolderCheck
{
    /// <summary>
    /// The first problem found with the model folder, in SHA256SUMS's order. This is a
    /// missing or unreadable list, a malformed line, a path outside the folder, or a
    /// missing, unreadable or mismatching file. It is null when every listed file agrees.
    /// </summary>
    public static string? Problem(string folder, CancellationToken cancel = default)
    {
        string listPath = Path.Combine(folder, "SHA256SUMS");
        if (!File.Exists(listPath))
            return "the model folder has no SHA256SUMS file";
        string[] lines;
        try { lines = File.ReadAllLines(listPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "SHA256SUMS could not be read";
        }
        int files = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            cancel.ThrowIfCancellationRequested();
            string line = lines[i].Trim();
            // Blank lines are skipped but still counted, so reported line numbers match the file.
            if (line.Length == 0) continue;
            if (!TryParseLine(line, out string hash, out string rel))
                return "line " + (i + 1) + " of SHA256SUMS is not \"<sha-256>  <path>\"";
            // SHA256SUMS may use "/" while the safety check tests both separators; normalising to
            // "\" first makes messages show one form on every platform.
            rel = rel.Replace('/', '\\');
            // This runs before any file is touched, so a listed path can never make the check open
            // a file outside the folder.
            if (!IsSafeRelativePath(rel))
                return "SHA256SUMS names a path outside the model folder (" + rel + ")";
            // The stored form uses "\", so it is turned back into the platform separator before
            // the folder join; on Unix a literal "\" would otherwise be part of a file name.
            string full = Path.Combine(folder, rel.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(full))
                return "the file " + rel + " is missing";
            string actual;
            try
            {
                using FileStream fs = File.OpenRead(full);
                actual = Convert.ToHexStringLower(SHA256.HashData(fs));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "the file " + rel + " could not be read (" + ex.GetType().Name + ")";
            }
            if (actual != hash)
                return "the file " + rel + " has the wrong checksum";
            files++;
        }
        // A list with only blank lines passes every step, so an empty audit is reported rather
        // than treated as success.
        return files > 0 ? null : "SHA256SUMS lists no files";
    }

    /// <summary>
    /// Splits one SHA256SUMS line, "&lt;sha-256&gt;  &lt;path&gt;", into its checksum
    /// (lowercase) and its path; whether the line has that form. After the 64 hex
    /// digits and a space, further spaces and one "*" (binary mode flag) are skipped.
    /// </summary>
    public static bool TryParseLine(string line, out string hash, out string relativePath)
    {
        hash = "";
        relativePath = "";
        // 64 hex digits, one space and at least one path character make 66, the shortest valid
        // line.
        if (line.Length < 66) return false;
        string candidate = line[..64].ToLowerInvariant();
        // The digits were lowercased above, so the later comparison against
        // Convert.ToHexStringLower is exact.
        if (!candidate.All(Uri.IsHexDigit) || line[64] != ' ') return false;
        int at = 65;
        while (at < line.Length && line[at] == ' ') at++;
        if (at < line.Length && line[at] == '*') at++;
        if (at >= line.Length) return false;
        hash = candidate;
        relativePath = line[at..];
        return true;
    }

    /// <summary>
    /// Whether the path stays inside the folder: not empty, no drive or ":", no "..",
    /// and not rooted.
    /// </summary>
    public static bool IsSafeRelativePath(string path) =>
        path.Length > 0 &&
        !path.Contains(':') &&
        !path.Contains("..", StringComparison.Ordinal) &&
        path[0] != '\\' && path[0] != '/';
}
