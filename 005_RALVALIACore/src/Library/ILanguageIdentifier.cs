/*
 * Returns a read-only list of language identifiers for a text, so it may hold several.
 */
namespace RALVALIA.Core.Library;

public interface ILanguageIdentifier
{
    IReadOnlyList<string> Identify(string text);
}
