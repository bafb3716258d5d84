using System;
using System.Collections.Generic;
using System.Threading;

namespace RALVALIA.Core.Voice;

/// <summary>
/// Holds its states and records every transition as a wire string. A double
/// for the widget and Home tests; it carries the counting rule itself rather
/// than reading the engine's default.
/// </summary>
public sealed class StandInVoiceControl : IVoiceControl
{
    /// <summary>
    /// The last guided reading's outcome.
    /// </summary>
    public GuidedOutcome? LastGuided { get; private set; }

    /// <summary>
    /// Raised with each guided reading's outcome as it lands.
    /// </summary>
    public event Action<GuidedOutcome>? GuidedOutcomePublished;

    readonly Lock _gate = new();
    /// <summary>
    /// Distinct day keys; its Count is what ReadVoice passes as distinctDays.
    /// </summary>
    readonly List<string> _days = [];
    VoiceRecognitionSetting _setting = VoiceRecognitionSetting.Automatic;
    int _countedTalks;
    bool _hasVoice;
    bool _collecting;
    int? _collectingWindow;
    int _lastWindow;
    int? _openWindow;
    int? _readingWindow;

    /// <summary>Null leaves the mode to the rule.</summary>
    public VoiceGateMode? LaunchArgument { get; set; }
    /// <summary>
    /// These match Resolve's own defaults of 5 talks and 2 days.
    /// </summary>
    public int MinTalks { get; set; } = 5;
    public int MinDays { get; set; } = 2;
    /// <summary>
    /// With this left true, ReadVoice resolves a saved On to Automatic, because it always passes
    /// onHeldByFloor.
    /// </summary>
    public bool FloorHoldsAutomatic { get; set; } = true;

    /// <summary>
    /// While set, recognition changes and forgetting the voice are refused.
    /// </summary>
    public bool IsReading { get; set; }
    public List<string> Log { get; } = [];

    /// <summary>
    /// Why an accepted reading was refused; null lets it enroll.
    /// </summary>
    public string? GuidedRefusalReason { get; set; }

    /// <summary>
    /// The input route set last.
    /// </summary>
    public string? LastInputRoute { get; private set; }

    /// <summary>
    /// Every call the setter made, counted separately because a run that
    /// chooses the same value twice must still see the second write.
    /// </summary>
    public int InputRouteCount { get; private set; }

    public event Action? Changed;
    /// <summary>
    /// The using covers only the assignment, so Changed is raised after the gate is released.
    /// </summary>
    public bool HasVoice { get { using (_gate.EnterScope()) return _hasVoice; } set { using (_gate.EnterScope()) _hasVoice = value; Changed?.Invoke(); } }

    public void RecordCountedTalk(string day)
    {
        ArgumentNullException.ThrowIfNull(day);
        using (_gate.EnterScope())
        {
            _countedTalks += 1;
            // Every call counts a talk, but a day is added once: three talks on the same day give
            // 3 talks and 1 day.
            if (!_days.Contains(day)) _days.Add(day);
        }
        // Raised outside the gate, so a handler may call back into this control.
        Changed?.Invoke();
    }

    public VoiceSnapshot ReadVoice()
    {
        using (_gate.EnterScope())
            return VoiceEffectiveMode.Resolve(
                LaunchArgument, _setting, _countedTalks, _days.Count,
                MinTalks, MinDays, IsReading, FloorHoldsAutomatic, onHeldByFloor: true,
                hasVoice: _hasVoice);
    }

    public VoiceCommandStatus SetRecognition(VoiceRecognitionSetting setting)
    {
        using (_gate.EnterScope())
        {
            // Logged before the reading check, so refused calls still appear in the Log.
            Log.Add(VoiceWire.Recognition(setting));
            // Refused while reading; the saved setting stays as it was.
            if (IsReading) return VoiceCommandStatus.Refused;
            _setting = setting;
        }
        Changed?.Invoke();
        return VoiceCommandStatus.Ok;
    }

