/*
 * BandClick is the single member, so it is also the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum FarTapRoute
{
    BandClick,
}
