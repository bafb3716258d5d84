using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>The talk beside the slides: one block of spoken words per slide, in deck order.</summary>
public sealed class TalkPaneViewModel : ObservableObject, IDisposable
{
    private readonly ISlidesDocument _document;
    private readonly SlidesEditorViewModel _editor;
    private bool _disposed;

    public TalkPaneViewModel(ISlidesDocument document, SlidesEditorViewModel editor)
    {
        _document = document;
        _editor = editor;
    }

    public ObservableCollection<TalkBlockViewModel> Paragraphs { get; } = new();

    public bool HasPendingWords => Paragraphs.Any(block => block.HasPendingWords);

    /// <summary>
    /// Keeps one block per slide that has a talk paragraph, reusing the block of a slide seen
    /// before so typing in it is not lost.
    /// </summary>
    public void ApplySnapshot(TalkProjection projection, DeckSummary summary)
    {
        if (_disposed) return;
        var known = Paragraphs.ToDictionary(block => block.SlideId, StringComparer.Ordinal);
        var next = new List<TalkBlockViewModel>();
        var earlierVisible = false;
        foreach (var slide in summary.Slides.OrderBy(slide => slide.Index))
        {
            var paragraph = projection.Paragraphs.FirstOrDefault(item => item.SlideId == slide.Id);
            if (paragraph is not null)
            {
                if (!known.TryGetValue(slide.Id, out var block)) block = new TalkBlockViewModel(_editor, slide.Id);
                block.Update(paragraph, slide.Index == summary.Selection.SlideIndex, earlierVisible);
                next.Add(block);
            }
            earlierVisible |= !slide.Hidden;
        }
        for (var index = 0; index < next.Count; index++)
        {
            if (index < Paragraphs.Count && ReferenceEquals(Paragraphs[index], next[index])) continue;
            var old = Paragraphs.IndexOf(next[index]);
            if (old >= 0) Paragraphs.Move(old, index);
            else Paragraphs.Insert(index, next[index]);
        }
        while (Paragraphs.Count > next.Count) Paragraphs.RemoveAt(Paragraphs.Count - 1);
        OnPropertyChanged(nameof(HasPendingWords));
    }

    /// <summary>
    /// Writes every block's waiting words. At the end of a burst the words still in an open
    /// editor are taken as well.
    /// </summary>
    public async Task FlushPendingAsync(bool endBurst)
    {
        foreach (var block in Paragraphs.ToArray())
        {
            if (endBurst) block.CapturePending();
            if (block.PendingText is not { } text) continue;
            var version = block.PendingVersion;
            await _document.TalkEditAsync(new TalkEditRequest { SlideId = block.SlideId, Text = text }).ConfigureAwait(true);
            block.Acknowledge(version);
        }
        OnPropertyChanged(nameof(HasPendingWords));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var block in Paragraphs) block.DetachEditor();
        Paragraphs.Clear();
    }
}
