using System.Windows;
using MeridianMail.Services;
using MeridianMail.ViewModels;
using MeridianMail.Views;

namespace MeridianMail;

/// <summary>
/// The window: a frame that shows account setup, then the inbox once signed in.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AccountSetupViewModel _setup;

    public MainWindow()
    {
        InitializeComponent();
        _setup = App.GetService<AccountSetupViewModel>();
        var settings = App.GetService<SettingsViewModel>();
        _setup.LoginSucceeded += () =>
        {
            settings.LoadAccountEmail();
            MainFrame.Navigate(new InboxView());
        };
        // A sign-out empties the mailbox cache and leaves the setup page blank; SettingsView then
        // navigates to it.
        settings.SignedOut += _setup.ClearSignedOutAccount;
        App.GetService<InboxViewModel>().NewMailArrived += NotificationService.ShowNewEmail;
        NotificationService.Register(this);
    }

    /// <summary>
    /// With a saved account the setup page shows while it signs in by itself; LoginSucceeded then
    /// opens the inbox, and a failure stays on the setup page with its message.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var account = _setup.TryLoadSavedAccount();
        MainFrame.Navigate(new AccountSetupView());
        if (account is null)
            return;

        _setup.LoadSavedAccountIntoView(account, prepareForAutoSignIn: true);
        await _setup.ConnectCommand.ExecuteAsync(null);
    }

    public void NavigateToLogin(string? message)
    {
        _setup.StatusMessage = message ?? string.Empty;
        MainFrame.Navigate(new AccountSetupView());
    }
}
