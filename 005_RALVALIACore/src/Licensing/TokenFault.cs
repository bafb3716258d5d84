/*
 * Why a token fails, with None, meaning no fault, as the default.
 */
namespace RALVALIA.Core.Licensing;

public enum TokenFault
{
    None,
    Malformed,
    UnknownSigner,
    OtherDevice,
}
