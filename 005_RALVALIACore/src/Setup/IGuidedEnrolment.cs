namespace RALVALIA.Core.Setup;

/// <summary>
/// An enrolment that does nothing and never reports a verdict.
/// </summary>
public sealed class NoGuidedEnrolment : IGuidedEnrolment
{
    /// <summary>
    /// Subscriptions are discarded, so the first read never gets a receipt and always waits out
    /// ReceiptWait.
    /// </summary>
    public event Action<string, string?>? Receipt { add { } remove { } }
    public void ReadingStarted() { }
    public void ReadingFinished(FirstReadScore score) { }
    public void ReadingCancelled() { }
}

/// <summary>No calibration measuring against the running microphone.</summary>
public sealed class NoMicCalibration : IMicCalibrationSession
{
    /// <summary>
    /// Used where no calibration is wanted; every call is a no-op.
    /// </summary>
    public void Start() { }
    public void Finish(string fallbackDeviceId, string? fallbackDeviceName) { }
    public void Cancel() { }
}
