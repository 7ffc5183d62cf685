using System.Windows;
using System.Windows.Navigation;

namespace SafeSetup.Gui;

/// <summary>
/// Guidance for adding a Windows account by hand, with a shortcut to the accounts page
/// in Settings.
/// </summary>
public partial class AddChildWindow : Window
{
    public AddChildWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the accounts page in Settings through its ms-settings URI, which the shell resolves;
    /// no browser is involved.
    /// </summary>
    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        Open("ms-settings:otherusers");
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marks the navigation handled so the Hyperlink does not also try to navigate inside the
        // window after the shell has opened the link.
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Launches through the shell so both web links and ms-settings URIs reach their registered
    /// handler; a launch failure shows a warning and the window stays open.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // No browser, or an SSH session with no shell to launch one — not fatal.
            System.Windows.MessageBox.Show(this, ex.Message, "Could not open",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }
}
