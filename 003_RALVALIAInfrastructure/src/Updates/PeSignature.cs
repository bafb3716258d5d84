/*
 * Opens the file read-only, parses its PE headers and checks the certificate table directory size.
 */
using System.Reflection.PortableExecutable;

namespace RALVALIA.Infrastructure.Updates;

/// <summary>
/// Reports whether a PE file carries a certificate table; null when the
/// file cannot be read.
/// </summary>
public static class PeSignature
{
    public static bool? CertificateTablePresent(string? fileName)
    {
        // A null or empty path gives null, the same answer as an unreadable file.
        if (string.IsNullOrEmpty(fileName))
            return null;

        try
        {
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var image = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var optional = image.PEHeaders.PEHeader;
            // An image with no PE optional header counts as having no certificate table.
            return optional is not null && optional.CertificateTableDirectory.Size > 0;
        }
        catch (BadImageFormatException)
        {
            // A file that opens but is not a valid PE image gives false, whereas access failures
            // give null.
            return false;
        }
        catch (Exception exception) when (exception is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
