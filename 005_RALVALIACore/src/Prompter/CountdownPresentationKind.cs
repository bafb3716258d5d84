/*
 * Three ways to present the countdown; Counting is the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum CountdownPresentationKind
{
    Counting,
    Preparing,
    Finished,
}
