/*
 * Wraps one template set as a selectable gallery entry that the owning view model builds with four
 * callbacks: one to open the design, one to say whether opening is allowed now, one to fetch the
 * full preview, and one to report an error message. Text and accessibility labels are computed
 * from the current set on every read. LoadPreviewAsync swaps in the set that the preview callback
 * returns and raises change notifications for the preview-related properties. The owner sets
 * IsCurrent to mark the design already in use.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>A curated design to try before writing.</summary>
public sealed class GalleryDesignItem(
	TemplateSetInfo set,
	Func<Task> open,
	Func<bool> canOpen,
	Func<Task<TemplateSetInfo>> loadPreview,
	Action<string> reportError) : ObservableObject
{
	private TemplateSetInfo _set = set;
	private Task? _previewLoad;
	private bool _isCurrent;

	public string Id => _set.Id;
	public string Name => _set.Name;
	public string Collection => _set.Collection;
	public string FieldId => _set.AcademicField?.Id ?? "";
	public string FieldName => _set.AcademicField?.Name ?? "";
	public bool HasField => FieldName.Length > 0;
	public string Summary => _set.Summary.Length > 0
		? _set.Summary
		: "Start a presentation in " + Name;
	public string OpenName => "Open " + Name;
	public string AutomationId => "SlidesGalleryDesign-" + Id;
	public bool IsCurrent
	{
		get => _isCurrent;
		internal set
		{
			if (SetProperty(ref _isCurrent, value))
				OnPropertyChanged(nameof(ChooseName));
		}
	}
	public string ChooseName => IsCurrent
		? Name + ", current design"
		: "Choose " + Name;
	public IReadOnlyList<AssetBytes> Assets => _set.Assets;
	public string OpenHint => "Opens a new presentation in this design, ready to write.";
	public DisplayList Preview => _set.Preview;
	/// <summary>
	/// Strip slots 0, 1 and 2 feed the number, quote and chart thumbnails; a strip with fewer
	/// entries yields a default DisplayList for each missing slot.
	/// </summary>
	public DisplayList NumberPreview =>
		_set.Strip.ElementAtOrDefault(0);
	public DisplayList QuotePreview =>
		_set.Strip.ElementAtOrDefault(1);
	public DisplayList ChartPreview =>
		_set.Strip.ElementAtOrDefault(2);
	public IAsyncRelayCommand OpenCommand { get; } = new AsyncRelayCommand(open, canOpen);

	/// <summary>
	/// The first call starts the load and stores its task, and every later call gets that same task
	/// back; because failures are caught inside, a failed load completes normally and is not
	/// retried.
	/// </summary>
	public Task LoadPreviewAsync() => _previewLoad ??= LoadPreviewCoreAsync();

	private async Task LoadPreviewCoreAsync()
	{
		// One request per design; the task is kept and reused.
		try
		{
			// The whole set is replaced, but only the preview-related properties are announced, so
			// labels such as Name keep showing their earlier values until something else rereads
			// them.
			_set = await loadPreview();
			OnPropertyChanged(nameof(Preview));
			OnPropertyChanged(nameof(Assets));
			OnPropertyChanged(nameof(NumberPreview));
			OnPropertyChanged(nameof(QuotePreview));
			OnPropertyChanged(nameof(ChartPreview));
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception error)
		{
			reportError(error.Message);
		}
	}
}
