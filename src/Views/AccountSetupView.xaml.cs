using System.Windows;
using System.Windows.Controls;
using MeridianMail.Helpers;
using MeridianMail.ViewModels;

namespace MeridianMail.Views;

/// <summary>
/// Account setup: address, password, server settings, Google sign-in.
/// </summary>
public partial class AccountSetupView : Page
{
    public AccountSetupViewModel? ViewModel { get; private set; }

    public AccountSetupView()
    {
        InitializeComponent();
        if (DesignMode.IsActive)
            return;

        ViewModel = App.GetService<AccountSetupViewModel>();
        DataContext = ViewModel;
        // A PasswordBox cannot be bound; it starts with the view model's password (a saved one).
        PasswordInput.Password = ViewModel.Password;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
            ViewModel.Password = PasswordInput.Password;
    }
}
