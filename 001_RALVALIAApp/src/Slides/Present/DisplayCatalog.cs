using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using RALVALIA.App.Platform;
using RALVALIA.Infrastructure.Slides.Present;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Present;

/// <summary>
/// Builds the display catalog for the picker - the one place WinUI display queries live. While watching,
/// it polls for changes to the connected set or its layout and raises <see cref="Changed"/>.
/// </summary>
internal sealed class DisplayCatalog : IDisposable
{
    public DisplayCatalog(DispatcherQueue queue, System.Func<WindowId?> presenterWindow,
        IActiveDisplayPathReader? reader = null)
    {
        _presenter = presenterWindow;
        _reader = reader ?? new Win32DisplayPathReader();
        // The timer belongs to the dispatcher queue it was created on, so ticks run on that
        // thread.
        _watch = queue.CreateTimer();
        _watch.Interval = TimeSpan.FromSeconds(2);
        _watch.IsRepeating = true;
        _watch.Tick += (_, _) => UiDispatch.Run(() =>
        {
            // Each tick forces a fresh path read, so a mirroring change is seen within one tick.
            var signature = Signature(Build(refresh: true));
            // Changed fires only when the signature differs, not on every tick.
            if (signature == _signature) return;
            _signature = signature;
            Changed?.Invoke();
        });
    }

    /// <summary>The active path set is re-read at most this often, unless a refresh is asked for.</summary>
    private const long PathsFreshMs = 1500;

    private readonly System.Func<WindowId?> _presenter;
    private readonly IActiveDisplayPathReader _reader;
    private readonly DispatcherQueueTimer _watch;
    private string _signature = string.Empty;

    private IReadOnlyList<ActiveDisplayPath> _paths = [];
    private long _pathsReadAt = -1;

    /// <summary>Fires when the connected set or its resolution changes while watching.</summary>
    public event Action? Changed;

    public void Watch(bool on)
    {
        if (on)
        {
            // The baseline is taken on start, so the first tick does not report the set that was
            // already connected.
            _signature = Signature(Build(refresh: true));
            _watch.Start();
        }
        else
        {
            _watch.Stop();
        }
    }

    /// <summary>
    /// The picker's list may reuse path data up to PathsFreshMs old. Only the watch timer forces a
    /// re-read.
    /// </summary>
    public IReadOnlyList<PresentDisplay> List() => Build(refresh: false);

    public static DisplayArea? Find(string id)
    {
        var areas = DisplayArea.FindAll();
        // Ids are compared in the same invariant decimal form that Build produces.
        for (var i = 0; i < areas.Count; i++)
            if (areas[i].DisplayId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) == id)
                return areas[i];
        return null;
    }

    private IReadOnlyList<PresentDisplay> Build(bool refresh)
    {
        var areas = DisplayArea.FindAll();
        var presenterId = _presenter();
        // With no presenter window, or when its display can't be resolved, the primary display
        // counts as the presenter's.
        var presenter = presenterId is { } w
            ? DisplayArea.GetFromWindowId(w, DisplayAreaFallback.Primary)
            : DisplayArea.Primary;

        var facts = new List<DisplayFacts>(areas.Count);
        for (var i = 0; i < areas.Count; i++)
        {
            var area = areas[i];
            var outer = area.OuterBounds;
            facts.Add(new DisplayFacts(
                area.DisplayId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DeviceName(area), area.IsPrimary, area.DisplayId.Value == presenter.DisplayId.Value,
                outer.X, outer.Y, outer.Width, outer.Height));
        }
        return PresentDisplayList.Build(facts, Paths(refresh));
    }

    // Bounded freshness: the path set is re-read on refresh or once the cached one is stale.
    private IReadOnlyList<ActiveDisplayPath> Paths(bool refresh)
    {
        var now = Environment.TickCount64;
        // The first call always reads, because _pathsReadAt starts at -1. For example, a read at
        // 10000 ms is reused at 11000 ms and re-read at 11500 ms.
        if (refresh || _pathsReadAt < 0 || now - _pathsReadAt >= PathsFreshMs)
        {
            try { _paths = _reader.Read(); }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            { _paths = []; } // no path data available on this system
            // The time is stamped even when the read failed, so a missing API is not retried on
            // every call.
            _pathsReadAt = now;
        }
        return _paths;
    }

    /// <summary>The monitor's device name, for joining the display with the active paths.</summary>
    private static string? DeviceName(DisplayArea area) =>
        Win32DisplayPathReader.DeviceName(Win32Interop.GetMonitorFromDisplayId(area.DisplayId));

    /// <summary>
    /// For example, "123:0,0,1920x1080:True:False". Any change in position, size, presenter or
    /// mirroring alters the string.
    /// </summary>
    private static string Signature(IReadOnlyList<PresentDisplay> displays) =>
        string.Join('|', displays.Select(d =>
            $"{d.Id}:{d.X},{d.Y},{d.Width}x{d.Height}:{d.IsPresenter}:{d.IsMirrored}"));

    /// <summary>
    /// Disposing only stops the timer. The Changed subscribers are left attached.
    /// </summary>
    public void Dispose() => _watch.Stop();
}
