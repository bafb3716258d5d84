/*
 * Three idle-model states; NeedsPro is the zero default.
 */
namespace RALVALIA.Core.Reading;

public enum IdleModelsKind
{
    NeedsPro,
    NotSetUp,
    SetUpFailed,
}
