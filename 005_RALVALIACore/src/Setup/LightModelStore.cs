using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RALVALIA.Core.Setup;

/// <summary>
/// Where the optional <b>light</b> model lives, and how to get it: a
/// smaller model, fetched <b>once, in the background</b> and never behind a
/// blocking screen.
/// </summary>
/// <remarks>
/// Fetch-or-<i>skip</i>: a missing mirror or a dropped link is reported as
/// an unavailability the caller can describe, never a crash. The fetch
/// downloads and extracts beside the model and only <i>then</i> replaces the
/// model's folder, so a connection lost at seventy per cent leaves the old
/// model intact.
/// </remarks>
public sealed class LightModelStore
{
    /// <summary>The light model's directory under the data root.</summary>
    public const string FolderName = "model-int8";

    /// <summary>The record of which model set the folder holds.</summary>
    public const string PackageFileName = "model-int8.package";

    private readonly string _dataFolder;

    /// <summary>A store at <paramref name="dataFolder"/>, fetching from <paramref name="source"/>.</summary>
    public LightModelStore(string dataFolder, LightModelSource source)
    {
        _dataFolder = dataFolder;
        Folder = Path.Combine(dataFolder, FolderName);
        Source = source;
    }

    /// <summary>The folder the model set lives in.</summary>
    public string Folder { get; }

    /// <summary>Where the model set comes from.</summary>
    public LightModelSource Source { get; }

    /// <summary>The record of the model set the folder holds.</summary>
    private string PackageFile => Path.Combine(_dataFolder, PackageFileName);

