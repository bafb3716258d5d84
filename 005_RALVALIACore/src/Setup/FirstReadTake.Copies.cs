namespace RALVALIA.Core.Setup;

/// <summary>
/// Starts the welcome's first-read takes, so the whole path can be driven and observed from a
/// test rather than existing only behind a window.
/// </summary>
public interface IFirstReadTakeHost
{
    /// <summary>Starts the calm test run with the invented sample, previewed through the one
    /// prompter and lit, moved and held through a real reading session.</summary>
    /// <param name="request">The script and this sitting's invented title.</param>
    Task<FirstReadBegin> BeginAsync(FirstReadTakeRequest request);
}

/// <summary>One finished first-read take, in the words its ending was.</summary>
public enum FirstReadTakeEnd
{
    /// <summary>The whole sample turned, up to its last word.</summary>
    Completed,

    /// <summary>Closed before the end.</summary>
    Stopped,

    /// <summary>The microphone went away mid-take.</summary>
    InputLost,

    /// <summary>The engine failed.</summary>
    Failed,
}
