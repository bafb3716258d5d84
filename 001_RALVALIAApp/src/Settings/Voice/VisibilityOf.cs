/*
 * Turns a bool into Visible or Collapsed, so false takes no layout space.
 */
using Microsoft.UI.Xaml;

namespace RALVALIA.App.Settings.Voice;

public static class VisibilityOf
{
    public static Visibility When(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
