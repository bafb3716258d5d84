/*
 * Two stage themes; Night is the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum StageTheme
{
    Night,
    Paper,
}
