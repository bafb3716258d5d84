using System.Security.Cryptography;
using System.Text;
using RALVALIA.Core.Updates;

namespace RALVALIA.Infrastructure.Updates;

/// <summary>
/// Reads the signed update feed, downloads the setup it names, and checks the downloaded setup:
/// its SHA-256, its Ed25519 signature and, when this app is itself signed, its Authenticode signer.
/// </summary>
public sealed class UpdateClient(HttpClient? http, bool allowLoopback) : IDisposable
{
    private readonly HttpClient _http = http ?? new HttpClient();

    /// <summary>The feed, once its detached signature verifies under a trusted key.</summary>
    public async Task<UpdateManifest> ReadFeedAsync(Uri feed, CancellationToken cancellationToken)
    {
        var data = await _http.GetByteArrayAsync(feed, cancellationToken).ConfigureAwait(false);
        var signature = await _http.GetStringAsync(UpdateFeedSignature.SignatureAddress(feed), cancellationToken).ConfigureAwait(false);
        if (!SignedByTrustedKey(data, signature))
            throw new CryptographicException("The update feed is not signed by RALVALIA.");
        return UpdateManifest.Parse(Encoding.UTF8.GetString(data), allowLoopback);
    }

    /// <summary>Downloads the setup into the folder beside a partial file, moved into place when complete.</summary>
    public async Task<string> DownloadAsync(UpdateManifest update, string folder, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{UpdateDownloads.Prefix}{update.Release}.exe");
        var partial = path + UpdateDownloads.PartialSuffix;
        using (var response = await _http.GetAsync(update.SetupUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(partial);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }
        File.Move(partial, path, overwrite: true);
        return path;
    }

    /// <summary>Throws <see cref="CryptographicException"/> unless the setup is the one the feed describes and RALVALIA signed it.</summary>
    public static async Task VerifyAsync(string setup, UpdateManifest update, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(setup, cancellationToken).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(update.Sha256)))
            throw new CryptographicException("The downloaded setup does not match the update's checksum.");
        if (!SignedByTrustedKey(bytes, update.SetupSignature))
            throw new CryptographicException("The downloaded setup is not signed by RALVALIA.");
        // An unsigned development build cannot ask for more than it carries itself.
        if (UpdateChannel.RunningAppSigned && !UpdateChannel.AllowUnsigned && !AuthenticodeVerifier.IsTrustedRalvaliaSetup(setup))
            throw new CryptographicException("The downloaded setup's Authenticode signature is not RALVALIA's.");
    }

    public void Dispose() => _http.Dispose();

    private static bool SignedByTrustedKey(byte[] data, string? signature) =>
        UpdateFeedSignature.Verify(data, signature) || UpdateFeedSignature.Verify(data, signature, UpdateChannel.InternalUpdateKeys);
}
