namespace RALVALIA.Core.Session;

/// <summary>
/// Wording for the offer shown when RALVALIA closed during the last talk.
/// </summary>
public static class ResumeOfferCopy
{
    public const string Message = "RALVALIA closed during your last talk.";

    public const string Continue = "Continue Where You Left Off";

    public const string StartOver = "Start Over";
}
