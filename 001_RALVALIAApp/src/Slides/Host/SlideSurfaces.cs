using Microsoft.UI.Xaml;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides;

/// <summary>A visual that shows one slide's display list, with its live effects.</summary>
public interface ISlideSurface
{
    UIElement Element { get; }
    void Show(DisplayList? list, string title);
    void SetLive(LivePresentationSnapshot? live, bool reduceMotion, bool pending);
}

/// <summary>Makes the slide surfaces of the presenting and recording windows.</summary>
public interface ISlideSurfaceFactory
{
    ISlideSurface Create();
}

/// <summary>A view that lends its renderer to the slide previews inside it.</summary>
internal interface ISlidesPreviewOwner
{
    SlideRenderer? Renderer { get; }
}
