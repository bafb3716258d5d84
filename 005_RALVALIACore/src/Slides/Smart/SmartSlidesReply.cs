namespace RALVALIA.Core.Slides.Smart;

/// <summary>
/// Either a generated slide or the reason there is none.
/// </summary>
internal sealed record SmartSlidesReply(
    SmartSlideResponse? Slide,
    SmartSlidesFallback Failure)
{
    /// <summary>
    /// A failure carries no slide, so a Slide of null together with a reason is the only failed
    /// form.
    /// </summary>
    internal static SmartSlidesReply Failed(SmartSlidesFallback reason) =>
        new(null, reason);
}
