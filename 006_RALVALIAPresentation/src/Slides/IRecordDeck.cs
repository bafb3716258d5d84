using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The deck as Record uses it.
/// </summary>
public interface IRecordDeck
{
    /// <summary>
    /// Callers should check this before asking for a record plan.
    /// </summary>
    bool CanRecord { get; }

    /// <summary>Null until a deck is open.</summary>
    string? DeckTitle { get; }

    /// <summary>
    /// The selected microphone, or null for the system default.
    /// </summary>
    string? MicrophoneId => null;

    /// <summary>Where Record takes the slide pixels from.</summary>
    IRecordFrameSource? FrameSource { get; }

    /// <summary>The presentation plan of the open deck.</summary>
    Task<PresentPlan> GetPresentPlanAsync(CancellationToken cancellationToken = default);

    /// <summary>The recording plan of the open deck at the requested size.</summary>
    Task<RecordPlan?> GetRecordPlanAsync(int width, int height, CancellationToken cancellationToken = default);
}
