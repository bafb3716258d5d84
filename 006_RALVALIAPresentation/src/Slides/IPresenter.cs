/*
 * Contract for running a slide show: it starts from a PresentRequest, reports its state, displays
 * and cues with change events, moves between slides, blanks the screen, moves the audience view
 * and handles an end request.
 */
using RALVALIA.Core;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public interface IPresenter
    {
        PresentState State { get; }
        event Action<PresentState> StateChanged;
        event Action<SlideEvent> SlideChanged;

        IReadOnlyList<PresentDisplay> Displays { get; }
        event Action DisplaysChanged;

        IReadOnlyList<PresentCueItem> Cues { get; }

        Task<bool> StartAsync(PresentRequest request,
                              CancellationToken cancellationToken = default);
        void Stop();
        void Next();
        void Previous();
        void First();
        void Last();
        void GoTo(int slideIndex);

        // B and W, like PowerPoint.
        void SetBlackout(bool on);
        void SetWhiteScreen(bool on);

        void MoveAudience(string displayId);

        void ShowCue(string cueId);
        void CloseCue();

        /// <summary>
        /// fromEscape tells whether the end was asked for with the Escape key.
        /// </summary>
        void RequestEnd(bool fromEscape);

        void ConfirmEnd();

        void CancelEnd();
    }
