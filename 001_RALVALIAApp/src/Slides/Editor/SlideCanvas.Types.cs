/*
 * Holds the private state types behind the slide canvas's editing chrome: a record of one pointer
 * drag, a snapshot of inline text formatting, a table row or column resize in progress, and the
 * cached placement of one object's chrome. It also adds two helpers. One checks whether a pending
 * table selection request still matches the editor's state. The other raises a live-region
 * announcement for the inline field message.
 */
using Microsoft.UI;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.App.Settings;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

/// <summary>Hosts the rendered slide surface and its editing chrome.</summary>
public sealed partial class SlideCanvas : UserControl
{
    /// <summary>
    /// The eight resize handle ids run clockwise, starting at the top-left corner.
    /// </summary>
    private static readonly string[] ResizeHandleIds =
    [
        "TopLeft","Top","TopRight","Right","BottomRight","Bottom","BottomLeft","Left"
    ];
    /// <summary>
    /// Tracks one pointer gesture on the canvas. Its init-only members are fixed when the drag
    /// starts. The settable members change as the pointer moves, as modifier keys change and as the
    /// pointer is released.
    /// </summary>
    private sealed class CanvasDrag
    {
        public required SlidesEditorViewModel Origin { get; init; }
        public required DisplayList Display { get; set; }
        public required CancellationTokenSource Lifetime { get; init; }
        public required uint PointerId { get; init; }
        public required Point Start { get; init; }
        public int? Handle { get; init; }
        public string? TargetId { get; init; }
        public required double Scale { get; init; }
        public bool ExtendClick { get; init; }
        public bool TextReady { get; set; }
        public bool Released { get; set; }
        public bool GestureRequested { get; set; }
        public Point End { get; set; }
        public bool Shift { get; set; }
        public bool Alt { get; set; }
        public Task? Ready { get; set; }
        public SlidesCanvasGesture? Gesture { get; set; }
        public SlidesCanvasPreview? Preview { get; set; }
    }
    private sealed record InlineNativeFormat(string Family,float Size,
        FormatEffect Bold,FormatEffect Italic,UnderlineType Underline,Color Color,
        string Link,int Weight,float Spacing,
        FormatEffect AllCaps,FormatEffect SmallCaps,float Position);
    private sealed class TableTrackResize
    {
        internal TableTrackResize() { }
        /// <summary>
        /// This attribute lets callers use this constructor without an object initializer for the
        /// required members, because the constructor assigns them all itself.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        internal TableTrackResize(SlidesTableSnapshot snapshot, double scale, bool rows, int index, double[] tracks, SlidesEditorViewModel viewModel)
        {
            // Original and Preview start as the same array instance. Writing into Preview's
            // elements in place would therefore also change Original, while assigning a new array
            // to Preview keeps the two apart.
            Snapshot = snapshot; Scale = scale; Rows = rows; Index = index; Original = tracks; Preview = tracks; ViewModel = viewModel;
        }
        internal SlidesEditorViewModel? ViewModel { get; init; }
        internal required SlidesTableSnapshot Snapshot { get; init; }
        internal required double[] Original { get; init; }
        internal required double[] Preview { get; set; }
        internal required bool Rows { get; init; }
        internal required int Index { get; init; }
        internal required double Scale { get; init; }
        internal double Delta { get; set; }
        internal bool Completed { get; set; }
    }
    private sealed class ObjectChrome
    {
        internal string? Name { get; set; }
        /// <summary>
        /// Nullable, so an unset state stays distinct from an explicit false.
        /// </summary>
        internal bool? Selected { get; set; }
        internal bool Placed { get; set; }
        internal double Left { get; set; }
        internal double Top { get; set; }
        internal double Width { get; set; }
        internal double Height { get; set; }
        /// <summary>
        /// Starts at -1, which lies below any nonnegative layer value assigned later.
        /// </summary>
        internal int Layer { get; set; } = -1;
    }
    /// <summary>
    /// A request counts as current only when its token is not cancelled, its origin is still the
    /// active view model by reference, and its intent is the same snapshot instance now held. The
    /// view model must also still report the request's range for that snapshot. If any one of these
    /// checks fails, the request is stale.
    /// </summary>
    private bool IsTableSelectionRequestCurrent(ref TableSelectionRequest request)=>!request.token.IsCancellationRequested&&ReferenceEquals(request.origin,_viewModel)&&ReferenceEquals(request.intent,_tableSnapshot)&&request.origin.TableSelectionFor(request.intent)==request.range;
    /// <summary>Announces the inline field message to assistive technology while it is visible.</summary>
    private void AnnounceInlineFieldMessage(){if(InlineFieldMessage.Visibility!=Visibility.Visible)return;AutomationPeer? peer=FrameworkElementAutomationPeer.FromElement(InlineFieldMessage)??FrameworkElementAutomationPeer.CreatePeerForElement(InlineFieldMessage);if(peer is null)return;peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);}
}
