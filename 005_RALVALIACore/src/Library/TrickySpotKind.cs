/*
 * Three kinds of tricky spot; RepeatedOpening is the zero default.
 */
namespace RALVALIA.Core.Library;

public enum TrickySpotKind
{
    RepeatedOpening,
    QuoteOfLaterText,
    SimilarListItems,
}
