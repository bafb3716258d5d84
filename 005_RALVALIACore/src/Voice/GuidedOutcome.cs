namespace RALVALIA.Core.Voice;

/// <summary>
/// How a guided voice setup ended.
/// </summary>
public sealed record GuidedOutcome(string State, string? Reason = null)
{
    public const string Enrolled = "guided-enrolled";
    public const string Skipped = "guided-skipped";
    public const string TemplateExists = "template-exists";

    /// <summary>
    /// Only the enrolled state counts as enrolled; whatever Reason it carries is ignored.
    /// </summary>
    public bool IsEnrolled => State == Enrolled;

    /// <summary>Skipped because a voice was already saved.</summary>
    public bool IsAlreadyKept => State == Skipped && Reason == TemplateExists;

    /// <summary>
    /// Any unknown state counts as refused, and a skip counts as refused unless its reason is an
    /// existing voice.
    /// </summary>
    public bool IsRefused => State switch
    {
        Enrolled => false,
        Skipped => Reason != TemplateExists,
        _ => true
    };
}