    // Refused while reading, like SetRecognition.
    public VoiceCommandStatus ForgetVoice()
    {
        using (_gate.EnterScope())
        {
            Log.Add(VoiceWire.ForgetVoice());
            if (IsReading) return VoiceCommandStatus.Refused;
            _hasVoice = false;
            // Forgetting also clears the talk and day counts, so readiness starts over from zero.
            ResetCount();
        }
        Changed?.Invoke();
        return VoiceCommandStatus.Ok;
    }

    public VoiceCommandStatus SetInputRoute(string? endpointId)
    {
        using (_gate.EnterScope())
        {
            Log.Add(VoiceWire.InputRoute(endpointId));
            LastInputRoute = endpointId;
            InputRouteCount += 1;
        }
        return VoiceCommandStatus.Ok;
    }

    // Guided reading traffic: the Log is the record, and every command
    // returns .ok.
    public VoiceCommandStatus GuidedRead(GuidedReadAction action, bool accept = false)
    {
        GuidedOutcome? published = null;
        using (_gate.EnterScope())
        {
            Log.Add(VoiceWire.GuidedRead(action, accept));
            switch (action)
            {
                case GuidedReadAction.Begin:
                    // A reading already collecting keeps everything it captured.
                    if (_collecting) break;
                    _collecting = true;
                    // Records the window open at Begin; Finish treats the reading as a replacement
                    // only if that window is still open.
                    _collectingWindow = _openWindow;
                    break;
                case GuidedReadAction.Cancel:
                    // Ends collecting without resolving.
                    _collecting = false;
                    _collectingWindow = null;
                    break;
                // Every other action finishes the reading; Finish returns null when nothing was
                // collecting, and then nothing is published.
                default: published = Finish(accept); break;
            }
        }
        Changed?.Invoke();
        // Outcome is raised after the gate is released and after Changed.
        if (published != null) GuidedOutcomePublished?.Invoke(published);
        return VoiceCommandStatus.Ok;
    }

    // Begin opens a replacement window, ArmReading binds the reading to it,
    // and End closes it.
    public VoiceCommandStatus Replacement(VoiceReplacementStep step)
    {
        using (_gate.EnterScope())
        {
            Log.Add(VoiceWire.Replacement(step));
            switch (step)
            {
                case VoiceReplacementStep.Begin:
                    // Window numbers only grow, so a reading begun under an earlier window never
                    // matches a later one.
                    _openWindow = ++_lastWindow;
                    break;
                case VoiceReplacementStep.End:
                    _openWindow = null;
                    break;
                case VoiceReplacementStep.ArmReading:
                    _readingWindow = _openWindow;
                    break;
                default:
                    // Any other step disarms the reading.
                    _readingWindow = null;
                    break;
            }
        }
        Changed?.Invoke();
        return VoiceCommandStatus.Ok;
    }

    /// <summary>True while the armed reading belongs to the open window.</summary>
    public bool BindsTheReading
    {
        get { using (_gate.EnterScope()) return _readingWindow != null && _readingWindow == _openWindow; }
    }

    GuidedOutcome? Finish(bool accept)
    {
        if (!_collecting) return null;
        _collecting = false;
        // True only when collection began in the window that is still open now.
        var forWindow = _collectingWindow != null && _collectingWindow == _openWindow;
        _collectingWindow = null;
        // The order of these checks is the outcome's priority: not accepted, then an existing
        // voice, then a refusal, then enrolment.
        if (!accept) return Publish(new GuidedOutcome("guided-dropped", "reading-not-held"));
        // With a voice already saved, only a replacement reading may overwrite it.
        if (_hasVoice && !forWindow) return Publish(new GuidedOutcome("guided-skipped", "template-exists"));
        var refusal = GuidedRefusalReason;
        if (refusal != null) return Publish(new GuidedOutcome("guided-refused", refusal));
        _hasVoice = true;
        // A new voice restarts the learning counts.
        ResetCount();
        if (forWindow) _openWindow = null;   // an accepted replacement closes its window
        return Publish(new GuidedOutcome("guided-enrolled", forWindow ? "replaced" : null));
    }

    GuidedOutcome Publish(GuidedOutcome outcome)
    {
        LastGuided = outcome;
        return outcome;
    }

    void ResetCount()
    {
        _countedTalks = 0;
        _days.Clear();
    }
}
