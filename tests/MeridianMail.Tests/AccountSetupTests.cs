/*
 * Drives the account setup view model against the local mail server. A correct password must raise
 * LoginSucceeded and persist an account that a second view model can read back. A wrong password
 * must leave settings empty. An address without a dotted domain must be refused before any
 * connection. Each test builds its own settings and database in the constructor and hands them to
 * the view model, so the assertions read exactly what it stored.
 */
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

public class AccountSetupTests : TestEnvironment
{
    private readonly SettingsService _settings;
    private readonly DatabaseService _db;
    private readonly AccountSetupViewModel _vm;

    public AccountSetupTests()
    {
        // Built here, not in field initializers, so that they see this test's data folder.
        _settings = new SettingsService();
        _db = new DatabaseService();
        var google = new GoogleOAuthStandIn();
        // One GoogleOAuthStandIn instance goes to the IMAP service, the SMTP service and the view
        // model alike.
        _vm = new AccountSetupViewModel(new ImapService(google), new SmtpService(google), google, _settings, _db);
    }

    private void FillLocalServer(string password) => MailServer.Fill(_vm, "alice", password);

    [Fact]
    public async Task Connect_with_password_signs_in_and_stores_the_account_protected()
    {
        var succeeded = false;
        _vm.LoginSucceeded += () => succeeded = true;
        FillLocalServer(MailServer.Password("alice"));

        await _vm.ConnectCommand.ExecuteAsync(null);

        // StatusMessage is the failure text, so a failed sign-in reports the view model's own
        // explanation.
        Assert.True(succeeded, _vm.StatusMessage);
        var json = _settings.Get<string>("account")!;
        // The raw password must be absent from the stored JSON, yet a view model over a brand-new
        // SettingsService must recover it, so the stored form has to be reversible.
        Assert.DoesNotContain(MailServer.Password("alice"), json);
        var google = new GoogleOAuthStandIn();
        var restarted = new AccountSetupViewModel(new ImapService(google), new SmtpService(google), google, new SettingsService(), _db);
        var saved = restarted.TryLoadSavedAccount();
        Assert.Equal(MailServer.Password("alice"), saved!.Password);
        Assert.Equal(MailServer.Host, saved.ImapHost);
        // Signing in must not pull any mail into the database by itself.
        Assert.Equal(0, _db.GetEmailCount());
    }

    [Fact]
    public async Task Wrong_password_gives_the_providers_guidance_and_saves_nothing()
    {
        FillLocalServer("not-the-password");

        await _vm.ConnectCommand.ExecuteAsync(null);

        Assert.Equal(EmailProviderProfile.FromEmail(MailServer.Address("alice")).BuildAuthenticationGuidance(), _vm.StatusMessage);
        Assert.Null(_settings.Get<string>("account"));
        Assert.False(_vm.IsConnected);
    }

    [Fact]
    public async Task An_address_without_a_dotted_domain_asks_for_a_valid_address()
    {
        FillLocalServer("x");
        // Overwrites the address that Fill set; localhost has no dot in its domain part.
        _vm.Email = "alice@localhost";

        await _vm.ConnectCommand.ExecuteAsync(null);

        Assert.Equal("Enter a valid email address first.", _vm.StatusMessage);
        // After the refusal, the command must also report that it cannot run.
        Assert.False(_vm.CanConnect);
    }

    public override void Dispose()
    {
        _db.Dispose();
        base.Dispose();
    }
}
