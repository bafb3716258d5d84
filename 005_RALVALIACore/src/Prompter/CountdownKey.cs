/*
 * Two named keys, Space and Escape, plus Other as the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum CountdownKey
{
    Other,
    Space,
    Escape,
}
