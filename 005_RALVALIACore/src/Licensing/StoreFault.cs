/*
 * Store faults of none, unavailable or corrupt; None is zero.
 */
namespace RALVALIA.Core.Licensing;

public enum StoreFault
{
    None,
    Unavailable,
    Corrupt,
}
