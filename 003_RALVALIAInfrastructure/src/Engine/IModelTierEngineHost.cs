using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// The model-tier engine host: the current engine, the warm-up state with
/// its change notification, the standard model directory, and the explicit
/// Try-again action.
/// </summary>
public interface IModelTierEngineHost
{
    /// <summary>The engine to render with.</summary>
    Task<IEngine> Engine { get; }

    /// <summary>The current warm-up state.</summary>
    WarmUpState WarmState { get; }

    /// <summary>Raised after the warm-up state changes.</summary>
    event Action? WarmStateChanged;

    /// <summary>The standard model-set directory.</summary>
    string StandardModelDirectory { get; }

    /// <summary>An alternative model-set directory; <c>null</c> restores the standard one.</summary>
    Func<string?>? ModelDirectoryOverride { get; set; }

    /// <summary>Whether loading has started.</summary>
    bool LoadStarted { get; }

    /// <summary>Whether the engine load has failed and can be retried.</summary>
    bool LoadFailed { get; }

    /// <summary>The explicit Try-again action; returns whether it reset a failed host.</summary>
    bool TryAgain();
}
