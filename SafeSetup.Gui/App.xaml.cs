using System.Windows;

namespace SafeSetup.Gui;

/// <summary>
/// WPF entry point. This project is a thin shell over the rule engine.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // No window should ever disappear silently. If validation throws, the parent
        // needs to know rather than concluding the program ignored them.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                args.Exception.Message + "\n\n" + args.Exception.GetType().Name,
                "SafeSetup - unexpected error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // instead of letting the dispatcher shut it down.
            args.Handled = true;
        };
        base.OnStartup(e);
    }
}
