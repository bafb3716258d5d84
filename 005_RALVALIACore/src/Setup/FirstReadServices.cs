namespace RALVALIA.Core.Setup;

// the effect boundary's services in one place: the host assembles this once
// and hands it to the first-read effects
public sealed record FirstReadServices(
    IEngineReadiness Engine,
    IMicrophoneAccessSource Microphone,
    ILicensePresence Licence,
    IFirstReadTakeHost Takes,
    IGuidedEnrolment Guided,
    IMicCalibrationSession Calibration,
    ISetupActions Actions,
    ISetupAssistantRecord Record,
    FirstReadHandOff HandOff);