    /// <summary>
    /// Whether the model set is in place — the folder there, and its record
    /// naming <i>this</i> source's hash.
    /// </summary>
    public bool LooksPresent()
    {
        LightModelSource source = Source;
        if (source == null || !source.IsValid || !Directory.Exists(Folder) || !File.Exists(PackageFile))
            return false;
        try
        {
            return string.Equals(File.ReadAllText(PackageFile).Trim(), source.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Confirms the model is there <b>and</b> intact, so the setup gate only
    /// ever passes a model that will read.
    /// </summary>
    public bool Verify(CancellationToken cancel = default)
        => LooksPresent() && ModelFolderCheck.Problem(Folder, cancel) == null;

    /// <summary>
    /// Fetches the model — resuming a partial download where the server
    /// offers ranges — proves its checksum, and installs it.
    /// </summary>
    /// <remarks>
    /// Cancellation is honoured and leaves a resumable partial file behind;
    /// every other failure (no connection, a refused file, the wrong digest)
    /// comes back as an unavailability the gate can describe, never a crash.
    /// </remarks>
    public async Task<LightModelFetch> FetchAsync(HttpClient http, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        LightModelSource wanted = Source;
        if (wanted == null || !wanted.IsValid)
            return new LightModelFetch(false, "this build names no light model");
        if (Verify(cancel))
            return new LightModelFetch(true, null);

        string downloads = Path.Combine(_dataFolder, "downloads");
        // The partial file's name carries the expected digest, so a resumed download only ever
        // appends to bytes fetched for the same archive; a new source hash starts a fresh file.
        string partial = Path.Combine(downloads, "model-int8-" + wanted.Sha256.ToLowerInvariant() + ".zip.part");
        try
        {
            Directory.CreateDirectory(downloads);
            string error = await DownloadAsync(http, wanted, partial, cancel).ConfigureAwait(false);
            if (error != null)
                return new LightModelFetch(false, error);

            // A failed hash deletes the partial file, since resuming onto bytes that produced the
            // wrong digest would only reproduce it.
            if (!HashMatches(partial, wanted.Sha256))
            {
                File.Delete(partial);
                return new LightModelFetch(false, "the light model's download did not match its checksum");
            }

            // Staging sits beside the model under the data root, so the final move is a rename on
            // the same volume; the random suffix keeps a leftover stage from an earlier run from
            // colliding.
            string stage = Path.Combine(_dataFolder, "model-int8.staging-" + Guid.NewGuid().ToString("N")[..8]);
            ZipFile.ExtractToDirectory(partial, stage);
            // The archive holds the model folder itself, or its contents flat;
            // either passes.
            string from = File.Exists(Path.Combine(stage, "SHA256SUMS")) ? stage
                : File.Exists(Path.Combine(stage, "model", "SHA256SUMS")) ? Path.Combine(stage, "model")
                : null;
            if (from == null)
            {
                Directory.Delete(stage, true);
                return new LightModelFetch(false, "the archive holds no model folder with a SHA256SUMS file");
            }
            string problem = ModelFolderCheck.Problem(from, cancel);
            if (problem != null)
            {
                Directory.Delete(stage, true);
                return new LightModelFetch(false, "the light model did not check out: " + problem);
            }

            // The record goes before the folder, so a crash between the deletes and the final
            // write leaves no record and LooksPresent reports the model missing rather than naming
            // a half-installed folder.
            if (File.Exists(PackageFile))
                File.Delete(PackageFile);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            // Antivirus real-time scanning can hold a freshly extracted folder
            // for a moment, and a rename across that hold fails; so the rename
            // is retried across the settle.
            await MoveWithRetriesAsync(from, Folder, cancel).ConfigureAwait(false);
            // When the archive held a nested model folder only that subfolder moved, so the stage
            // itself is still there to remove; when the stage was moved whole, it no longer
            // exists.
            if (Directory.Exists(stage))
                Directory.Delete(stage, true);
            // The record is written last and lower-cased, the same digest the partial name uses;
            // LooksPresent compares it case-insensitively.
            File.WriteAllText(PackageFile, wanted.Sha256.ToLowerInvariant());
            File.Delete(partial);
            return new LightModelFetch(true, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, not turned into an unavailability, and the partial file is
            // left untouched for a later resume.
            throw; // the partial file stays for the next run
        }
        catch (Exception inner) when (inner is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException)
        {
            return new LightModelFetch(false, "the light model could not be fetched (" + inner.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Downloads the archive to <paramref name="partial"/>, resuming where a
    /// previous attempt stopped, and reporting a refused request as a
    /// message rather than an exception — a 200 where a 206 was asked for
    /// (the server ignoring the range) restarts the file instead of splicing.
    /// </summary>
    private static async Task<string> DownloadAsync(HttpClient http, LightModelSource source, string partial, CancellationToken cancel)
    {
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        using HttpRequestMessage request = new(HttpMethod.Get, source.Url);
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        // A 416 on a ranged request means the file already holds at least the whole body; the
        // download is treated as done and the hash check decides.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
            return null; // already whole — the hash check decides
        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
            return "the light model's server answered " + (int)response.StatusCode;
        // Appending only when the server answered 206 to a range; a 200 restarts the file with
        // Create, so a server that ignores ranges never splices a full body onto old bytes.
        bool append = response.StatusCode == HttpStatusCode.PartialContent && have > 0;
        await using Stream body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        await using FileStream file = new(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        await body.CopyToAsync(file, 65536, cancel).ConfigureAwait(false);
        return null;
    }

    /// <summary>Whether a file's SHA-256 equals the digest the source names.</summary>
    private static bool HashMatches(string file, string sha256)
    {
        using FileStream source = File.OpenRead(file);
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(source)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves <paramref name="from"/> onto <paramref name="to"/>, retrying the
    /// transient failures — antivirus briefly holding a just-extracted folder
    /// — across the settle. A destination that already exists fails the
    /// whole move, never merges, so a slow rename is retried clean rather
    /// than resumed.
    /// </summary>
    private static async Task MoveWithRetriesAsync(string from, string to, CancellationToken cancel)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                // Directory.Move fails when the destination exists rather than merging, so each
                // retry starts from the same clean state.
                Directory.Move(from, to);
                break;
            }
            catch (IOException) when (attempt < 9)
            {
                await Task.Delay(500, cancel).ConfigureAwait(false);
            }
            attempt++;
        }
    }
}
