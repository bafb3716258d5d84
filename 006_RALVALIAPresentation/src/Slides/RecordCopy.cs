// Recording, from the teacher's side: what a teacher is shown and told.
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Engine;

namespace RALVALIA.Presentation.Slides
{
    /// <summary>
    /// The whole of telling a teacher what a recording ended with, in words.
    /// </summary>
    public static class RecordCopy
    {
        /// <summary>
        /// Whether this problem keeps a recording from starting.
        /// </summary>
        public static bool BlocksStart(this RecordProblem problem) => problem switch
        {
            RecordProblem.MicrophoneDenied or RecordProblem.MicrophoneUnavailable or
            RecordProblem.NotEnoughSpace or RecordProblem.FolderUnavailable or
            RecordProblem.CameraPermissionRequired or RecordProblem.CameraNotReady => true,
            _ => false,
        };

        /// <summary>Short enough to be the first line a teacher reads.</summary>
        public static string Title(this RecordProblem problem) => problem switch
        {
            RecordProblem.MicrophoneDenied => "RALVALIA can’t hear you yet",
            RecordProblem.MicrophoneUnavailable => "RALVALIA can’t open your microphone",
            RecordProblem.CameraPermissionRequired => "Allow the camera to record video",
            RecordProblem.CameraNotReady => "The camera could not start",
            RecordProblem.CameraDenied => "Camera is off",
            RecordProblem.CameraUnavailable => "Camera isn’t available",
            RecordProblem.CameraLost => "Camera stopped",
            RecordProblem.NotEnoughSpace => "Not enough space to record",
            RecordProblem.DiskLow => "Your PC is almost out of space",
            RecordProblem.DiskFull => "Your PC is out of space",
            RecordProblem.FolderUnavailable => "RALVALIA can’t save the recording",
            RecordProblem.StartFailed => "The recording didn’t start",
            RecordProblem.NothingRecorded => "Nothing was recorded",
            RecordProblem.FinishFailed => "The recording couldn’t be finished",
            RecordProblem.VoiceOff => "Slides won’t follow your voice",
            _ => throw new ArgumentOutOfRangeException(nameof(problem)),
        };

        /// <summary>What to do next, not what RALVALIA decided inside.</summary>
        public static string Message(this RecordProblem problem) => problem switch
        {
            RecordProblem.MicrophoneDenied =>
                "Allow the microphone in Settings, then press Record again.",
            RecordProblem.MicrophoneUnavailable =>
                "Check that a microphone is connected and not in use by another app, then press Record again.",
            RecordProblem.CameraPermissionRequired =>
                "Allow RALVALIA to use your camera in Windows Settings and press Record again, or choose Record slides only.",
            RecordProblem.CameraNotReady =>
                "Connect a camera and close any app using it, then press Record again. You can also choose Record slides only.",
            RecordProblem.CameraDenied =>
                "RALVALIA can’t use your camera, so this recording has your slides and voice only.",
            RecordProblem.CameraUnavailable =>
                "RALVALIA couldn’t start your camera, so this recording has your slides and voice only.",
            RecordProblem.CameraLost =>
                "Your camera stopped. The recording continues with your slides and voice.",
            RecordProblem.NotEnoughSpace => "Free up about 1 GB on your PC, then press Record again.",
            RecordProblem.DiskLow => "Stop soon to keep your recording.",
            RecordProblem.DiskFull => "The recording stopped. Free up some space, then record again. What you recorded so far is kept.",
            RecordProblem.FolderUnavailable =>
                "RALVALIA couldn’t create a folder for it. Check that your PC has free space, then press Record again.",
            RecordProblem.StartFailed => "Press Record to try again.",
            RecordProblem.NothingRecorded => "Speak for a little longer before you press Stop.",
            RecordProblem.FinishFailed => "The part recorded so far is kept in the recording folder.",
            RecordProblem.VoiceOff => "Your slides won’t change by voice in this recording. Use the arrow keys.",
            _ => throw new ArgumentOutOfRangeException(nameof(problem)),
        };

        /// <summary>
        /// The one line shown for a problem; for a low disk the title leads it.
        /// </summary>
        public static string NoticeText(this RecordProblem problem)
            => problem == RecordProblem.DiskLow
                ? problem.Title() + ". " + problem.Message()
                : problem.Message();

        /// <summary>
        /// The Settings page that can put this right, where there is one.
        /// </summary>
        public static RecordSettingsPane? SettingsPane(this RecordProblem problem) => problem switch
        {
            RecordProblem.MicrophoneDenied => RecordSettingsPane.Microphone,
            RecordProblem.CameraDenied or RecordProblem.CameraPermissionRequired => RecordSettingsPane.Camera,
            _ => null,
        };

        /// <summary>
        /// What to say when a recording was marked on the way to being
        /// finished.
        /// </summary>
        public static string Message(this RecordNote note) => note switch
        {
            RecordNote.StoppedForSpace =>
                "Recording stopped early because your PC ran out of space.",
            RecordNote.StoppedForMicrophone =>
                "Recording stopped because your microphone stopped. What you recorded is saved.",
            RecordNote.StoppedEarly =>
                "Recording stopped early. What you recorded is saved.",
            RecordNote.FramesSkipped =>
                "Your PC was busy, so a few moments may stutter. Check the movie before you share it.",
            _ => throw new ArgumentOutOfRangeException(nameof(note)),
        };

        /// <summary>
        /// <see cref="RecordNote.FramesSkipped"/> once 30 or more video frames
        /// or 5 or more audio buffers were dropped.
        /// </summary>
        /// <returns>
        /// The note, or <c>null</c> when fewer were dropped.
        /// </returns>
        public static RecordNote? NoteForDrops(int videoFrames, int audioBuffers)
            => videoFrames >= 30 || audioBuffers >= 5
                ? RecordNote.FramesSkipped
                : null;
    }
}
