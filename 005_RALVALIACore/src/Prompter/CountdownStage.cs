/*
 * Unlike CountdownPresentationKind, this has an Idle stage and no Finished stage.
 */
namespace RALVALIA.Core.Prompter;

public enum CountdownStage
{
    Idle,
    Counting,
    Preparing,
}
