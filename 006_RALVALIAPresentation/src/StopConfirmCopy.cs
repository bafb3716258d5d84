/*
 * Fixed wording for the stop-reading question, its two buttons and a kept-reading line.
 */
namespace RALVALIA.Presentation;

public static class StopConfirmCopy
    {
        public const string Question = "Stop reading?";
        public const string Stop = "Stop";
        public const string KeepReading = "Keep Reading";
        public const string KeptReading = "Kept reading";
    }
