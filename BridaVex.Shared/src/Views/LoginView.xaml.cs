using System.Windows;
using System.Windows.Controls;
using BridaVex.Shared.ViewModels;

namespace BridaVex.Shared.Views;

/// <summary>Login page of the ERP and the restaurant (the POS keeps its own).</summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // The restaurant hides this one view after a login and shows it again on logout: the box is
        // emptied each time, as the view model's password is.
        IsVisibleChanged += (_, _) => PasswordInput.Clear();
    }

    /// <summary>PasswordBox.Password cannot be bound, so each change is copied into the view model.</summary>
    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm && sender is PasswordBox pb)
            vm.Password = pb.Password;
    }
}
