using System.Windows;
using System.Windows.Controls;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Restaurant.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();

    /// <summary>PasswordBox.Password cannot be bound: each change is copied to the view model.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = ((PasswordBox)sender).Password;
    }
}
