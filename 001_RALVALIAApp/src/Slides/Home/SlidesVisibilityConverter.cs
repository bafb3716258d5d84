/*
 * Turns a bound value into visibility: only boolean true shows, and the binding can never be
 * written back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace RALVALIA.App.Slides.Home;

public sealed class SlidesVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Boolean true shows; anything else, including null, collapses.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Reverse conversion is unsupported; bindings using this must be one-way.
        throw new NotSupportedException();
    }
}
