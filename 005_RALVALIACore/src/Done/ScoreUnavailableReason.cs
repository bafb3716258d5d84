/*
 * Five reasons a score can be unavailable; InvalidSessionStructure is the zero default.
 */
namespace RALVALIA.Core.Done;

public enum ScoreUnavailableReason
{
    InvalidSessionStructure,
    MissingScript,
    ConflictingScript,
    InvalidContinuityTimeline,
    InvalidSpeechMeasurements,
}
