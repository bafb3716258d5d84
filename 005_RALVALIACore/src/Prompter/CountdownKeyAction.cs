/*
 * What to do with a key: pass it through, swallow it, or cancel.
 */
namespace RALVALIA.Core.Prompter;

public enum CountdownKeyAction
{
    PassThrough,
    Swallow,
    Cancel,
}
