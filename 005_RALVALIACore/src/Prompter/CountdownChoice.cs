/*
 * Each member's numeric value matches its name, so a cast gives 0, 3, 5 or 10.
 */
namespace RALVALIA.Core.Prompter;

public enum CountdownChoice
{
    Off = 0,
    Three = 3,
    Five = 5,
    Ten = 10,
}
