using System;
using System.Collections.Generic;
using System.Linq;
using RALVALIA.Core.Reading;

namespace RALVALIA.Presentation.Status;

/// <summary>TrayModel.</summary>
public static class TrayModel
{
	/// <summary>Tooltip.Maximum.</summary>
	public const int MaxTooltipLength = 127;

	/// <summary>
	/// Whether the light speaks for a reading at all (Opening counts).
	/// </summary>
	public static bool Reading(TalkStage stage) => stage is TalkStage.Opening or TalkStage.Reading or TalkStage.Paused;

	/// <summary>
	/// Reading or paused — a reading that can be paused, resumed or stopped.
	/// </summary>
	public static bool Live(TalkStage stage) => stage is TalkStage.Reading or TalkStage.Paused;

	/// <summary>The light's inputs for a given stage. The host bridges time.</summary>
	public static StatusLightInputs LightInputs(TrayInputs inputs, double? waitingSince, double now)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		return new(
			Reading: Reading(inputs.Stage),
			Paused: inputs.Paused,
			MicSilent: inputs.MicSilent,
			WaitingSince: waitingSince,
			GettingReady: inputs.GettingReady || inputs.Stage == TalkStage.Opening,
			Now: now);
	}

	/// <summary>State.Word.</summary>
	public static string StateWord(StatusLightState state) => state switch
	{
		StatusLightState.Idle => "Not reading",
		StatusLightState.Following => "Following",
		StatusLightState.Waiting => "Waiting for you",
		StatusLightState.Paused => "Paused",
		StatusLightState.CantHearMic => "Can’t hear the microphone",
		_ => throw new ArgumentOutOfRangeException(nameof(state)),
	};

	/// <summary>The state named aloud.</summary>
	public static string AccessibilityLabel(StatusLightState state, bool hiddenFromSharing) =>
		TrayCopy.Accessibility(StateWord(state), hiddenFromSharing);

	/// <summary>The tooltip. Kept short — it truncates.</summary>
	public static string Tooltip(string statusTitle, bool hiddenFromSharing)
	{
		ArgumentNullException.ThrowIfNull(statusTitle);
		var text = TrayCopy.Accessibility(statusTitle, hiddenFromSharing);
		// Cuts to one character under the limit so the appended ellipsis keeps the total at
		// exactly MaxTooltipLength. For example, 200 characters become 126 plus "…", giving 127.
		return text.Length <= MaxTooltipLength ? text : text[..(MaxTooltipLength - 1)] + "…";
	}

	/// <summary>
	/// The glyph's shape: the plain mark unless the menu carries the status.
	/// </summary>
	public static StatusLightShape GlyphShape(ReadingStatus status, bool hostShowsIt)
	{
		ArgumentNullException.ThrowIfNull(status);
		if (!ReadingStatusOwnership.MenuCarriesStatus(status, hostShowsIt))
			return StatusLightShape.Mark;
		return StatusLight.ShapeOf(StatusLight.Light(status.Kind));
	}

	/// <summary>The menu, and exactly when each row is live.</summary>
	public static IReadOnlyList<TrayItem> Items(
		StatusLightState state,
		TrayInputs inputs,
		bool holdToStop = true,
		bool recoveryClick = false)
	{
		ArgumentNullException.ThrowIfNull(inputs);

		var live = Live(inputs.Stage);
		// Pause is refused during a Reading that has not settled yet, but a Paused reading can
		// still resume while GettingReady is true. CanPauseResume does not apply that GettingReady
		// rule, so it can answer true for a row the menu shows disabled.
		var canPause = live && !inputs.IsStopping && (inputs.Stage != TalkStage.Reading || !inputs.GettingReady);
		var canStop = CanStop(inputs);
		// Finished always reads "Done". The ellipsis form appears only for a live reading with
		// hold-to-stop on whose share window is visible or minimized. Every other case, Idle
		// included, reads a plain "Stop".
		var stop = inputs.Stage == TalkStage.Finished
			? "Done"
			: holdToStop && (inputs.StageVisible || inputs.StageMinimized) && live ? "Stop Reading…" : "Stop";
		var items = new List<TrayItem>
		{
			new(TrayItemKind.Header, inputs.Stage == TalkStage.Finished ? "Done" : StateWord(state), false, false, null),
			Separator,
		};
		// The Show Prompter row and its separator appear only while minimized, so row positions
		// shift. Find rows by Kind, not by index.
		if (inputs.StageMinimized)
		{
			items.Add(new TrayItem(TrayItemKind.ShowPrompter, "Show Prompter", true, false, null));
			items.Add(Separator);
		}
		items.Add(new TrayItem(TrayItemKind.PauseResume, inputs.Stage == TalkStage.Paused ? "Resume" : "Pause", canPause, false, null));
		// Show My Place is added only when recoveryClick is set, and it is enabled only during a
		// live reading.
		if (recoveryClick)
			items.Add(new TrayItem(TrayItemKind.ShowMyPlace, "Show My Place", live, false, null));
		items.Add(Separator);
		// The checked state mirrors HiddenFromSharing even while the row is disabled. The hint
		// text appears only in a remote session.
		items.Add(new TrayItem(TrayItemKind.HiddenFromSharing, "Hidden from Screen Sharing", inputs.SharingToggleEnabled && !inputs.RemoteSession, inputs.HiddenFromSharing, inputs.RemoteSession ? "Not available in a remote session" : null));
		items.Add(Separator);
		items.Add(new TrayItem(TrayItemKind.Stop, stop, canStop, false, null));
		return items;
	}

	/// <summary>The menu with its header row retitled to the given status line.</summary>
	public static IReadOnlyList<TrayItem> WithStatusHeader(IReadOnlyList<TrayItem> items, string statusTitle)
	{
		ArgumentNullException.ThrowIfNull(items);
		// Every Header row is retitled, and all other rows pass through unchanged. A null
		// statusTitle is not rejected here.
		return [.. items.Select(item => item.Kind == TrayItemKind.Header ? item with { Title = statusTitle } : item)];
	}

	/// <summary>
	/// Whether pause/resume is possible: not while stopping, and only during a live reading.
	/// </summary>
	public static bool CanPauseResume(TrayInputs inputs)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		return !inputs.IsStopping && Live(inputs.Stage);
	}

	/// <summary>
	/// Whether "Hidden from Screen Sharing" may be clicked — off while the toggle is disabled
	/// and in a remote session.
	/// </summary>
	public static bool CanToggleSharing(TrayInputs inputs)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		return inputs.SharingToggleEnabled && !inputs.RemoteSession;
	}

	/// <summary>
	/// Whether the reading can be stopped: not while already stopping, and not when idle.
	/// </summary>
	public static bool CanStop(TrayInputs inputs)
	{
		ArgumentNullException.ThrowIfNull(inputs);
		// Finished still allows Stop, which shows as "Done" and dismisses the finished reading.
		// Only Idle and an in-progress stop disable it.
		return !inputs.IsStopping && inputs.Stage != TalkStage.Idle;
	}

	/// <summary>Separator.</summary>
	public static TrayItem Separator { get; } = new(TrayItemKind.Separator, "", true, false, null);
}
