/*
 * Exports the device's public key as a byte array.
 */
namespace RALVALIA.Core.Licensing;

public interface IDeviceKey
{
    byte[] ExportPublicKey();
}
