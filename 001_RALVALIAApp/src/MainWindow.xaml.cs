using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.App.Editor;
using RALVALIA.App.FirstRun;
using RALVALIA.App.Platform;
using RALVALIA.App.Practice;
using RALVALIA.App.Shell;
using RALVALIA.Presentation;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Core.Practice;
using RALVALIA.Core.Library;
using RALVALIA.Core.Pace;
using RALVALIA.App.Prompter;
using RALVALIA.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Windows.Input;
using System.Runtime.InteropServices;
using RALVALIA.App.Slides.QuickDeck;
using RALVALIA.App.Slides.Host;
using RALVALIA.Presentation.Slides;
using RALVALIA.App.Slides.Rendering;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace RALVALIA.App;

/// <summary>
/// The home window: a slim title bar, the library beside the editor, and the first-run hero over them.
/// </summary>
public sealed partial class MainWindow : Window
{
	/// <summary>The window's size while it is held out of sight at birth.</summary>
	private const int DefaultWidth = 1040, DefaultHeight = 640;

	/// <summary>Coalesces the flurry of resize and move events into one write.</summary>
	private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

	private readonly SettingsStore _settings;
	private readonly ScriptEditorViewModel _editor;
	private readonly IScriptLibrary _scripts;
	private readonly DispatcherQueueTimer _licenseCheck;
	private readonly DispatcherQueueTimer _saveWindow;
	private readonly FirstReadHandOff _handOff;
	private readonly PaceWiring _paceWiring;
	private readonly Action _focusTitle;
	private readonly PracticeSheet _practiceSheet;
	private readonly ScriptEditorView _editorView;

	/// <summary>True once a close has been confirmed and may go through.</summary>
	private bool _quitConfirmed;
	private bool _asking;
	private bool _saveBlocksShutdown;
	private bool _practiceSheetOpen;
	private double _minimumWidth = HomeWindowFrame.MinimumWidth;
	private QuickDeckScriptEditorBinding? _quickDeck;
	private const string UnsavedQuitTitle = "RALVALIA couldn't save your changes";

