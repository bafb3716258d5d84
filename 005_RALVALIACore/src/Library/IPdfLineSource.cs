/*
 * Reads raw PDF bytes synchronously into a PdfReadResult and takes a cancellation token.
 */
namespace RALVALIA.Core.Library;

public interface IPdfLineSource
{
    PdfReadResult Read(byte[] pdf, CancellationToken cancellationToken);
}
