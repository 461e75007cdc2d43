using System.Windows;
using System.Windows.Controls;

namespace LorraLia.Loader.Hub.Views;

/// <summary>
/// The hub login panel's template. A password box cannot be bound, so its change hands the
/// password to the view model.
/// </summary>
public partial class HubConnectionStatusView
{
    public HubConnectionStatusView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        ((HubConnectionStatusViewModel)passwordBox.DataContext).Password = passwordBox.SecurePassword;
    }
}
