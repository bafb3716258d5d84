using System.Collections.Generic;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The audience-facing window shown on a chosen display while the presenter keeps control.
/// </summary>
public interface IAudienceWindow
{
    IReadOnlyList<PresentDisplay> Displays { get; }
    event System.Action? DisplaysChanged;
    bool IsShown { get; }

    /// <summary>Fires when the person closes the audience window themselves.</summary>
    event System.Action? ClosedByUser;

    /// <summary>
    /// The display id is expected to come from Displays, which can change and raise
    /// DisplaysChanged.
    /// </summary>
    void Show(string displayId);
    void Hide();
    void Update(PresentState state);

    /// <summary>Takes keyboard input back to the presenter; does nothing by default.</summary>
    void ReclaimKeys() { }
}
