/*
 * Declares what a first-read page depends on. It needs engine readiness with a change event, and
 * licence and input-device lookups. It also needs live checks on the input signal and an enrolment
 * sink that is told when reading starts, finishes or is cancelled. The last piece is a take that
 * reports lit words, pausing and how it ended.
 */
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;

namespace RALVALIA.Core.Setup
{
    public interface IEngineReadiness
    {
        EngineReadiness State { get; }
        event Action Changed;
    }

    public interface ILicensePresence { bool AllowsVoiceTracking { get; } }
    public interface IInputDeviceChoice { string CurrentId { get; } string NameOf(string id); }

    public interface IInputSignal
    {
        bool IsArriving();
        /// <summary>
        /// VoicedShare may give no value, so callers must handle null.
        /// </summary>
        double? VoicedShare(double lastSeconds, bool excludingZeroBlocks);
        double DigitalSilenceSeconds();
    }

    public interface IGuidedEnrolment
    {
        void ReadingStarted();
        void ReadingFinished(FirstReadScore score);
        void ReadingCancelled();
        event Action<string, string> Receipt;
    }

    public interface IFirstReadTake : IDisposable
    {
        int CountedWords { get; }
        bool IsPaused { get; }
        string InputDeviceId { get; }
        IInputSignal Signal { get; }
        event Action<IReadOnlySet<int>> LitChanged;
        event Action PausedChanged;
        event Action<FirstReadTakeEnd> Ended;
    }
}
