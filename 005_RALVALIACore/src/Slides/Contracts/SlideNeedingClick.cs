namespace RALVALIA.Core.Slides.Contracts;

/// <summary>A slide flagged as needing a click.</summary>
public sealed record SlideNeedingClick
{
    public string Id { get; set; } = "";
    public int SlideIndex { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// A new flag defaults to noWords unless another reason is set.
    /// </summary>
    public string Reason { get; set; } = "noWords"; // noWords | shortOutload
    public string Text { get; set; } = "";
}
