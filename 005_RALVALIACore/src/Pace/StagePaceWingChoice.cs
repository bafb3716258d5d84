/*
 * Three choices; None is the zero default.
 */
namespace RALVALIA.Core.Pace;

public enum StagePaceWingChoice
{
    None,
    KitM9,
    Legacy,
}
