/*
 * Three tones; Neutral is the zero default.
 */
namespace RALVALIA.Core.Reading;

public enum ReadingStatusTone
{
    Neutral,
    Attention,
    Critical,
}
