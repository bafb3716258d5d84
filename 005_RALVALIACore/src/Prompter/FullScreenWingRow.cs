/*
 * Two placements relative to the block; BesideTheBlock is the default.
 */
namespace RALVALIA.Core.Prompter;

public enum FullScreenWingRow
{
    BesideTheBlock,
    BelowTheBlock,
}
