namespace RALVALIA.Core.Reading;

/// <summary>The native engine's status codes an <see cref="RALVALIA.Engine.EngineException"/> carries.</summary>
public static class EngineStatus
{
    /// <summary>The engine's own internal failure.</summary>
    public const int Internal = -7;
}
