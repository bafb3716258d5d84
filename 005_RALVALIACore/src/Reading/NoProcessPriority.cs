namespace RALVALIA.Core.Reading;

/// <summary>
/// A priority that does nothing: neither raises nor restores the host's process priority.
/// </summary>
public sealed class NoProcessPriority : IProcessPriority
{
    /// <summary>
    /// One shared instance serves everywhere, since the class holds no state.
    /// </summary>
    public static NoProcessPriority Instance { get; } = new();
    public void Raise() { }
    public void Restore() { }
}
