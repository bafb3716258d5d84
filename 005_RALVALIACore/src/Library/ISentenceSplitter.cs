/*
 * Splits text into sentences and returns them as Range values indexing into the given string.
 */
namespace RALVALIA.Core.Library;

public interface ISentenceSplitter
{
    IEnumerable<Range> Sentences(string text);
}
