using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Infrastructure.Licensing;

/// <summary>
/// This device's P-256 identity, in the platform TPM when there is one, otherwise
/// in CNG's software provider. A key is only used once it has shown that it can
/// actually do the key agreement; a key that cannot is deleted and the next
/// provider is asked for a new one.
/// </summary>
public sealed partial class CngDeviceKey : IDeviceKey
{
    /// <summary>
    /// Windows' TPM-backed key storage provider; opening or creating in it fails on machines
    /// without a usable TPM.
    /// </summary>
    internal static readonly CngProvider PlatformProvider = new("Microsoft Platform Crypto Provider");

    private readonly Lazy<byte[]?> _publicKey;
    private readonly ILogger? _log;

    public CngDeviceKey(ILogger<CngDeviceKey>? log = null)
        : this("RALVALIA.DeviceKey.v1", [PlatformProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider], log)
    {
    }

    internal CngDeviceKey(string name, CngProvider[] providers, ILogger? log = null)
    {
        _log = log;
        // ExecutionAndPublication runs the open-or-create search once, even with several threads
        // asking at once.
        _publicKey = new Lazy<byte[]?>(() => OpenOrCreate(name, providers), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// A copy is handed out so callers cannot change the cached key.
    /// </summary>
    public byte[]? ExportPublicKey() => _publicKey.Value?.ToArray();

    private byte[]? OpenOrCreate(string name, CngProvider[] providers)
    {
        // Every provider is searched for an existing key before any is asked to make one, so a TPM
        // key made earlier is preferred over a new software key.
        foreach (var provider in providers)
        {
            var existing = TryOpen(name, provider);
            if (existing is not null && Adopt(existing, provider, "found") is { } used)
            {
                return used;
            }
        }
        foreach (var provider in providers)
        {
            var made = TryCreate(name, provider);
            if (made is not null && Adopt(made, provider, "made") is { } used)
            {
                return used;
            }
        }
        // Null here means neither provider yielded a key that passed Works.
        if (_log is not null)
        {
            LogNoKey(_log);
        }
        return null;
    }

    private byte[]? Adopt(CngKey key, CngProvider provider, string how)
    {
        try
        {
            if (Works(key))
            {
                var uncompressed = DeviceKeyFormat.FromEccPublicBlob(key.Export(CngKeyBlobFormat.EccPublicBlob));
                if (_log is not null)
                {
                    LogKey(_log, how, provider.Provider);
                }
                // Only the handle is released; the persisted key stays in the provider under its
                // name.
                key.Dispose();
                return uncompressed;
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Treated like a key that does not work.
        }
        if (_log is not null)
        {
            LogUnusable(_log, how, provider.Provider);
        }
        try
        {
            // A key that does not work is deleted so the next provider can make a
            // new one; if deleting fails, the handle is at least released.
            key.Delete();
        }
        catch (CryptographicException)
        {
            key.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Opens without prompting the user.
    /// </summary>
    private static CngKey? TryOpen(string name, CngProvider provider)
    {
        try
        {
            // Silent makes open fail instead of showing UI when the provider would need the user.
            return CngKey.Exists(name, provider, CngKeyOpenOptions.Silent)
                ? CngKey.Open(name, provider, CngKeyOpenOptions.Silent)
                : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static CngKey? TryCreate(string name, CngProvider provider)
    {
        try
        {
            return CngKey.Create(
                CngAlgorithm.ECDiffieHellmanP256,
                name,
                new CngKeyCreationParameters
                {
                    Provider = provider,
                    // The private key is not exportable.
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                });
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs an ECDH agreement against a fresh ephemeral key: once through the CNG key
    /// with an HMAC-SHA256 derivation, once in managed code against the key's exported
    /// public point, and compares the two results.
    /// </summary>
    internal static bool Works(CngKey key)
    {
        try
        {
            using var ours = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var parameters = ours.ExportParameters(false);
            // Uncompressed point: 0x04 || X || Y.
            var q = parameters.Q;
            // 65 bytes is one prefix byte plus 32-byte X and 32-byte Y on P-256.
            var public65 = new byte[65];
            public65[0] = 4;
            q.X!.CopyTo(public65, 1);
            q.Y!.CopyTo(public65, 33);
            // The ephemeral public key is imported into the device key's own provider so the CNG
            // agreement runs there.
            using var theirs = CngKey.Import(
                DeviceKeyFormat.ToEccPublicBlob(public65),
                CngKeyBlobFormat.EccPublicBlob,
                key.Provider);

            // A random 32-byte HMAC key means each check compares a new value.
            var nonce = RandomNumberGenerator.GetBytes(32);
            byte[] asDelivered;
            using (var lower = new ECDiffieHellmanCng(key))
            {
                lower.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hmac;
                lower.HashAlgorithm = CngAlgorithm.Sha256;
                lower.HmacKey = nonce;
                asDelivered = lower.DeriveKeyMaterial(theirs);
            }
            // The managed side uses the point as exported from the key, so a wrong export fails
            // the check too.
            var wire = DeviceKeyFormat.FromEccPublicBlob(
                key.Export(CngKeyBlobFormat.EccPublicBlob));
            using (var server = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new()
                {
                    X = wire[1..33],
                    Y = wire[33..],
                },
            }))
            {
                var raw = ours.DeriveRawSecretAgreement(server.PublicKey);
                // HMAC-SHA256 keyed with the nonce over the raw shared secret should equal what
                // CNG derived with the HMAC function.
                var expected = HMACSHA256.HashData(nonce, raw);
                CryptographicOperations.ZeroMemory(raw);
                // HMAC-SHA256 output is 32 bytes; any other length means CNG derived something
                // else.
                return asDelivered.Length == 32
                    && CryptographicOperations.FixedTimeEquals(asDelivered, expected);
            }
        }
        catch (Exception exception) when (exception is
            CryptographicException or ArgumentException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Device key {How} in {Provider}")]
    private static partial void LogKey(ILogger logger, string how, string provider);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device key {How} in {Provider} does not work here; deleted")]
    private static partial void LogUnusable(ILogger logger, string how, string provider);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No device key: licence requests stay on protocol 1 (the model's key cannot arrive)")]
    private static partial void LogNoKey(ILogger logger);
}
