using System.Threading;
using System.Threading.Tasks;

namespace RALVALIA.Presentation.Slides;

public interface ISlideSyncHost
{
    /// <summary>
    /// Check voice access with CheckVoiceAccessAsync before calling this.
    /// </summary>
    Task<bool> AttachAsync(string talk, string planJson, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether voice control may be used before <see cref="AttachAsync"/>.
    /// Returns the refusal to show, or null when attaching may proceed.
    /// </summary>
    Task<SlideVoiceRefusal?> CheckVoiceAccessAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a JSON command to the attached voice control and returns whether it was accepted.
    /// </summary>
    bool Command(string commandJson);

    void Detach();

    event System.Action<string>? JsonEvent;

    /// <summary>Shows the private prompter. Returns false when it cannot be shown;
    /// <paramref name="closed"/> runs when the person closes it.</summary>
    bool ShowPrompter(System.Action closed) => false;

    /// <summary>True when the prompter can be shown.</summary>
    bool CanShowPrompter => false;

    /// <summary>Releases whatever holds the take. False when there is nothing to release.</summary>
    bool ReleaseTake() => false;

    /// <summary>The current hearing state.</summary>
    SlideHearing Hearing => SlideHearing.Hearing;

    /// <summary>Fires when <see cref="Hearing"/> changes.</summary>
    event System.Action? HearingChanged { add { } remove { } }

    /// <summary>The current refusal, or null when voice control is not refused.</summary>
    SlideVoiceRefusal? Refusal => null;

    /// <summary>Fires when resuming voice control was refused.</summary>
    event System.Action? ResumeRefused { add { } remove { } }
}

public sealed record SlideVoiceRefusal(string Title, string Line, bool OffersLicenseSettings = false);
