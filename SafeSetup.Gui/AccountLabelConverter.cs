/*
 * Turns an Account into a one-line label for WPF binding: the name, the full name only when it
 * differs, a sign-in note, and an administrator marker. Converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using SafeSetup.Core;

namespace SafeSetup.Gui;

/// <summary>Shows an account as its name and full name, its sign-in kind, and whether it is an administrator.</summary>
internal sealed class AccountLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-Account value yields an empty label.
        if (value is not Account account)
        {
            return string.Empty;
        }

        // Example: name "ann", full name "Ann Lee", no Microsoft account, a non-Entra kind,
        // administrator gives "ann — Ann Lee  [administrator]".
        List<string> descriptiveParts = new() { account.Name };
        if (!string.IsNullOrWhiteSpace(account.FullName) && account.FullName != account.Name)
        {
            descriptiveParts.Add(account.FullName);
        }

        string label = string.Join(" — ", descriptiveParts);
        if (!string.IsNullOrWhiteSpace(account.MicrosoftAccount))
        {
            label += $" ({account.MicrosoftAccount})";
        }
        else if (account.Kind == AccountKind.Entra)
        {
            label += " (work or school account)";
        }

        return account.IsAdministrator ? label + "  [administrator]" : label;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
