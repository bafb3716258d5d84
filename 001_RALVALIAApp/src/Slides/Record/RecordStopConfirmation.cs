/*
 * Gives the stop-recording confirmation its own automation peer, so assistive technology sees a
 * modal window instead of a plain content control. The peer reports the Window control type and
 * answers the Window pattern itself. A Close request made through automation runs the
 * keep-recording callback passed to the constructor, so dismissing the confirmation that way
 * carries on with the take.
 */
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Record;

/// <summary>The temporary modal surface. AutomationProperties alone does not change its control type.</summary>
internal sealed partial class RecordStopConfirmation : ContentControl
{
    private readonly Action _keepRecording;

    public RecordStopConfirmation(Action keepRecording)
    {
        _keepRecording = keepRecording;
        // The control itself is not a tab stop, so keyboard focus goes to its content.
        IsTabStop = false;
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new DialogPeer(this);

    private sealed partial class DialogPeer : FrameworkElementAutomationPeer, IWindowProvider
    {
        private readonly RecordStopConfirmation _owner;

        public DialogPeer(RecordStopConfirmation owner) : base(owner) => _owner = owner;

        public bool IsModal => true;
        public bool IsTopmost => false;
        public bool Maximizable => false;
        public bool Minimizable => false;
        public Microsoft.UI.Xaml.Automation.WindowInteractionState InteractionState
            => Microsoft.UI.Xaml.Automation.WindowInteractionState.Running;
        public Microsoft.UI.Xaml.Automation.WindowVisualState VisualState
            => Microsoft.UI.Xaml.Automation.WindowVisualState.Normal;
        public void Close() => _owner._keepRecording();
        public bool WaitForInputIdle(int milliseconds) => true;
        public void SetVisualState(Microsoft.UI.Xaml.Automation.WindowVisualState state)
        {
            // Only Normal is accepted; an attempt to minimize or maximize through automation
            // throws.
            if (state != Microsoft.UI.Xaml.Automation.WindowVisualState.Normal)
            {
                throw new InvalidOperationException("This dialog cannot be minimized or maximized.");
            }
        }

        protected override string GetClassNameCore()
            => nameof(RecordStopConfirmation);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Window;

        /// <summary>
        /// The peer serves as its own Window pattern provider; every other pattern falls back to
        /// the base peer.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Window ? this : base.GetPatternCore(patternInterface);
    }
}
