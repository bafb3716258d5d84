namespace RALVALIA.App.Slides.Present;

/// <summary>Расширения для XAML-элементов.</summary>
internal static class TextBlockExtensions
{
    /// <summary>Устанавливает текст в TextBlock.</summary>
    public static Microsoft.UI.Xaml.Controls.TextBlock With(this Microsoft.UI.Xaml.Controls.TextBlock block, string text)
    {
        // Returns the same block so a new TextBlock can be filled and placed in one expression.
        block.Text = text;
        return block;
    }
}
