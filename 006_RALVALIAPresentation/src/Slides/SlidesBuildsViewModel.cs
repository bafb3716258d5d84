using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>One choice of effect or trigger: the stored id and the words shown.</summary>
public sealed record SlidesBuildChoice(string Id, string Name);

/// <summary>An object on the slide a build can point at.</summary>
public sealed record SlidesBuildObject(string Id, string Name);

/// <summary>The builds of the selected slide, in play order, and the reveal toggle for the selected object.</summary>
public sealed class SlidesBuildsViewModel : ObservableObject
{
    private readonly ISlidesDocument _document;
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private IReadOnlyList<SlidesBuildRowViewModel> _builds = [];
    private bool _canEditBuilds;

    public SlidesBuildsViewModel(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        Reveal = new RevealToggle(document);
    }

    public RevealToggle Reveal { get; }
    public IReadOnlyList<SlidesBuildRowViewModel> Builds { get => _builds; private set => SetProperty(ref _builds, value); }
    public bool CanEditBuilds { get => _canEditBuilds; private set => SetProperty(ref _canEditBuilds, value); }

    public bool IsExpanded(string buildId) => _expanded.Contains(buildId);

    public void ToggleExpanded(string buildId)
    {
        if (!_expanded.Remove(buildId)) _expanded.Add(buildId);
        foreach (var row in Builds.Where(row => row.Id == buildId)) row.NotifyExpanded();
    }

    /// <summary>Reads the selected slide's builds from the presentation plan and its objects from its display list.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_document.IsDisposed) return;
        var summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
        var slide = summary.Slides.FirstOrDefault(item => item.Index == summary.Selection.SlideIndex);
        if (slide is null)
        {
            CanEditBuilds = false;
            Builds = [];
            return;
        }
        var plan = await _document.PresentPlanAsync(cancellationToken).ConfigureAwait(true);
        var list = await _document.SlideDisplayListAsync(slide.Id, 1, null, cancellationToken).ConfigureAwait(true);
        var objects = list.Elements.Where(element => element.Editable && element.SourceId.Length > 0)
            .GroupBy(element => element.SourceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SlidesBuildObject(group.Key, group.Select(element => element.Name).FirstOrDefault(name => name.Length > 0) ?? group.First().Kind))
            .ToArray();
        CanEditBuilds = true;
        Builds = plan.Builds.Where(build => build.SlideIndex == slide.Index)
            .Select((build, index) => new SlidesBuildRowViewModel(this, build, index, objects)).ToArray();
    }
}
