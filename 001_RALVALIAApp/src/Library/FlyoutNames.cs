using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Library;

/// <summary>Names a menu for screen readers: a menu's own presenter has no name otherwise.</summary>
internal static class FlyoutNames
{
    public static void Name(MenuFlyout menu, string name)
    {
        var style = new Style(typeof(MenuFlyoutPresenter));
        style.Setters.Add(new Setter(AutomationProperties.NameProperty, name));
        menu.MenuFlyoutPresenterStyle = style;
    }
}
