using System.Windows.Input;
using Microsoft.UI.Xaml;

namespace RALVALIA.App.Slides.Controls;

// An immutable description of one toolbar more-menu row.
public sealed record SlidesToolbarMenuItem(string Title,
                                           Func<Task>? Execute = null,
                                           bool IsEnabled = true,
                                           string Help = "")
{
    // A non-actionable heading row, for example the file name above a picture's
    // actions. It carries no command and stays disabled.
    public static SlidesToolbarMenuItem Heading(string title) => new(title, null, false);

    // Adapt an ICommand into an actionable row.
    public static SlidesToolbarMenuItem FromCommand(string title,
                                                    ICommand command,
                                                    object? parameter = null,
                                                    string help = "")
    {
        ArgumentNullException.ThrowIfNull(command);
        return new(title,
            () =>
            {
                // CanExecute is checked again at run time, because the command may have changed
                // since the row was built.
                if (command.CanExecute(parameter)) command.Execute(parameter);
                return Task.CompletedTask;
            },
            command.CanExecute(parameter),
            help);
    }
}
