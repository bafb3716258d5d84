/*
 * Immutable value records that bundle one script's statistics: counts and flags, an optional
 * too-long notice, outline headings, suggested spoken-form replacements and a duration estimate,
 * with value equality from the record keyword.
 */
namespace RALVALIA.Core.Library;

public sealed record ScriptStats(
    int Words, int EmphasizedWords, bool EmphasisDense, int Notes,
    bool LooksLikeMarkdown, string? OtherLanguage, string? OtherLanguageName,
    TooLongNotice? TooLong, IReadOnlyList<OutlineHeading> Outline,
    IReadOnlyList<SpeechFormSuggestion> SpeechForms, DurationEstimate Duration);

public sealed record TooLongNotice(int Words, int Limit);
/// <summary>
/// Range is nullable, so a heading can carry token positions without any UTF-16 span.
/// </summary>
public sealed record OutlineHeading(string Text, int Ordinal, int TokenIndex, int TokenCount, Utf16Range? Range);
public sealed record SpeechFormSuggestion(string Id, Utf16Range Range, string Original, string Replacement, string Kind);
public sealed record DurationEstimate(double P50Seconds, double P90Seconds, string Text, string Qualifier);
