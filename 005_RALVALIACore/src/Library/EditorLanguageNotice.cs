namespace RALVALIA.Core.Library;

/// <summary>
/// The note the editor shows when a script is not in the reading language: the locale it
/// reads as, that language's name, and the sentence to show.
/// </summary>
public sealed record EditorLanguageNotice(string Locale, string LanguageName, string Text);
