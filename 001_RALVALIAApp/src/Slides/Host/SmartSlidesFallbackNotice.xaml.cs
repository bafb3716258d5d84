using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Host;

/// <summary>Visible row naming why a retryable failure fell back to structural choices.</summary>
internal sealed partial class SmartSlidesFallbackNotice : UserControl
{
    /// <summary>
    /// The message is set once at construction; the InfoBar has no other source for its text.
    /// </summary>
    public SmartSlidesFallbackNotice(string message)
    {
        InitializeComponent();
        Note.Message = message;
    }
}
