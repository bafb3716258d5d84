using RALVALIA.Core.Voice;

namespace RALVALIA.Core.Setup
{
    public interface IMicCalibrationSession
    {
        void Start();

        /// <summary>
        /// The fallback id and name give the measured level a device to belong to.
        /// </summary>
        void Finish(string fallbackDeviceId, string fallbackDeviceName);

        void Cancel();
    }

    public interface IMicCalibrationStore
    {
        // The stored level for one device, or null when there is none to trust.
        MicCalibrationProfile Profile(string deviceId);

        void Store(MicCalibrationProfile profile, string deviceId);

        /// <summary>
        /// Lists every device id that currently has a stored level.
        /// </summary>
        IReadOnlySet<string> CalibratedIds();

        void EraseAll();
    }
}
