namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Aplica um <see cref="EditCommand"/> ao documento de slides.
/// </summary>
public sealed record EditApplyRequest
{
    /// <summary>
    /// Defaults to a new command, so it is null only if explicitly set.
    /// </summary>
    public EditCommand Command { get; set; } = new();
}
