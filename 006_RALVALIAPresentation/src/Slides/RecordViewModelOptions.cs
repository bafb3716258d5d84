namespace RALVALIA.Presentation.Slides;

/// <summary>
/// What the record surface takes from its host: a clock, a way to post work back to the surface, and whether
/// the results wait for the person.
/// </summary>
public sealed record RecordViewModelOptions
{
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>
    /// By default, posted work runs inline on the calling thread.
    /// </summary>
    public Action<Action> Post { get; init; } = static action => action();

    public Func<bool> ResultsWaitForThePerson { get; init; } = static () => false;
}
