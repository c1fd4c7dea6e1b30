/*
 * Settings page: the constructor resolves a SettingsViewModel from the app's services and makes it
 * the binding source, except in the designer, so each handler that uses the view model first
 * returns when it is null. Sign-out asks for confirmation, awaits the view model's command, then
 * has the main window show the login page.
 */
using System.Windows;
using System.Windows.Controls;
using MeridianMail.Helpers;
using MeridianMail.Services;
using MeridianMail.ViewModels;

namespace MeridianMail.Views;

/// <summary>
/// Settings view.
/// </summary>
public partial class SettingsView : Page
{
    public SettingsViewModel? ViewModel { get; private set; }

    public SettingsView()
    {
        InitializeComponent();

        // In the designer no service lookup happens, so ViewModel and DataContext stay unset.
        if (DesignMode.IsActive)
            return;

        ViewModel = App.GetService<SettingsViewModel>();
        DataContext = ViewModel;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // GoBack throws when there is no back entry, so the check guards that case.
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        var result = System.Windows.MessageBox.Show(
            "Are you sure you want to sign out?",
            "Sign Out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Navigation to login waits for sign-out to finish; answering No changes nothing.
            await ViewModel.SignOutCommand.ExecuteAsync(null);
            // Navigate to login after sign out
            if (App.MainWindow is MainWindow mainWindow)
            {
                mainWindow.NavigateToLogin(null);
            }
        }
    }

    private void StartOnLogin_Toggled(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        
        // IsChecked is bound two-way, so StartOnLogin already holds the new state: the command
        // stores it and the Run key follows it.
        ViewModel.ToggleStartOnLoginCommand.Execute(null);
        StartupRegistration.Apply(ViewModel.StartOnLogin);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
    }
}
