/*
 * Inverts a boolean for bindings: only a boxed true gives false, and null or non-boolean input
 * gives true.
 */
using Microsoft.UI.Xaml.Data;

namespace RALVALIA.App.Slides.Home;

public sealed class SlidesInverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
