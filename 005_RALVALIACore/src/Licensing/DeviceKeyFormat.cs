using System.Buffers.Binary;
using System.Buffers.Text;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// P-256 ECDH public-key conversions for device keys: the raw 72-byte key blob and the
/// 65-byte uncompressed point.
/// </summary>
public static class DeviceKeyFormat
{
    /// <summary>
    /// Key name and protocol number are identifiers shared with the other side, so changing either
    /// breaks devices whose keys were stored under the old values.
    /// </summary>
    public const string KeyName = "RALVALIA.DeviceKey.v1";
    public const int Protocol = 3;
    private const int PointLength = 65;
    private const int BlobLength = 72;
    /// <summary>
    /// The blob header is two little-endian uint32 values, this magic and the coordinate length 32,
    /// followed by X and Y of 32 bytes each: 4 + 4 + 64 = 72 bytes.
    /// </summary>
    private const uint EcdhPublicP256Magic = 827016005;

    /// <param name="blob">The raw 72-byte P-256 ECDH public key (ECKEY_PUBLIC_BLOB).</param>
    /// <returns>Its 65-byte uncompressed point (0x04 ‖ X ‖ Y).</returns>
    public static byte[] FromEccPublicBlob(ReadOnlySpan<byte> blob)
    {
        // Length, magic and coordinate size are all checked before copying, so a blob for another
        // curve or key type is rejected rather than read as P-256.
        if (blob.Length != BlobLength
            || BinaryPrimitives.ReadUInt32LittleEndian(blob) != EcdhPublicP256Magic
            || BinaryPrimitives.ReadUInt32LittleEndian(blob[4..]) != 32)
        {
            throw new FormatException("Not a P-256 ECDH public key blob.");
        }

        byte[] point = new byte[PointLength];
        point[0] = 4;
        // The 64 coordinate bytes after the 8-byte header land right after the 0x04 prefix,
        // filling the 65-byte point exactly.
        blob[8..].CopyTo(point.AsSpan(1));
        return point;
    }

    /// <param name="point">The 65-byte uncompressed point (0x04 ‖ X ‖ Y).</param>
    /// <returns>Its raw 72-byte P-256 ECDH public key blob (ECKEY_PUBLIC_BLOB).</returns>
    public static byte[] ToEccPublicBlob(ReadOnlySpan<byte> point)
    {
        // Only the uncompressed form is accepted. A compressed point begins with 0x02 or 0x03 and
        // is 33 bytes, which fails both tests.
        if (point.Length != PointLength || point[0] != 4)
        {
            throw new FormatException("Not an uncompressed P-256 point.");
        }

        byte[] blob = new byte[BlobLength];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, EcdhPublicP256Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), 32);
        // The coordinates are copied without the 0x04 prefix, 64 bytes after the 8-byte header.
        point[1..].CopyTo(blob.AsSpan(8));
        return blob;
    }

    /// <returns>The 65-byte uncompressed point, base64url - or null when the key has none.</returns>
    public static string? Field(IDeviceKey? key)
    {
        byte[]? point = key?.ExportPublicKey();
        // An exported key of the wrong size or form yields null rather than a malformed field.
        return point is not null && point.Length == PointLength && point[0] == 4
            ? Base64Url.EncodeToString(point)
            : null;
    }
}
