using System.Runtime.InteropServices;

namespace RALVALIA.App.Slides;

/// <summary>Keeps the display on while a show or a recording holds it (SetThreadExecutionState).</summary>
internal sealed partial class SlidesDisplayAwake : IDisposable
{
    private const uint EsContinuous = 0x80000000, EsSystemRequired = 0x1, EsDisplayRequired = 0x2;
    // Counted across instances (all on the UI thread), so a show and a recording can both hold it.
    private static int s_holders;
    private bool _held;

    public void Update(bool hold)
    {
        if (hold == _held) return;
        _held = hold;
        s_holders += hold ? 1 : -1;
        SetThreadExecutionState(s_holders > 0 ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
    }

    public void Dispose() => Update(false);

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint flags);
}
