using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace RALVALIA.Core.Updates;

/// <summary>The detached Ed25519 signature of an update feed, verified against keys shipped with the application.</summary>
public static class UpdateFeedSignature
{
    /// <summary>A feed's detached signature lives at <c>{URL}.sig</c>.</summary>
    public static Uri SignatureAddress(Uri feed) => new(feed.AbsoluteUri + ".sig");

    /// <summary>The raw 32-byte Ed25519 public keys this build trusts.</summary>
    internal static readonly byte[][] TrustedKeys =
    [
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"),
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"),
    ];

    /// <summary>Whether the signature's text is 64 bytes of base64url; surrounding white space and unpadded text are accepted.</summary>
    internal static bool TryDecode([NotNullWhen(true)] string? text, out byte[] signature)
    {
        signature = [];
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Base64Url throws FormatException on bad characters; that becomes false instead of an
        // exception.
        try { signature = Base64Url.DecodeFromChars(text.Trim()); }
        catch (FormatException) { return false; }
        // Text that decodes fine but to any length other than 64 bytes is still rejected.
        return signature.Length == Ed25519.SignatureSize;
    }

    private static bool IsSignedBy(byte[] key, byte[] data, byte[] signature)
    {
        // Length and all-zero checks run before Ed25519.Verify, so such keys are skipped rather
        // than passed to the verifier.
        return key.Length == Ed25519.PublicKeySize && !key.All(b => b == 0) && Ed25519.Verify(signature, 0, key, 0, data, 0, data.Length);
    }

    /// <summary>Whether the signature is 64 bytes, is valid text, and verifies these exact bytes under a trusted key.</summary>
    public static bool Verify(byte[] data, string? signature) => Verify(data, signature, TrustedKeys);

    /// <summary>Verification against explicit keys; a key that is not 32 raw bytes, or is all zeros, is skipped.</summary>
    public static bool Verify(byte[] data, string? signature, IReadOnlyList<byte[]> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        // Decoding happens once; the signature must verify under at least one key, and an empty
        // key list always answers false.
        return TryDecode(signature, out var bytes) && trustedKeys.Any(key => IsSignedBy(key, data, bytes));
    }
}
