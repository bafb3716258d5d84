using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation;

namespace RALVALIA.App.Settings;

/// <summary>
/// The teleprompter settings page. The page renders the view model and otherwise
/// owns nothing, in particular no teleprompter logic.
/// </summary>
public sealed partial class PrompterPage : UserControl
{
    public PrompterPage(PrompterSettingsViewModel viewModel)
    {
        // The view model is assigned before InitializeComponent so the x:Bind paths read a
        // non-null source when bindings first initialize.
        ViewModel = viewModel;
        InitializeComponent();

        // Dispose the view model of this editor once the page is unloaded.
        Unloaded += (_, _) => ViewModel.Dispose();
    }

    /// <summary>
    /// Get-only, so the bound instance and the one disposed on Unloaded are always the same.
    /// </summary>
    public PrompterSettingsViewModel ViewModel { get; }
}
