/*
 * Checks an executable's Authenticode signature through the native WinTrust API and accepts it
 * only when verification succeeds and the signer certificate's simple name matches a fixed
 * publisher name. The file descriptor is marshalled into unmanaged memory and passed by pointer
 * inside the trust data. The code then walks the provider data to the first signer and that
 * signer's first certificate, copies its encoded bytes and loads them as a managed certificate. A
 * second WinVerifyTrust call in an inner finally releases the verification state, and the outer
 * finally frees the unmanaged descriptor.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RALVALIA.Infrastructure.Updates;

public static class AuthenticodeVerifier
{
    /// <summary>
    /// Managed mirrors of native structures; they are marshalled by position, so field order and
    /// field types must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallback;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificate
    {
        public uint Size;
        public nint Certificate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext
    {
        public uint EncodingType;
        public nint Encoded;
        public uint EncodedSize;
        public nint CertificateInfo;
        public nint Store;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint provider,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    public static bool IsTrustedRalvaliaSetup(string fileName)
    {
        var file = new TrustFile
        {
            Size = (uint)Marshal.SizeOf<TrustFile>(),
            FilePath = fileName
        };
        // TrustData holds the file descriptor only as a pointer, so the descriptor must live in
        // unmanaged memory for the duration of both calls.
        var fileNative = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(file, fileNative, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = 2,
                RevocationChecks = 1,
                UnionChoice = 1,
                File = fileNative,
                StateAction = 1,
                ProviderFlags = 0x00000080
            };
            const string actionRaw = "00AAC56B-CD44-11d0-8CC2-00C04FC295EE";
            var action = new Guid(actionRaw);
            try
            {
                // Any nonzero result means the signature did not verify, and the file is rejected
                // before any chain data is read.
                if (WinVerifyTrust(new nint(-1), ref action, ref data) != 0)
                    return false;

                var provider = WTHelperProvDataFromStateData(data.StateData);
                // Each lookup falls back to zero when the previous one found nothing, so a missing
                // provider or signer ends at the single null check below.
                var signer = provider == nint.Zero
                    ? nint.Zero
                    : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                var providerCertificate = signer == nint.Zero
                    ? nint.Zero
                    : WTHelperGetProvCertFromChain(signer, 0);
                if (providerCertificate == nint.Zero)
                    return false;

                var wrapper = Marshal.PtrToStructure<ProviderCertificate>(providerCertificate);
                if (wrapper.Certificate == nint.Zero)
                    return false;

                var context = Marshal.PtrToStructure<CertificateContext>(wrapper.Certificate);
                // The encoded length comes from native memory; a length of zero or above 1 MiB
                // (1,048,576 bytes) is rejected before the managed buffer is allocated.
                if (context.Encoded == nint.Zero || context.EncodedSize == 0 || context.EncodedSize > 1024 * 1024)
                    return false;

                var bytes = new byte[context.EncodedSize];
                Marshal.Copy(context.Encoded, bytes, 0, bytes.Length);
                using var certificate = X509CertificateLoader.LoadCertificate(bytes);
                // The comparison is ordinal, so a name that differs only in letter case fails.
                return string.Equals(
                    certificate.GetNameInfo(X509NameType.SimpleName, false),
                    "RALVALIA SIA",
                    StringComparison.Ordinal);
            }
            finally
            {
                // Runs after every return above, including the early false results, so the state
                // opened by the verify call is always closed.
                data.StateAction = 2;
                _ = WinVerifyTrust(new nint(-1), ref action, ref data);
            }
        }
        catch (CryptographicException)
        {
            // Bytes that fail to load as a certificate give false instead of an exception.
            return false;
        }
        finally
        {
            // DestroyStructure frees the string marshalled for FilePath and must run before
            // FreeHGlobal releases the block that holds the pointer to it.
            Marshal.DestroyStructure<TrustFile>(fileNative);
            Marshal.FreeHGlobal(fileNative);
        }
    }
}
