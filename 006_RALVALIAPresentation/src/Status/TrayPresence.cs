namespace RALVALIA.Presentation.Status;

/// <summary>TrayPresence.</summary>
public static class TrayPresence
{
	/// <summary>
	/// True when the tray should be shown: the presenter has shown it and it has not stepped aside.
	/// </summary>
	public static bool Visible(bool steppedAside, bool shownByPresenter) => !steppedAside && shownByPresenter;
}
