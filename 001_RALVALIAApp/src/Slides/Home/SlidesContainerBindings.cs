using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace RALVALIA.App.Slides.Home;

/// <summary>
/// WinUI reuses the same ListViewItem container for fresh and recycled rows.
/// These typed paths keep the container's accessibility name, help text and
/// item status in step with the item it currently shows, and clear whatever
/// the previous item bound to the same recycled container left behind.
/// </summary>
internal static class SlidesContainerBindings
{
    internal static void Apply(
        ContainerContentChangingEventArgs args,
        string namePath,
        string? helpPath = null,
        string? statePath = null)
    {
        // Clearing first removes values a recycled container kept from its previous item,
        // including help text or status this call won't set.
        args.ItemContainer.ClearValue(AutomationProperties.NameProperty);
        args.ItemContainer.ClearValue(AutomationProperties.HelpTextProperty);
        args.ItemContainer.ClearValue(AutomationProperties.ItemStatusProperty);

        // Recycled or empty containers stay cleared so screen readers never announce a stale row.
        if (args.InRecycleQueue || args.Item is null)
        {
            return;
        }

        // OneTime binding: the name is read when the row is shown and does not follow later item
        // changes.
        args.ItemContainer.SetBinding(AutomationProperties.NameProperty, new Binding
        {
            Source = args.Item,
            Path = new PropertyPath(namePath),
            Mode = BindingMode.OneTime
        });

        // Help text and status bind only when a path is given; otherwise they stay cleared.
        if (helpPath is not null)
        {
            args.ItemContainer.SetBinding(AutomationProperties.HelpTextProperty, new Binding
            {
                Source = args.Item,
                Path = new PropertyPath(helpPath),
                Mode = BindingMode.OneTime
            });
        }

        if (statePath is not null)
        {
            args.ItemContainer.SetBinding(AutomationProperties.ItemStatusProperty, new Binding
            {
                Source = args.Item,
                Path = new PropertyPath(statePath),
                Mode = BindingMode.OneTime
            });
        }
    }
}
