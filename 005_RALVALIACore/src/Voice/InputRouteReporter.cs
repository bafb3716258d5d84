/*
 * Works out which capture device the voice engine should listen to and sends it through the voice
 * control, skipping repeats. Effective picks the chosen microphone while the catalog still lists
 * it, or else the system default.
 */
using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Voice;

public sealed class InputRouteReporter
{
    private readonly Func<IVoiceControl?> _control;
    private readonly IMicrophoneCatalog _microphones;
    private readonly IDefaultCaptureEndpoint? _defaults;
    private string? _last;
    private bool _sent;

    public InputRouteReporter(Func<IVoiceControl?> control, IMicrophoneCatalog microphones,
        IDefaultCaptureEndpoint? defaults = null)
    {
        _control = control;
        _microphones = microphones;
        _defaults = defaults;
    }

    public string? Effective(string? chosenMicrophoneId)
    {
        if (chosenMicrophoneId is not null &&
            _microphones.List().Any(microphone => microphone.Id == chosenMicrophoneId))
        {
            return chosenMicrophoneId;
        }

        return _defaults?.CurrentId();
    }

    public bool Report(string? chosenMicrophoneId, bool force = false)
    {
        var route = Effective(chosenMicrophoneId);
        // _sent tells a first null route apart from a repeat of an earlier null. A refused or
        // failed send leaves _last unchanged, so the next call tries again.
        if (_sent && route == _last && !force)
            return false;

        var control = _control();
        if (control is null)
            return false;

        var accepted = control.SetInputRoute(route);
        if (accepted != VoiceCommandStatus.Ok)
            return false;

        _last = route;
        _sent = true;
        return true;
    }
}