	public MainWindow(
		MainViewModel viewModel,
		SettingsStore settings,
		LibraryViewModel library,
		ScriptEditorViewModel editor,
		ITextServices text,
		IFileImport import,
		HomeStatusBar statusBar,
		IScriptLibrary scripts,
		FirstReadHandOff handOff,
		PaceController pace,
		IPaceEtaSource paceEta,
		IInputDeviceChoice input)
	{
		_handOff = handOff;
		_paceWiring = new PaceWiring(viewModel, pace, paceEta, DispatcherQueue);
		_practiceSheet = new PracticeSheet(this, input);

		ViewModel = viewModel;
		Library = library;
		_settings = settings;
		_editor = editor;
		_scripts = scripts;

		// Birth may be held out of sight, so the user never sees a window that snaps
		// from one place to another.
		WindowReveal.Cancel(NativeWindow.Handle(this));
		if (HoldAtBirth)
		{
			// A far-off-screen position keeps the window out of sight until ReleaseFromHold moves
			// it. DefaultWidth by DefaultHeight is only a placeholder until RestoreWindow sizes
			// it.
			AppWindow.MoveAndResize(new RectInt32(-30_000, -30_000, DefaultWidth, DefaultHeight));
		}

		InitializeComponent();
		WindowIcon.Apply(this);

		ExtendsContentIntoTitleBar = true;
		AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
		Backdrops.Apply(this);

		Home.Attach(viewModel, library, settings, import, this, statusBar);
		SetTitleBar(Home.TitleBarElement);
		UpdateCaptionInset();
		Home.SizeChanged += (_, _) => UpdateCaptionInset();

		var editorView = new ScriptEditorView(editor, text, pace);
		_editorView = editorView;
		Home.SetEditor(editorView);
		_focusTitle = editorView.FocusTitle;

		var scale = NativeWindow.Scale(this);
		// This must be set before ApplyMinimumSize, which does not grow the window while it is
		// held out of sight.
		_heldOutOfSight = HoldAtBirth;

		ApplyMinimumSize();

		// What the window was when this user last left it.
		if (!_heldOutOfSight)
		{
			RestoreWindow(settings.Current, scale);
		}

		// The sidebar sets the window's real floor.
		Home.MinimumWidthChanged += (_, _) => ApplyMinimumSize();

		// The floor is in DIPs, so it shifts with DPI; reapply it when XAML reports a change.
		Root.Loaded += (_, _) =>
		{
			if (Root.XamlRoot is XamlRoot xamlRoot)
			{
				xamlRoot.Changed += (_, _) => ApplyMinimumSize();
			}
		};

		// Trial and license upkeep: the trial is refreshed every minute, the license checked every hour.
		_licenseCheck = DispatcherQueue.CreateTimer();
		_licenseCheck.Interval = TimeSpan.FromHours(1);
		var trialCheck = new Microsoft.UI.Xaml.DispatcherTimer() { Interval = TimeSpan.FromMinutes(1) };
		trialCheck.Tick += (_, _) => ViewModel.RefreshTrial();
		trialCheck.Start();
		Closed += (_, _) => trialCheck.Stop();
		// Each hourly tick runs the license check through UiDispatch.Run.
		_licenseCheck.Tick += (_, _) => UiDispatch.Run(() => ViewModel.CheckLicenseWhenDueAsync());
		_licenseCheck.Start();
		// One check runs at startup rather than an hour later. CheckLicenseWhenDueAsync decides
		// whether it is due.
		ViewModel.CheckLicenseWhenDueAsync();

		// Window shape persistence.
		_saveWindow = DispatcherQueue.CreateTimer();
		_saveWindow.Interval = SaveDelay;
		_saveWindow.IsRepeating = false;
		_saveWindow.Tick += (_, _) => UiDispatch.Run(SaveWindowState);
		AppWindow.Changed += OnAppWindowChanged;

		// On a Windows logoff or shutdown, save before the session ends, and refuse
		// to end it when saving fails.
		NativeWindow.OnSessionEnding(this,
			onEnding: () =>
			{
				// At this point the session is already ending, so the flush result is not used to
				// stop it.
				SessionEnding?.Invoke();
				TryFlushNativeBeforeQuit();
			},
			requestStop: () => TrySaveBeforeQuit()
			                  && (CanEndSystemSession?.Invoke() ?? true)
			                  && TryFlushNativeBeforeQuit());

		Activated += (_, args) =>
		{
			// A shown window that activates comes out of its birth hold.
			if (args.WindowActivationState != WindowActivationState.Deactivated && NativeWindow.IsShown(this))
			{
				// Activation can arrive before the visibility change, so both paths release the
				// hold. The second call does nothing.
				ReleaseFromHold();
			}

			// Leaving the window saves the scripts.
			if (args.WindowActivationState == WindowActivationState.Deactivated)
			{
				// Every deactivation saves the scripts, including a switch to another app.
				_scripts.SaveWhenLeaving();
			}
		};

		ViewModel.PropertyChanged += OnViewModelChanged;
		Library.PropertyChanged += OnLibraryChanged;
		Library.PracticeRunAvailable = true;
		Library.PracticeRunRequested += OnPracticeRequested;
		ViewModel.PracticeResultReady += OnPracticeResult;
		Library.TitleFocusRequested += (_, _) => UiDispatch.Post(DispatcherQueue, _focusTitle);

		// The editor asking for a Script selects it in the library.
		_editor.SelectRequested += id => Library.Select(id);

		_settings.Changed += Apply;
		AppWindow.Closing += OnAppWindowClosing;
		Closed += (_, _) =>
		{
			// Quiesce every page-host surface before detaching the rest.
			_editor.CloseUi();
			Library.CloseUi();
			SkiaSurfaces.QuiesceAll();

			AppWindow.Closing -= OnAppWindowClosing;
			_licenseCheck.Stop();
			_saveWindow.Stop();
			_paceWiring.Detach();
			_settings.Changed -= Apply;
			ViewModel.PropertyChanged -= OnViewModelChanged;
			Library.PropertyChanged -= OnLibraryChanged;
			Library.PracticeRunRequested -= OnPracticeRequested;
			ViewModel.PracticeResultReady -= OnPracticeResult;
		};
		// Changed only reports later changes, so the current settings are applied once now.
		Apply(_settings.Current);

		// The library loads once the window's content has loaded.
		Root.Loaded += (_, _) => UiDispatch.Post(DispatcherQueue, DispatcherQueuePriority.Low, () =>
			LoadLibraryAsync());

	}
	/// <summary>
	/// Builds Quick Deck once, when the slides engine runs beside the app. Its services are
	/// resolved only when first needed, and the binding is disposed when the window closes.
	/// </summary>
	internal void InstallQuickDeck(
		IServiceProvider services,
		Func<SlidesWorkspace> workspace,
		Func<SlidesWorkspace?> existingWorkspace)
	{
		ArgumentNullException.ThrowIfNull(services);
		ArgumentNullException.ThrowIfNull(workspace);
		ArgumentNullException.ThrowIfNull(existingWorkspace);

		// Quick Deck is installed at most once. It is installed only when the slides engine runs
		// beside the app.
		if (_quickDeck is not null || !SlidesWorkspace.EngineBesideApp)
		{
			return;
		}

		_quickDeck = new QuickDeckScriptEditorBinding(
			_editorView,
			workspace,
			existingWorkspace,
			() => services.GetRequiredService<SmartSlidesPreferences>(),
			() => services.GetRequiredService<SmartSlidesAccessPolicy>().IsTalkRunning,
			() =>
			{
				// These two services are resolved before the SmartSlidesService is built, although
				// their results are not used here.
				services.GetRequiredService<SmartSlidesPreferences>();
				services.GetRequiredService<SmartSlidesTalkBinding>();
				return new SmartSlidesService(
					services.GetRequiredService<SmartSlidesAccessPolicy>(),
					services.GetRequiredService<SmartSlidesConnection>().Client,
					services.GetRequiredService<LicenseService>().GetSmartSlidesBearerToken);
			},
			services.GetService<ILogger<QuickDeckScriptEditorBinding>>(),
			door => services.GetRequiredService<IProWorkGate>()
				.Admits(door, ProWorkPlace.Home));

		Closed += (_, _) =>
		{
			_quickDeck?.Dispose();
			_quickDeck = null;
		};
	}

