using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.Presentation;

namespace RALVALIA.App.Prompter;

/// <summary>How a window is born: a small panel needs one drawn frame before it is revealed.</summary>
internal static class WindowBirth
{
    public static T Tiny<T>(Func<T> create) where T : Window
    {
        var window = create();
        WindowReveal.SetHold(NativeWindow.Handle(window), RevealHold.FirstTick);
        return window;
    }
}
