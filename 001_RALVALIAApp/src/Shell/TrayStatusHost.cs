using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Status;

namespace RALVALIA.App.Shell;

/// <summary>
/// RALVALIA's notification-area presence: one status light telling you the state of the talk, plus the few controls
/// that act on the talk and the prompter window, decided afresh each time the menu opens.
/// </summary>
internal sealed partial class TrayStatusHost : IDisposable
{
/// <summary>
/// What the light shows while the countdown before a talk is running.
/// </summary>
    static readonly ReadingStatus OpeningStatus = new(ReadingStatusKind.Starting, "Getting ready…", "ellipsis");

readonly MainWindow _home;
readonly MainViewModel _model;
readonly SettingsStore _settings;
readonly WindowHub _hub;
readonly TrayIcon _icon;
readonly TrayIconImages _images = new();
ReadingSession? _session;
bool _menuOpen;
bool _disposed;

/// <summary>
/// The shape, eye and tooltip the icon was last drawn with, so a Refresh that would draw the same picture and
/// tooltip does nothing. Seeded in the constructor, so the first Refresh after Start is equally a no-op.
/// </summary>
bool _drawn;
StatusLightShape _shape;
bool _eye;
bool _shownInNotificationArea;

/// <summary>What the last redraw put in the tooltip, so an unchanged read repaints nothing.</summary>
string _tip = "";

public TrayStatusHost(MainWindow home, MainViewModel model, SettingsStore settings, WindowHub hub, Action<Action> post)
{
_home = home;
_model = model;
_settings = settings;
_hub = hub;
hub.PrompterVisibilityChanged += OnPrompterVisibilityChanged;
_icon = new TrayIcon(post);
_icon.MenuRequested += OnMenuRequested;
_icon.AppearanceChanged += OnAppearanceChanged;
model.PropertyChanged += OnModelChanged;
model.TalkStarted += OnTalkStarted;
model.TalkClosed += OnTalkClosed;
settings.Changed += OnSettingsChanged;
home.AppWindow.Changed += OnHomeChanged;
home.Closed += OnHomeClosed;
if (model.CurrentSession is ReadingSession current) Hook(current);
(TrayInputs seed, ReadingStatus seededStatus) = Read();
Remember(DrawnShape(seed, seededStatus), seed.HiddenFromSharing, TrayModel.Tooltip(seededStatus.Title, seed.HiddenFromSharing));
// Visibility is cached so a settings change only calls SetHidden when ShowInNotificationArea
// actually flips, not on every unrelated setting.
_shownInNotificationArea = _settings.Current.ShowInNotificationArea;
_icon.SetHidden(!_shownInNotificationArea);
_icon.Start(_images.Get(_shape, _eye), _tip);
}

/// <summary>
/// Whether the shell currently has the icon in its notification area.
/// </summary>
public bool IsAdded => _icon.IsAdded;

/// <inheritdoc />
public void Dispose()
{
if (_disposed) return;
_disposed = true;
_hub.PrompterVisibilityChanged -= OnPrompterVisibilityChanged;
_model.PropertyChanged -= OnModelChanged;
_model.TalkStarted -= OnTalkStarted;
_model.TalkClosed -= OnTalkClosed;
_settings.Changed -= OnSettingsChanged;
_home.AppWindow.Changed -= OnHomeChanged;
_home.Closed -= OnHomeClosed;
// Session handlers are detached before the icon is disposed so a late StatusChanged cannot reach
// Refresh; Refresh also returns early once _disposed is set.
Unhook();
_icon.Dispose();
_images.Dispose();
}

(TrayInputs inputs, ReadingStatus status) Read()
{
ReadingSession? session = _model.CurrentSession;
// The countdown takes priority over the session's own status, and with no session the light falls
// back to Ready.
ReadingStatus status = _model.CountingDown ? OpeningStatus : session?.Status ?? ReadingStatus.Ready;
TrayInputs inputs = new()
{
Stage = _model.CountingDown ? TalkStage.Opening : _model.TalkStage,
GettingReady = session?.ReadyStart.IsLoading ?? false,
HiddenFromSharing = _settings.Current.HideFromScreenSharing,
SharingToggleEnabled = true,
RemoteSession = TrayIconNative.IsRemoteSession(),
StageMinimized = _hub.IsPrompterMinimized,
StageVisible = _model.TalkOpen && !_hub.IsPrompterMinimized,
IsStopping = status.Kind == ReadingStatusKind.Stopping,
};
    return (inputs, status);
    }

/// <summary>
/// The light's shape: the plain mark while the visible prompter shows the status itself.
/// </summary>
static StatusLightShape DrawnShape(TrayInputs inputs, ReadingStatus status) => TrayModel.GlyphShape(status, inputs.StageVisible);

/// <summary>
/// Whether the home window is shown and not minimized.
/// </summary>
bool HomeVisible() => _home.AppWindow.IsVisible
&& _home.AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized };

void Remember(StatusLightShape shape, bool eye, string tip)
{
_drawn = true;
_shape = shape;
_eye = eye;
_tip = tip;
}
    void Refresh()
    {
    if (_disposed) return;
(TrayInputs inputs, ReadingStatus status) = Read();
StatusLightShape shape = DrawnShape(inputs, status);
string tip = TrayModel.Tooltip(status.Title, inputs.HiddenFromSharing);
// All three of shape, eye and tooltip must match to skip; a change in the tooltip alone still
// forces an Update.
if (_drawn && shape == _shape && inputs.HiddenFromSharing == _eye && tip == _tip) return;
Remember(shape, inputs.HiddenFromSharing, tip);
_icon.Update(_images.Get(shape, inputs.HiddenFromSharing), tip);
}

void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

void OnSettingsChanged(AppSettings settings)
{
if (settings.ShowInNotificationArea != _shownInNotificationArea)
{
_shownInNotificationArea = settings.ShowInNotificationArea;
_icon.SetHidden(!_shownInNotificationArea);
}
Refresh();
}

void OnPrompterVisibilityChanged() => Refresh();

/// <summary>
/// Redraws when the home window's visibility or presenter changes; other window changes are ignored.
/// </summary>
void OnHomeChanged(AppWindow sender, AppWindowChangedEventArgs args)
{
if (args.DidVisibilityChange || args.DidPresenterChange) Refresh();
}

void OnHomeClosed(object sender, WindowEventArgs args) => Dispose();

void OnTalkStarted(ReadingSession session, Guid scriptId, string content)
{
// Unhooking first keeps at most one session subscribed, so replacing a talk never leaves the old
// session driving redraws.
Unhook();
Hook(session);
Refresh();
}

void OnTalkClosed()
{
Unhook();
Refresh();
}

void Hook(ReadingSession session)
{
_session = session;
session.StatusChanged += Refresh;
session.PhaseChanged += Refresh;
session.ReadyStart.Changed += Refresh;
}

void Unhook()
{
if (_session is not { } session) return;
session.StatusChanged -= Refresh;
session.PhaseChanged -= Refresh;
session.ReadyStart.Changed -= Refresh;
_session = null;
}

void OnAppearanceChanged()
{
if (_disposed) return;
// When the images report no change nothing is redrawn; otherwise the last remembered shape, eye
// and tip are redrawn with the new images.
if (!_images.Refresh()) return;
_icon.Update(_images.Get(_shape, _eye), _tip);
// Retired images are destroyed only after Update has swapped the icon to the new ones, so the
// shell never holds a destroyed image.
_images.DestroyRetired();
}

    void OnMenuRequested(int x, int y)
    {
    // ShowMenu runs with _menuOpen set, so a second request arriving while the menu is up is
    // dropped instead of opening a nested menu.
    if (_disposed || _menuOpen) return;
    (TrayInputs inputs, ReadingStatus status) = Read();
    IReadOnlyList<TrayItem> items = TrayModel.WithStatusHeader(
    TrayModel.Items(StatusLight.Light(status.Kind), inputs),
    status.Title);
_menuOpen = true;
Refresh();
TrayItem? chosen;
try { chosen = _icon.ShowMenu(items, x, y); }
finally { _menuOpen = false; }
Refresh();
if (chosen is { } activated) Act(activated);
}

    void Act(TrayItem row)
    {
    if (_disposed) return;
    (TrayInputs inputs, ReadingStatus _) = Read();
    switch (row.Kind)
{
case TrayItemKind.PauseResume when TrayModel.CanPauseResume(inputs):
    _model.Transport.PlayPause();
    break;
case TrayItemKind.HiddenFromSharing when TrayModel.CanToggleSharing(inputs):
    // The flip is based on the value just read, so the new setting is the opposite of what the
    // menu reflected at the time of the click.
    _settings.Update(s => s with { HideFromScreenSharing = !inputs.HiddenFromSharing });
    break;
case TrayItemKind.Stop when TrayModel.CanStop(inputs):
    Stop(inputs.Stage);
    break;
case TrayItemKind.ShowPrompter:
    _hub.BringForward();
    break;
}
}

void Stop(TalkStage stage)
{
// A completed talk is ended by closing the hub, and during the countdown StartCommand is executed;
// only otherwise does StopCommand run, and only if it can execute.
if (stage == TalkStage.Finished) { _hub.Close(); return; }
if (_model.CountingDown) { _model.StartCommand.Execute(null); return; }
if (_model.StopCommand.CanExecute(null)) _model.StopCommand.Execute(null);
}
    }