	public MainViewModel ViewModel { get; }

	public void SetUpdateConsent(UIElement content) => Home.SetUpdateConsent(content);

	/// <summary>
	/// Raised on the UI thread while Windows is beginning logoff or shutdown, before the
	/// settings are flushed.
	/// </summary>
	public Action? SessionEnding { get; set; }

	/// <summary>
	/// Whether Windows may proceed with ending the session once the app's own saving succeeded.
	/// False cancels the logoff; null allows it.
	/// </summary>
	public Func<bool>? CanEndSystemSession { get; set; }

	/// <summary>Whether a close that was deferred may now complete.</summary>
	public Func<bool>? CanCompleteDeferredQuit { get; set; }

	/// <summary>
	/// Flushes native-side work before a quit. Without it, a quit reports unsaved changes
	/// instead of closing.
	/// </summary>
	public Func<bool>? FlushNativeBeforeQuit { get; set; }

	/// <summary>Raised when the user asks to open the slides.</summary>
	public event EventHandler? SlidesRequested
	{
		add => Home.SlidesRequested += value;
		remove => Home.SlidesRequested -= value;
	}

	public void SetSlidesAvailable(bool available) => Home.SetSlidesAvailable(available);

	private static bool IsDown(VirtualKey key) => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down;

	public LibraryViewModel Library { get; }

