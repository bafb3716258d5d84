/*
 * Three results; PassThrough is the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum FarTabResult
{
    PassThrough,
    Consumed,
    Click,
}
