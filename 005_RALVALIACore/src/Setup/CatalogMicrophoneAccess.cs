using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Setup;

// the setup assistant's microphone presence: the current access posture and
// whether the catalogue lists any input device
public sealed class CatalogMicrophoneAccess(IMicrophoneCatalog catalog, Func<MicrophoneAccess> access) : IMicrophoneAccessSource
{
    public MicrophoneAccess Access => access();

    /// <summary>
    /// Lists the catalogue on every read, so the answer follows devices being plugged in or
    /// removed.
    /// </summary>
    public bool HasInputDevice => catalog.List().Count > 0;
}
