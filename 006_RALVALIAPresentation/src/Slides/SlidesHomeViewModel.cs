/*
 * Drives the Slides start page: it loads recent decks and the design catalog side by side, filters
 * the catalog into Designs by collection and academic field, and opens a design, a picked file or
 * a recent deck in an editor. IsBusy is the shared gate: an open sets it, returns early while it
 * is set, and every command's can-execute rechecks it. The _lifetime token is cancelled on
 * Dispose, so any load or open still awaiting drops its result. A newly created or opened document
 * is disposed in the finally block unless the navigator took it by showing the editor.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RALVALIA.Core.Licensing;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// A deck to open: a file the person chose, or a curated template.
/// </summary>
public sealed class SlidesHomeViewModel : ObservableObject, IDisposable
{
	private readonly ISlidesCore _core;
	private readonly IRecentDecks _recents;
	private readonly ISlidesNavigator _navigator;
	private readonly ISlidesFilePicker _picker;
	private readonly ISlidesShellHost _shell;
	/// <summary>
	/// When supplied, this callback replaces the built-in new-deck path, and OpenDesignAsync then
	/// skips the pro-work admission check.
	/// </summary>
	private readonly Func<string, string, Task>? _openDesign;
	private bool _busy;
	private bool _disposed;
	// Bumped on every reload; a completion that began earlier than the latest
	// reload must not overwrite a newer one.
	private int _reload;
	/// <summary>
	/// Stays false until the first catalog load succeeds or fails; until then the count labels show
	/// the loading text.
	/// </summary>
	private bool _catalogReady;
	/// <summary>
	/// The full catalog; Designs holds only the items that pass the current filter, so
	/// notifications and MarkCurrent run over this list.
	/// </summary>
	private readonly List<GalleryDesignItem> _catalog = [];
	private readonly CancellationTokenSource _lifetime = new();
	private string _collectionId = "general";
	private string _academicFieldId = "";

	public SlidesHomeViewModel(
		ISlidesCore core,
		IRecentDecks recents,
		ISlidesNavigator navigator,
		ISlidesFilePicker picker,
		ISlidesShellHost shell,
		Func<string, string, Task>? openDesign = null)
	{
		_core = core;
		_recents = recents;
		_navigator = navigator;
		_picker = picker;
		_shell = shell;
		_openDesign = openDesign;

		ChooseFileCommand = new AsyncRelayCommand(ChooseAsync, () => !_disposed && !IsBusy);
		StartWritingCommand = new AsyncRelayCommand(() => OpenDesignAsync(DraftLook), () => !_disposed && !IsBusy);
		BackCommand = new AsyncRelayCommand(_navigator.BackAsync, () => !_disposed && !IsBusy && _navigator.CanGoBack);
		PasteTalkCommand = new AsyncRelayCommand(() => _navigator.ShowComposerAsync(DraftTalk, DraftLook), () => !_disposed && !IsBusy);
		BlankCommand = new AsyncRelayCommand(() => OpenDesignAsync("lectureLight"), () => !_disposed && !IsBusy);
		_recents.Changed += OnRecentsChanged;
	}

	public ObservableCollection<RecentDeckItem> Recents { get; } = [];
	public ObservableCollection<GalleryDesignItem> Designs { get; } = [];
	public ObservableCollection<TemplateSetField> Collections { get; } =
	[
		new() { Id = "general", Name = "General" },
		new() { Id = "academic", Name = "Academic" },
	];

	public ObservableCollection<TemplateSetField> AcademicFields { get; } =
	[
		new() { Id = "", Name = "All fields" },
	];

	public string SelectedCollectionId
	{
		get => _collectionId;
		set
		{
			// Setting the same id again returns here, so no refilter happens.
			if (!SetProperty(ref _collectionId, value))
				return;
			OnPropertyChanged(nameof(IsAcademic));
			OnPropertyChanged(nameof(SelectedCollectionIndex));
			FilterDesigns();
		}
	}

	public int SelectedCollectionIndex
	{
		// Any collection id other than "academic" reads as index 0; values other than 0 and 1 are
		// ignored.
		get => IsAcademic ? 1 : 0;
		set
		{
			if (value is 0 or 1)
				SelectedCollectionId = value == 1 ? "academic" : "general";
		}
	}

	public string SelectedAcademicFieldId
	{
		get => _academicFieldId;
		set
		{
			// Null is stored as "", which means all fields.
			if (SetProperty(ref _academicFieldId, value ?? ""))
				FilterDesigns();
		}
	}

	public bool IsAcademic => SelectedCollectionId == "academic";
	public bool CanChooseDesign => !IsBusy;
	/// <summary>
	/// With 12 items after filtering this reads "12 designs", with digits formatted in the
	/// invariant culture.
	/// </summary>
	public string DesignCountLabel => _catalogReady
		? string.Create(CultureInfo.InvariantCulture, $"{Designs.Count} designs")
		: "Loading designs…";
	public string DesignCountAccessibilityLabel => _catalogReady
		? DesignCountLabel + " in " + (IsAcademic ? "Academic" : "General")
		: "Loading designs";
	public bool HasRecents => Recents.Count > 0;
	public string? CurrentDesignId { get; private set; }

	public IAsyncRelayCommand ChooseFileCommand { get; }
	public IAsyncRelayCommand StartWritingCommand { get; }
	public IAsyncRelayCommand BackCommand { get; }
	public IAsyncRelayCommand PasteTalkCommand { get; }

	/// <summary>Opens a new deck in the built-in look.</summary>
	public IAsyncRelayCommand BlankCommand { get; }

	public bool IsBusy
	{
		get => _busy;
		private set
		{
			if (!SetProperty(ref _busy, value))
				return;
			OnPropertyChanged(nameof(CanChooseDesign));
			ChooseFileCommand.NotifyCanExecuteChanged();
			StartWritingCommand.NotifyCanExecuteChanged();
			BackCommand.NotifyCanExecuteChanged();
			PasteTalkCommand.NotifyCanExecuteChanged();
			BlankCommand.NotifyCanExecuteChanged();
			foreach (var recent in Recents)
				recent.OpenCommand.NotifyCanExecuteChanged();
			// This loop goes over _catalog rather than Designs, so items hidden by the filter also
			// recheck whether they can open.
			foreach (var design in _catalog)
				design.OpenCommand.NotifyCanExecuteChanged();
		}
	}

	private string _errorMessage = "";
	public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
	public bool HasError => ErrorMessage.Length > 0;
	public string DraftTalk { get; private set; } = "";
	public string DraftLook { get; private set; } = "lectureLight";

	public void RememberTalk(string talk, string look)
	{
		DraftTalk = talk;
		DraftLook = look;
	}

	public void MarkCurrent(string? designId)
	{
		CurrentDesignId = designId;
		foreach (var design in _catalog)
			design.IsCurrent = designId is not null && string.Equals(design.Id, designId, StringComparison.Ordinal);
	}

	public void ClearTalk() => DraftTalk = "";

	/// <summary>
	/// The recents load and the catalog load run at the same time; the returned task finishes when
	/// both have finished.
	/// </summary>
	public Task InitializeAsync() => Task.WhenAll(ReloadAsync(), LoadDesignsAsync());
	public Task InitializeDesignsAsync() => LoadDesignsAsync();

	private async Task LoadDesignsAsync()
	{
		try
		{
			// Capture once and pass it explicitly.
			var token = _lifetime.Token;
			var catalog = await _core.TemplateSetsAsync(token);
			// If Dispose ran while the request was pending, the result is dropped.
			if (_lifetime.IsCancellationRequested)
				return;
			_catalog.Clear();
			// Rebuilding AcademicFields can clear the bound selection, so the chosen id is saved
			// here and put back through the backing field, which skips a filter pass before the
			// catalog is rebuilt.
			var selectedField = SelectedAcademicFieldId;
			AcademicFields.Clear();
			AcademicFields.Add(new() { Id = "", Name = "All fields" });
			foreach (var field in catalog.Fields)
				AcademicFields.Add(field);
			_academicFieldId = selectedField;
			OnPropertyChanged(nameof(SelectedAcademicFieldId));
			// Each item's closures capture its own set and the lifetime token; the preview loader
			// asks for that single set's preview, and Single throws unless exactly one returned
			// set has that id, which the item then reports through the error callback.
			foreach (var set in catalog.Sets)
				_catalog.Add(new(
					set,
					() => OpenDesignAsync(set.Id),
					() => !_disposed && !IsBusy,
					async () => (await _core.TemplateSetsPreviewsAsync(
						new() { SetId = set.Id }, token)).Sets
						.Single(item => item.Id == set.Id),
					message =>
					{
						// Errors from preview loads that finish after disposal are not shown.
						if (!_disposed)
							SetError(message);
					}));
			// Carries the current-design mark over to the newly built items.
			MarkCurrent(CurrentDesignId);
			_catalogReady = true;
			FilterDesigns();
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception error)
		{
			// On failure the page still leaves its loading state and shows whatever _catalog holds
			// at that point.
			_catalogReady = true;
			FilterDesigns();
			SetError(error.Message);
		}
	}

	private void FilterDesigns()
	{
		Designs.Clear();
		foreach (var design in _catalog)
		{
			if (design.Collection != SelectedCollectionId)
				continue;
			// For example, with "academic" selected and a field id chosen, an academic design with
			// an empty FieldId is left out; with the "All fields" entry ("") selected, every
			// academic design is kept.
			if (IsAcademic
				&& SelectedAcademicFieldId.Length > 0
				&& design.FieldId != SelectedAcademicFieldId)
				continue;
			Designs.Add(design);
		}
		OnPropertyChanged(nameof(DesignCountLabel));
		OnPropertyChanged(nameof(DesignCountAccessibilityLabel));
	}

	public static NewDeckOptions DeckOptionsFor(string lookId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(lookId);
		// A built-in look id gives a titled deck in that look; any other id is treated as a
		// template set id, so Title and Look stay null and SetId carries the id.
		var builtIn = LookIds.All.Contains(lookId, StringComparer.Ordinal);
		return new()
		{
			Title = builtIn ? "Untitled presentation" : null,
			Look = builtIn ? lookId : null,
			SetId = builtIn ? null : lookId,
		};
	}

	public async Task OpenDesignAsync(string lookId)
	{
		if (IsBusy || _disposed || _lifetime.IsCancellationRequested)
			return;
		// The pro-work check applies only to the built-in creation path.
		if (_openDesign is null && !_navigator.AdmitsProWork(ProWorkDoor.SlidesCreate))
			return;
		IsBusy = true;
		SetError("");
		ISlidesDocument? owned = null;
		try
		{
			if (_openDesign is not null)
			{
				await _openDesign(lookId, DraftTalk);
			}
			else
			{
				owned = await _core.NewAsync(DeckOptionsFor(lookId), _lifetime.Token);
				// Throws if Dispose ran after the deck was created, so the finally block disposes
				// the new document instead of handing it to an editor.
				_lifetime.Token.ThrowIfCancellationRequested();
				await _navigator.ShowDesignEditorAsync(owned, lookId);
				owned = null; // adopted
			}
			// DraftLook is updated only after the open succeeds, so a failed open keeps the
			// previous look for Start writing.
			DraftLook = lookId;
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception error)
		{
			SetError(error.Message);
		}
		finally
		{
			owned?.Dispose();
			IsBusy = false;
		}
	}

	private void OnRecentsChanged(object? sender, EventArgs args)
		=> _shell.Dispatch(() => _ = ReloadAsync());

	private async Task ReloadAsync()
	{
		// For example, if reload A takes version 1 and reload B takes version 2 before A's list
		// arrives, A then sees 1 != 2 and discards its result.
		var version = ++_reload;
		try
		{
			var decks = await _recents.ListAsync(_lifetime.Token);
			if (_lifetime.IsCancellationRequested || version != _reload)
				return;
			Recents.Clear();
			foreach (var item in decks.Take(_recents.Limit))
				Recents.Add(new(item, OpenPathAsync, () => !_disposed && !IsBusy));
			OnPropertyChanged(nameof(HasRecents));
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception error)
		{
			SetError(error.Message);
		}
	}

	private async Task ChooseAsync()
	{
		try
		{
			var path = await _picker.OpenAsync();
			// A null path means the picker returned no file, so nothing is opened.
			if (path is not null && !_lifetime.IsCancellationRequested)
				await OpenPathAsync(path);
		}
		catch (Exception error)
		{
			SetError(error.Message);
		}
	}

	public static bool IsNativeDeck(string path) => string.Equals(
		System.IO.Path.GetExtension(path),
		".sayaslides",
		StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Whether Slides may open a path: its own format or an imported deck.
	/// </summary>
	public static bool AcceptsPath(string path)
		=> System.IO.Path.GetExtension(path).ToLowerInvariant() is
			".sayaslides" or
			".pptx" or
			".ppsx" or
			".potx" or
			".pptm" or
			".ppsm" or
			".potm" or
			".pdf" or
			".key";

	public async Task OpenPathAsync(string path)
	{
		if (IsBusy
			|| _lifetime.IsCancellationRequested || !AcceptsPath(path))
			return;
		// Imported decks are the metered motion; Slides' own file stays free.
		if (!IsNativeDeck(path) && !_navigator.AdmitsProWork(ProWorkDoor.ImportFile))
			return;
		IsBusy = true;
		SetError("");
		ISlidesDocument? owned = null;
		try
		{
			var opened = await _core.OpenAsync(path, _lifetime.Token);
			owned = opened.Document;
			// Enter an editor only once nothing cancelled the work.
			_lifetime.Token.ThrowIfCancellationRequested();
			// Recomputes the same test as IsNativeDeck; only imported decks pass their report to
			// the editor and get the review step.
			var imported = !string.Equals(System.IO.Path.GetExtension(path),
				".sayaslides", StringComparison.OrdinalIgnoreCase);
			await _navigator.ShowEditorAsync(owned, imported ? opened.Report : null);
			// The editor now owns the document; a later failure must not dispose it. Showing it
			// may close this page; the review and the recents entry go ahead even then.
			owned = null;
			if (imported)
				await _navigator.ShowImportReviewAsync(opened.Document, opened.Report);
			await _recents.RememberAsync(path);
		}
		catch (SlidesException error) when (error.Code is SlidesErrorCode.KeynoteGuideRequired)
		{
			// A Keynote file that needs the guide shows the guide instead of an error; only a
			// failure to show the guide becomes the error message.
			try { await _shell.ShowKeynoteGuideAsync(error.Message); }
			catch (Exception guideError) { SetError(guideError.Message); }
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception error)
		{
			SetError(error.Message);
		}
		finally
		{
			owned?.Dispose();
			IsBusy = false;
		}
	}

	private void SetError(string message)
	{
		ErrorMessage = message;
		// HasError is derived from ErrorMessage, so it is announced here by hand.
		OnPropertyChanged(nameof(HasError));
	}

	public void Dispose()
	{
		// A second call does nothing; the first call unsubscribes from recents, cancels pending
		// work, and then tells the commands to recheck so the view disables them.
		if (_disposed)
			return;
		_disposed = true;
		_recents.Changed -= OnRecentsChanged;
		_lifetime.Cancel();
		_lifetime.Dispose();
		ChooseFileCommand.NotifyCanExecuteChanged();
		StartWritingCommand.NotifyCanExecuteChanged();
		BackCommand.NotifyCanExecuteChanged();
		PasteTalkCommand.NotifyCanExecuteChanged();
		BlankCommand.NotifyCanExecuteChanged();
		foreach (var design in _catalog)
			design.OpenCommand.NotifyCanExecuteChanged();
	}
}
