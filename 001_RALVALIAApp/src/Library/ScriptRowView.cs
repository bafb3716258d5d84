using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace RALVALIA.App.Library;

/// <summary>One library row: its script row drawn with the shared <see cref="ScriptRowTemplate"/>.</summary>
public sealed class ScriptRowView : ContentControl
{
    private static ScriptRowTemplate? s_templates;

    public ScriptRowView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ContentTemplate = (DataTemplate)(s_templates ??= new ScriptRowTemplate())["ScriptRowTemplate"];
        // The row's view model is the item the list hands this view as its data context.
        SetBinding(ContentProperty, new Binding());
    }
}
