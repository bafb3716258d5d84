/*
 * Three outcomes of reading a PDF; Opened is the zero default.
 */
namespace RALVALIA.Core.Library;

public enum PdfReadStatus
{
    Opened,
    Unreadable,
    Locked,
}
