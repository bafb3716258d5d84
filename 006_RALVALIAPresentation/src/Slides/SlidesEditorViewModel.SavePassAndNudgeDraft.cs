/*
 * Holds helper state for the slides editor's save and canvas-nudge work: retry delays, a
 * grouped-primary check, a save-pass completion signal, and a snapshot of a nudged selection that
 * keeps its starting frames apart from its working frames.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Four delays in milliseconds, rising from 100 to 1000.
    /// </summary>
    private static readonly int[] SaveRetryDelaysMs = [100, 250, 500, 1_000];

    private bool IsGroupedPrimaryElement(DisplayElement element) => element.SourceId == _summary.Selection.PrimaryId && element.GroupId != null;

    private sealed class SavePass
    {
        /// <summary>
        /// Continuations run asynchronously, so awaiters don't resume inline on the thread that
        /// completes the pass.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class CanvasNudgeDraft(string slideId, int slideIndex, long revision, string[] selectedIds, string primaryId, SelectionMovable movable)
    {
        internal string SlideId { get; } = slideId;
        internal int SlideIndex { get; } = slideIndex;
        internal long Revision { get; } = revision;
        internal string[] SelectedIds { get; } = selectedIds;
        internal string PrimaryId { get; } = primaryId;
        /// <summary>
        /// Each frame is copied with an empty with, so changes to the working frames leave these
        /// originals untouched; a repeated id would make ToDictionary throw.
        /// </summary>
        internal Dictionary<string, RectValue> OriginalFrames { get; } = movable.Elements.ToDictionary(element => element.Id, element => element.Frame with { }, StringComparer.Ordinal);
        internal Dictionary<string, RectValue> Frames { get; set; } = movable.Elements.ToDictionary(element => element.Id, element => element.Frame with { }, StringComparer.Ordinal);
        internal bool Failed { get; set; }
    }
}
