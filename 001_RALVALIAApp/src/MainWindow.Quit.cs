using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.Presentation;

namespace RALVALIA.App;

public sealed partial class MainWindow
{
	private const string QuitMidTalkTitle = "Stop the talk and quit RALVALIA?";

	/// <summary>
	/// The one Quit decision for the close control and every other quit: a running talk is
	/// confirmed away first, a deferred quit waits until it may complete, and the window closes
	/// only once everything is saved.
	/// </summary>
	private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
	{
		if (_quitConfirmed)
		{
			return;
		}
		args.Cancel = true;
		if (_asking || CanCompleteDeferredQuit?.Invoke() == false)
		{
			return;
		}
		if (QuitGuard.NeedsConfirmation(ViewModel.TalkStage))
		{
			_asking = true;
			try
			{
				var dialog = new ContentDialog
				{
					XamlRoot = Content.XamlRoot,
					Title = QuitMidTalkTitle,
					Content = "The talk stops and RALVALIA closes.",
					PrimaryButtonText = "Stop and Quit",
					CloseButtonText = "Keep Talking",
					DefaultButton = ContentDialogButton.Close,
				};
				if (await DialogFit.ShowFittedAsync(dialog) != ContentDialogResult.Primary)
				{
					return;
				}
			}
			finally
			{
				_asking = false;
			}
			if (ViewModel.StopCommand.CanExecute(null))
			{
				ViewModel.StopCommand.Execute(null);
			}
		}
		if (!TryFlushNativeBeforeQuit())
		{
			return;
		}
		_quitConfirmed = true;
		Close();
	}
}
