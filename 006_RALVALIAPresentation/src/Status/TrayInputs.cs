using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RALVALIA.Presentation.Status;

/// <summary>
/// TrayInputs.
/// Everything the tray can be rendered from: the stage plus the session's own facts, as a value
/// rather than something read off the controllers each time. Equality is by value, so an
/// unchanged set of inputs compares equal to the previous one.
/// </summary>
public sealed record TrayInputs
{
	/// <summary>
	/// The reading stage. Paused travels here too; there is no separate field to keep in step.
	/// </summary>
	public TalkStage Stage { get; init; }

	/// <summary>
	/// True while the presenter's hold-to-disclose gesture is down.
	/// </summary>
	public bool Holding { get; init; }

	/// <summary>
	/// True when the microphone has delivered nothing for long enough that "no mic" shows.
	/// </summary>
	public bool MicSilent { get; init; }

	/// <summary>
	/// A reading that has not settled yet. "Getting ready…" belongs while this is true.
	/// </summary>
	public bool GettingReady { get; init; }

	/// <summary>
	/// The tray's mirror of the hidden-from-sharing flag; true means hidden from screen sharing.
	/// </summary>
	public bool HiddenFromSharing { get; init; }

	/// <summary>
	/// Whether the "Hidden from Screen Sharing" toggle may be used.
	/// </summary>
	public bool SharingToggleEnabled { get; init; }

	/// <summary>
	/// True in a remote session, where there is no controller behind the share.
	/// </summary>
	public bool RemoteSession { get; init; }

	/// <summary>
	/// Whether the share window is minimized.
	/// </summary>
	public bool StageMinimized { get; init; }

	/// <summary>
	/// Whether the share window is on screen.
	/// </summary>
	public bool StageVisible { get; init; } = true;

	/// <summary>
	/// True while the reading is being stopped.
	/// </summary>
	public bool IsStopping { get; init; }

	/// <summary>
	/// The default instance: stage at its default value, every flag false except StageVisible,
	/// which starts true. Because equality is by value, any inputs built with no fields set compare
	/// equal to this one.
	/// </summary>
	public static TrayInputs Idle { get; } = new();

	/// <summary>True while paused, read off the stage.</summary>
	public bool Paused => Stage == TalkStage.Paused;
}