	/// <summary>
	/// Loads the library, mirrors the talk lock into the editor, and runs a waiting
	/// first-run hand-off.
	/// </summary>
	private async Task LoadLibraryAsync()
	{
		await Library.LoadAsync();
		// The talk lock is copied after loading because TalkOpen may have changed before the
		// editor had a Script.
		_editor.TalkLocked = ViewModel.TalkOpen;
		ViewModel.NoteLibraryReady();

		// Take hands over a waiting first-run hand-off to run here.
		if (_handOff.Take() is { } handOff)
		{
			Home.RunHandOff(handOff);
		}
	}

	/// <summary>
	/// Saves everything before a quit, native work included. On failure the unsaved-changes
	/// notice shows and the close is no longer confirmed.
	/// </summary>
	public bool TryFlushNativeBeforeQuit()
	{
		// With no native flusher, a quit can never complete. It counts as a failed save and
		// withdraws any confirmed close.
		if (FlushNativeBeforeQuit is null)
		{
			ShowUnsavedQuitNotice();
			_quitConfirmed = false;
			return false;
		}

		if (TrySaveBeforeQuit(includeNative: true))
		{
			return true;
		}

		_quitConfirmed = false;
		return false;
	}

	/// <summary>
	/// Saves the window shape, the settings and the scripts. On failure the unsaved-changes
	/// notice shows; on success any shutdown block is lifted and that notice cleared.
	/// </summary>
	private bool TrySaveBeforeQuit(bool includeNative = false)
	{
		SaveWindowState();
		// The native flusher is passed only when asked for. The session's requestStop path calls
		// it separately afterwards.
		if (!QuitSaveGuard.TryFlush(_settings, _scripts,
		    includeNative ? FlushNativeBeforeQuit : null))
		{
			ShowUnsavedQuitNotice();
			return false;
		}

		if (_saveBlocksShutdown)
		{
			NativeWindow.UnblockShutdown(NativeWindow.Handle(this));
			_saveBlocksShutdown = false;
		}
		// Only the notice this class raised is cleared. Any other notice stays up.
		if (ViewModel.Notice?.Title == UnsavedQuitTitle)
		{
			ViewModel.Notice = null;
		}
		return true;
	}

	private void ShowUnsavedQuitNotice()
	{
		ViewModel.Notice = new Notice(
			UnsavedQuitTitle,
			"Your changes are still open. Wait for voice following to finish preparing, stop any current talk, and check that the disk has room. Then try closing RALVALIA again.",
			NoticeKind.Error,
			PersistCustomNoticeDismissal: true);
		// The shutdown block is requested only once. The flag remembers it so that
		// TrySaveBeforeQuit can lift it after a later successful save.
		if (!_saveBlocksShutdown)
		{
			_saveBlocksShutdown = NativeWindow.BlockShutdown(
				NativeWindow.Handle(this),
				"RALVALIA is waiting to save your changes.");
		}
	}

	private void Apply(AppSettings settings)
	{
		// Re-applied on every settings change and at attach time.
		NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);

