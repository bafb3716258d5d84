/*
 * Declares the ways a show can be presented, what an end request leads to, the keys the show
 * window maps and why a quick deck action stops.
 */
using RALVALIA.Core;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public enum PresentRoute
    {
        VideoCall,
        Projector,
        Record,
        OneScreen,
    }

    public enum PresentEndAction
    {
        ArmEscape,
        Confirm,
        End,
        KeepConfirmation,
    }

    public enum PresentKey
    {
        Other,
        Left,
        Right,
        Up,
        Down,
        PageUp,
        PageDown,
        Home,
        End,
        Space,
        Enter,
        Escape,
        B,
        Period,
        W,
        V,
        C,
        Question,
        Digit,
        // The names the window's key map uses.
        None = Other,
        Proceed = Right,
        BlackScreen = B,
        WhiteScreen = W,
        Voice = V,
        Captions = C,
        Help = Question,
        Number = Digit,
    }

    public enum QuickDeckStop
    {
        None,
        ScriptChanged,
        OperationRunning,
        PresentationChanged,
        PresentationClosed,
        NotLinked,
        CurrentOperation = OperationRunning,
        NeedsOpenPresentation = PresentationClosed,
    }
