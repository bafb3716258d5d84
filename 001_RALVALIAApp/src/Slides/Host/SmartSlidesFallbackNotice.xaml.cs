using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Slides.Smart;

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

    /// <summary>What the person is told for the first noteworthy reason Smart slides were not used.</summary>
    public static string MessageFor(SmartSlidesFallback reason) => reason switch
    {
        SmartSlidesFallback.MissingLicense => "Smart slides need your RALVALIA licence, so Quick slides made these slides on this PC.",
        SmartSlidesFallback.PlanNotIncluded => "Your plan does not include Smart slides, so Quick slides made these slides on this PC.",
        SmartSlidesFallback.LimitReached => "You have used today’s Smart slides, so Quick slides made these slides on this PC.",
        SmartSlidesFallback.MonthlyLimitReached => "You have used this month’s Smart slides, so Quick slides made these slides on this PC.",
        SmartSlidesFallback.UpdateNeeded => "Update RALVALIA to use Smart slides again. Quick slides made these slides on this PC.",
        SmartSlidesFallback.Offline => "You are offline, so Quick slides made these slides on this PC.",
        SmartSlidesFallback.RetryAfter => "Smart slides are busy just now, so Quick slides made these slides on this PC. Try again in a few minutes.",
        SmartSlidesFallback.TimedOut => "Smart slides took too long, so Quick slides made some of these slides on this PC.",
        SmartSlidesFallback.InvalidOutput => "Smart slides could not write every slide, so Quick slides made the rest on this PC.",
        SmartSlidesFallback.Unavailable => "Smart slides are not available just now, so Quick slides made these slides on this PC.",
        _ => "Smart slides could not be used, so Quick slides made these slides on this PC.",
    };
}