		Root.RequestedTheme = Themes.ElementThemeOf(settings.Theme);
		AppWindow.TitleBar.PreferredTheme = Themes.TitleBarThemeOf(settings.Theme);
	}

	/// <summary>
	/// Puts the window back where the user left it, on whichever monitor it was on, at that monitor's size.
	/// Where the saved bounds sit entirely off screen it is sized for the primary monitor rather than
	/// shown somewhere unreachable.
	/// </summary>
	private void RestoreWindow(AppSettings settings, double scale)
	{
		if (settings.WindowBounds is { } bounds)
		{
			var saved = new RectInt32(bounds.X, bounds.Y, bounds.Width, bounds.Height);
			var display = DisplayArea.GetFromRect(saved, DisplayAreaFallback.None);
			if (display is not null)
			{
				// The saved monitor's own scale is used when it is recognised. Otherwise the
				// window's current scale is used.
				var monitorScale = NativeWindow.ScaleAt(saved.X, saved.Y, saved.Width, saved.Height);
				var work = display.WorkArea;
				var (cwidth, cheight) = HomeWindowFrame.Size(
					bounds, HomeWindowFrame.IsKnownScale(monitorScale) ? monitorScale : scale,
					_minimumWidth, HomeWindowFrame.MinimumHeight, work.Width, work.Height);
				// The saved corner, kept within the current work area.
				var (cx, cy) = HomeWindowFrame.Corner(
					bounds.X, bounds.Y, cwidth, cheight,
					work.X, work.Y, work.Width, work.Height);

				AppWindow.MoveAndResize(new RectInt32(cx, cy, cwidth, cheight));
				// Only a final size mismatch is worth a second pass.
				if (AppWindow.Size.Width != cwidth || AppWindow.Size.Height != cheight)
					AppWindow.Resize(new SizeInt32(cwidth, cheight));

				if (settings.WindowMaximized && AppWindow.Presenter is OverlappedPresenter maxPresenter)
				{
					maxPresenter.Maximize();
				}

				return;
			}
		}

		// If the saved bounds fall on no present display, the window is sized for the primary
		// monitor and not moved.
		var primary = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
		var (pwidth, pheight) = HomeWindowFrame.Size(null, scale, _minimumWidth, HomeWindowFrame.MinimumHeight,
			primary.WorkArea.Width, primary.WorkArea.Height);
		AppWindow.Resize(new SizeInt32(pwidth, pheight));

		if (settings.WindowMaximized && AppWindow.Presenter is OverlappedPresenter presenter)
		{
			presenter.Maximize();
		}
	}

	/// <summary>
	/// The window's floor: the shell's minimum width (at least 640) by 560, at the current DPI.
	/// Applied again when the shell's sidebar or the DPI changes.
	/// </summary>
	private void ApplyMinimumSize()
	{
		// The shell's width never lowers the floor below 640 DIPs. The height floor is always 560.
		_minimumWidth = Math.Max(HomeWindowFrame.MinimumWidth, Home.MinimumWidth);
		if (AppWindow.Presenter is not OverlappedPresenter presenter)
		{
			return;
		}

		var scale = NativeWindow.Scale(this);
		var width = HomeWindowFrame.Physical(_minimumWidth, scale);
		var height = HomeWindowFrame.Physical(HomeWindowFrame.MinimumHeight, scale);

		// Each presenter minimum is written only when its value differs.
		if (presenter.PreferredMinimumWidth != width)
		{
			presenter.PreferredMinimumWidth = width;
		}
		if (presenter.PreferredMinimumHeight != height)
		{
			presenter.PreferredMinimumHeight = height;
		}

		// Bring a restored window up to a newly larger minimum.
		if (!_heldOutOfSight && presenter.State == OverlappedPresenterState.Restored)
		{
			var current = AppWindow.Size;
			if (current.Width < width || current.Height < height)
			{
				AppWindow.Resize(new SizeInt32(
					Math.Max(current.Width, width), Math.Max(current.Height, height)));
			}
		}
	}

	private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
	{
		// A window that has become shown comes out of its birth hold.
		if (args.DidVisibilityChange && NativeWindow.IsShown(this))
		{
			ReleaseFromHold();
		}

		if (args.DidSizeChange || args.DidPositionChange)
		{
			UpdateCaptionInset();
			// Stopping and then starting the one-shot timer restarts the 500 ms wait. A drag that
			// fires every 100 ms writes once, 500 ms after it stops.
			_saveWindow.Stop();
			_saveWindow.Start();
		}
	}

	/// <summary>Birth was held out of sight and still is; see <see cref="ReleaseFromHold"/>.</summary>
	private bool _heldOutOfSight;

	private void UpdateCaptionInset()
	{
		// RightInset is what the caption buttons occupy, in physical pixels.
		Home.SetCaptionInset(AppWindow.TitleBar.RightInset / NativeWindow.Scale(this));
	}

	/// <summary>Whether the window is born held out of sight.</summary>
	internal static bool HoldAtBirth
	{
		get;
		set;
	}

	/// <summary>
	/// The one place Birth's hold comes off: the window goes where RestoreWindow puts it, or is
	/// centred on the primary monitor when nothing moved it. A second call does nothing.
	/// </summary>
	internal void ReleaseFromHold()
	{
		if (!_heldOutOfSight)
		{
			return;
		}

		_heldOutOfSight = false;

		var area = DisplayArea.Primary.WorkArea;
		// The window is first parked at the primary work area's corner. If RestoreWindow leaves it
		// there (no saved bounds on a present display), the check below centres it.
		AppWindow.Move(new PointInt32(area.X, area.Y));
		RestoreWindow(_settings.Current, NativeWindow.Scale(this));
		var position = AppWindow.Position;
		// The window is centred only when it is not maximised. For example, a 1920×1040 work area
		// at 0,0 with a 1040×640 window gives a corner of 440,200.
		if (position.X == area.X && position.Y == area.Y
		    && AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Maximized })
		{
			var size = AppWindow.Size;
			AppWindow.Move(new PointInt32(
				area.X + (area.Width - size.Width) / 2,
				area.Y + (area.Height - size.Height) / 2));
		}
	}

	/// <summary>
	/// Writes the window's place, size and maximised state to the settings. A minimised window
	/// keeps what was saved before, and a maximised one keeps its saved bounds.
	/// </summary>
	private void SaveWindowState()
	{
		if (_heldOutOfSight)
		{
			// Birth's frame is the hold, not the user's window (see ReleaseFromHold).
			return;
		}

		// Minimised position and size are not the user's window. Keeping the saved values lets a
		// restart open where it was.
		if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
		{
			return;
		}

		var maximised = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
		var position = AppWindow.Position;
		var size = AppWindow.Size;

		// While maximised, the previous bounds are kept, so un-maximising after a restart returns
		// to the last restored size.
		_settings.Update(settings => settings with
		{
			WindowMaximized = maximised,
			WindowBounds = maximised
				? settings.WindowBounds
				: new WindowBounds(position.X, position.Y, size.Width, size.Height)
				{
					Scale = NativeWindow.Scale(this),
				},
		});
	}

	private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(LibraryViewModel.SelectedId))
		{
			return;
		}

		_editor.ShowScript(Library.SelectedId);
	}

	private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(MainViewModel.ShowHero):
				if (!ViewModel.ShowHero)
				{
					Home.FocusLibrary();
				}

				break;

			// The editor mirrors whether a talk is open.
			case nameof(MainViewModel.TalkOpen):
				_editor.TalkLocked = ViewModel.TalkOpen;
				break;
		}
	}

	private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
	{
		// Ctrl+, opens the settings.
		if (e.Key == (VirtualKey)0xBC/*VK_OEM_COMMA*/ && IsDown(VirtualKey.Control)
		                                           && !IsDown(VirtualKey.Shift) && !IsDown(VirtualKey.Menu)
		                                           && !ViewModel.ShowHero)
		{
			e.Handled = true;
			// The key is marked handled even on auto-repeat or when the command is unavailable.
			// Holding Ctrl+, opens the settings only once.
			if (!e.KeyStatus.WasKeyDown && ViewModel.OpenSettingsCommand.CanExecute(null))
			{
				ViewModel.OpenSettingsCommand.Execute(null);
			}

			return;
		}

		// Ctrl+R starts a practice run of the selected Script when one is available.
		if (e.Key == VirtualKey.R && IsDown(VirtualKey.Control)
		                          && !IsDown(VirtualKey.Shift) && !IsDown(VirtualKey.Menu)
		                          && !ViewModel.ShowHero)
		{
			e.Handled = true;
			var library = Library;
			// A practice run needs a selection, no live talk, and practice runs to be enabled.
			if (library is not null && library.PracticeRunAvailable && !library.IsTalkLive && library.SelectedId is not null)
			{
				Library.PracticeRun(library.SelectedId.Value);
			}

			return;
		}

		// Ctrl+Enter is Play's own accelerator, behind the same gate as the Play button.
		if (e.Key == VirtualKey.Enter && IsDown(VirtualKey.Control)
		                              && !IsDown(VirtualKey.Shift) && !IsDown(VirtualKey.Menu)
		                              && !ViewModel.ShowHero)
		{
			e.Handled = true;
			if (ViewModel.StartCommand.CanExecute(null))
			{
				ViewModel.StartCommand.Execute(null);
			}

			return;
		}

		// Auto-repeated Space is ignored, as is Space while the hero covers the window.
		if (e.Key != VirtualKey.Space || e.KeyStatus.WasKeyDown || ViewModel.ShowHero)
		{
			return;
		}

		// Editable text keeps its Space; while idle, so do buttons, lists and other controls.
		var focused = FocusManager.GetFocusedElement(Root.XamlRoot);
		// Buttons and lists keep Space only while idle. During a live talk, Space drives the talk
		// wherever focus sits.
		if ((focused is TextBox { IsReadOnly: false })
		    || (focused is RichEditBox { IsReadOnly: false })
		    || (!ViewModel.IsLive
		        && focused is ButtonBase or ComboBox or ToggleSwitch or ListViewBase or ListViewItem))
		{
			return;
		}

		// Only idle offers a play, and play names its Script: with none, the same ask the
		// Play button makes is the right answer here.
		if (!ViewModel.IsLive && !Library.HasSelection)
		{
			Library.AskForScript();
			e.Handled = true;
		}
		else
		{
			ViewModel.SpaceAsync();
			e.Handled = true;
		}
	}

	/// <summary>Asks for the microphone, then starts the practice run.</summary>
	private async void OnPracticeRequested(object? sender, EventArgs args)
	{
		// The open flag stops a second sheet from opening over one already showing, including the
		// result sheet.
		if (_practiceSheetOpen
		    || !PracticeRunRules.EntryEnabled(!ViewModel.TalkOpen, Library.HasSelection, true)
		    || ViewModel.VoiceSetupReading?.Invoke() == true)
		{
			return;
		}
		_practiceSheetOpen = true;
		try
		{
			if (await _practiceSheet.ShowMicrophoneAsync(Root.XamlRoot))
			{
				await ViewModel.StartPracticeAsync();
			}
		}
		catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
		finally
		{
			_practiceSheetOpen = false;
		}
	}

	/// <summary>Shows the finished practice's result, then offers the words picked there to learn.</summary>
	private async void OnPracticeResult(PracticeResult result)
	{
		Activate();
		// The flag is set while the result shows, so a new practice request waits until this sheet
		// closes.
		_practiceSheetOpen = true;
		try
		{
			var picks = await PracticeSheet.ShowResultAsync(
				Root.XamlRoot, result, _editor.LearnWordsReady);
			if (picks is not null)
			{
				await _editorView.ShowLearnWordsAsync(picks);
			}
		}
		catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
		finally
		{
			_practiceSheetOpen = false;
		}
	}

	private void OnHeroActivate(object? sender, EventArgs e)
		=> ViewModel.ActivateFromHeroCommand.Execute(null);

	private void OnHeroContinue(object? sender, EventArgs e)
		=> ViewModel.ContinueFromHeroCommand.Execute(null);

}
