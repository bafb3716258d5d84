/*
 * Runs the microphone check before a practice run and shows its result afterwards. Each
 * ShowMicrophoneAsync call resets the shared fields, builds the dialog, and starts a 100 ms
 * dispatcher timer on Opened. On each tick the timer reads the room meter, advances the room
 * state, and refreshes the dialog through PresentMicrophone. Window activation changes and capture
 * failures feed the same state and call the same refresh. The finally block stops the timer,
 * clears capture and unhooks the activation handler when the dialog closes. ShowResultAsync is
 * static and independent of that state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.Core.Practice;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;
using RALVALIA.Infrastructure.Audio;

namespace RALVALIA.App.Practice;

/// <summary>
/// The microphone page and the final sheet of a practice run.
/// </summary>
internal sealed partial class PracticeSheet
{
    private readonly Window owner;
    private readonly IInputDeviceChoice input;
    /// <summary>
    /// These null! fields are assigned only inside ShowMicrophoneAsync, so PresentMicrophone and
    /// the tick handler must not run before it.
    /// </summary>
    private PracticeCaptureSlot<WasapiAudioSource> capture = null!;
    private PracticeRoomMeter roomMeter = null!;
    private ProgressBar meter = null!;
    private PracticeMicrophone microphone;
    private PracticeRoom room;
    private Button settings = null!;
    private ContentDialog? dialog;
    private bool active;
    private TextBlock line = null!;
    /// <summary>
    /// When set, it replaces the default text shown for an unmeasured room.
    /// </summary>
    private string? unmetered;
    private bool ended;
    private string? route;
    /// <summary>
    /// A Stopwatch timestamp; the seconds waited are measured from it and restarted on
    /// reactivation.
    /// </summary>
    private long opened;
    /// <summary>
    /// Counts timer ticks so PostAfterOpenAsync is repeated every tenth tick, about once a second
    /// at the 100 ms interval.
    /// </summary>
    private int tick;
    private DispatcherQueueTimer timer = null!;

    public PracticeSheet(Window owner, IInputDeviceChoice input)
    {
        this.owner = owner;
        this.input = input;
    }

    /// <summary>Opens the microphone page and returns whether the speaker chose to continue.</summary>
    public async Task<bool> ShowMicrophoneAsync(XamlRoot root)
    {
        StackPanel body = new() { Width = 432, Spacing = 12 };
        body.Children.Add(new TextBlock { Text = "Microphone" });

        meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8 };
        AutomationProperties.SetName(meter, "Microphone level");
        body.Children.Add(meter);
        line = new TextBlock { Text = "Checking microphone…", TextWrapping = TextWrapping.Wrap };
        // A polite live region lets screen readers announce each status change of this line.
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        body.Children.Add(line);
        settings = new Button { Content = "Open Windows Settings", Visibility = Visibility.Collapsed };
        // The launch result is discarded; the activation handler rechecks once the user returns.
        settings.Click += async (_, _) => _ = await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
        body.Children.Add(settings);
        body.Children.Add(new TextBlock
        {
            Text = "Read a few lines",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        body.Children.Add(new TextBlock
        {
            Text = "RALVALIA opens the Prompter. Read from the start; the practice ends by itself.",
            TextWrapping = TextWrapping.Wrap
        });
        // Continue starts disabled; PresentMicrophone is the only place that enables it.
        dialog = new ContentDialog
        {
            RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            XamlRoot = root,
            Title = "Practice Run",
            Content = body,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary
        };

        // State is reset here so a second showing does not inherit the previous run's capture,
        // room or failure.
        capture = new PracticeCaptureSlot<WasapiAudioSource>();
        roomMeter = new PracticeRoomMeter();
        room = PracticeRoom.Listening;
        microphone = PracticeMicrophone.Allowed;
        opened = System.Diagnostics.Stopwatch.GetTimestamp();
        active = true;
        ended = false;
        route = null;
        unmetered = null;
        timer = owner.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        tick = 0;
        timer.Tick += (_, _) => UiDispatch.Run(() =>
        {
            // While the window is deactivated, ticks do nothing, so the meter freezes.
            if (!active)
            {
                return;
            }
            if (++tick % 10 == 0)
            {
                PostAfterOpenAsync();
            }
            (double? mean, double? peak) = roomMeter.Read();
            double waited = System.Diagnostics.Stopwatch.GetElapsedTime(opened).TotalSeconds;
            // Silence returns a new room state or null to keep the current one; only a room still
            // Listening is then judged by Room from the mean level and the time waited.
            room = PracticeRunRules.Silence(room, mean.HasValue, waited) ?? room;
            if (room == PracticeRoom.Listening)
            {
                room = PracticeRunRules.Room(mean, waited);
            }
            // The peak is mapped from -60..0 onto 0..1, e.g. -15 gives 45/60 = 0.75; a missing
            // peak counts as -60 and reads 0, and values above 0 clamp to 1.
            meter.Value = Math.Clamp((peak.GetValueOrDefault(-60) + 60) / 60, 0, 1);
            PresentMicrophone();
        });
        owner.Activated += WhenActivationChanges;
        // Capture and the timer start only once the dialog is actually on screen.
        dialog.Opened += (_, _) =>
        {
            PostAfterOpenAsync();
            timer.Start();
        };
        try
        {
            // Only Continue returns true; Cancel, Escape or any other close returns false.
            return await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Primary;
        }
        finally
        {
            // Setting ended first makes any failure callback still queued on the dispatcher return
            // without touching the closed dialog.
            ended = true;
            timer.Stop();
            capture.Clear();
            owner.Activated -= WhenActivationChanges;
        }
    }

    /// <summary>
    /// Bridges a capture source's failure back to the UI thread; sheet and mine must both be set
    /// before OnFailed can run.
    /// </summary>
    private sealed class CaptureFailure
    {
        public WasapiAudioSource? mine;
        public PracticeSheet? sheet;
        public void OnFailed(Exception failure)
        {
            UiDispatch.Post(sheet!.owner.DispatcherQueue, () =>
            {
                // The failure is ignored once the dialog has closed, or when ReleaseFailed reports
                // false for this source.
                if (sheet.ended || !sheet.capture.ReleaseFailed(mine!))
                {
                    return;
                }
                // E_ACCESSDENIED: the microphone is turned off in the privacy settings.
                sheet.microphone = failure.HResult == unchecked((int)0x80070005)
                    ? PracticeMicrophone.Denied
                    : PracticeMicrophone.Allowed;
                // Any failure marks the room unmeasured, which hides the meter and keeps Continue
                // disabled unless CanContinue allows it.
                sheet.room = PracticeRoom.NotMeasured;
                sheet.PresentMicrophone();
            });
        }
    }

    private void OnSamplesAvailable(ReadOnlySpan<float> samples, AudioFormat format, long qpc)
        => roomMeter.Ingest(samples, format);

    /// <summary>
    /// Every activation change drops the current capture and resets the room to Listening; only
    /// reactivation restarts the wait clock and posts a new attempt.
    /// </summary>
    private void WhenActivationChanges(object sender, WindowActivatedEventArgs args)
    {
        // Back from Windows Settings after granting the mic reruns the wait.
        active = args.WindowActivationState != WindowActivationState.Deactivated;
        capture.Clear();
        route = null;
        room = PracticeRoom.Listening;
        if (active)
        {
            opened = System.Diagnostics.Stopwatch.GetTimestamp();
            PostAfterOpenAsync();
        }
        PresentMicrophone();
    }

    private void PresentMicrophone()
    {
        meter.Visibility = microphone == PracticeMicrophone.Allowed && room != PracticeRoom.NotMeasured ? Visibility.Visible : Visibility.Collapsed;
        settings.Visibility = microphone == PracticeMicrophone.Denied ? Visibility.Visible : Visibility.Collapsed;
        // An empty primary text hides the Continue button whenever the microphone is denied or
        // missing.
        dialog!.PrimaryButtonText = microphone == PracticeMicrophone.Allowed ? "Continue" : "";
        dialog.IsPrimaryButtonEnabled = active && PracticeRunRules.CanContinue(microphone, room);
        // Denied and NoDevice messages win over the paused message, which in turn wins over every
        // room state.
        line.Text = microphone switch
        {
            PracticeMicrophone.Denied => "Allow your microphone. Turn it on in Settings › Privacy & security › Microphone, then come back.",
            PracticeMicrophone.NoDevice => "No microphone found.",
            _ when !active => "Microphone level is paused.",
            _ when room == PracticeRoom.Quiet => "Quiet room ✓",
            _ when room == PracticeRoom.Noisy => "It’s a little noisy here — RALVALIA waits when it isn’t sure.",
            _ when room == PracticeRoom.NotMeasured => unmetered ?? "RALVALIA hears no sound from this microphone.",
            _ => "Checking microphone…"
        };
    }

    /// <summary>Shows the result of the run; returns the words of the line chosen for teaching, if any.</summary>
    public static async Task<IReadOnlyList<string>?> ShowResultAsync(XamlRoot root, PracticeResult result, bool teachAvailable)
    {
        StackPanel body = new() { Width = 432, Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = result.Title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        if (result.Kind == PracticeResultKind.Ready)
        {
            body.Children.Add(new TextBlock { Text = "Everything works. Have a good talk.", TextWrapping = TextWrapping.Wrap });
        }
        ContentDialog dialog = new()
        {
            XamlRoot = root,
            RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
            Title = "Practice Run",
            Content = body,
            PrimaryButtonText = "Done",
            DefaultButton = ContentDialogButton.Primary
        };
        // Stays null when the user closes with Done, so the caller gets no line to teach.
        IReadOnlyList<string>? focus = null;
        foreach (PracticeLine practiceLine in result.Lines)
        {
            body.Children.Add(new TextBlock { Text = practiceLine.Text, MaxLines = 2, TextWrapping = TextWrapping.Wrap });
            if (teachAvailable)
            {
                Button teach = new() { Content = "Teach RALVALIA…" };
                // Each button captures its own line; Hide closes the dialog so the await below
                // returns with that line's words.
                teach.Click += (_, _) => { focus = practiceLine.Words; dialog.Hide(); };
                body.Children.Add(teach);
            }
        }
        await DialogFit.ShowFittedAsync(dialog);
        return focus;
    }
}
