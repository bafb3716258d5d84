/*
 * Host contract for model tiers: three read-only values, plus notes sent back on a step-down, a
 * switch to light, and take activity.
 */
namespace RALVALIA.Core.Reading;

public interface IModelTierHost
{
    string LightModelDirectory { get; }

    bool TakeRunsStandard { get; }

    bool StepDownAllowed { get; }

    void NoteRuntimeStepDown();

    void NoteSwitchedToLight();

    void NoteTakeActive(bool active);
}
