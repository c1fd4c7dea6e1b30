/*
 * Signs in a Gmail address through GoogleOAuthStandIn against the local mail server. It checks
 * that both tokens are stored encrypted and that a second start reconnects with a refreshed access
 * token. A saved refresh token signed under another key must end in a request to sign in again.
 * The constructor sets the signing-key environment variable before any service is built.
 * StartProgram records the IMAP services and databases it creates so that Dispose releases them
 * all.
 */
using System.Text.Json;
using MeridianMail.Models;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

/// <summary>
/// Google sign-in through the stand-in: imap.gmail.com and smtp.gmail.com reach the local dovecot and
/// postfix (tests/mailserver/start.sh), which check the stand-in's tokens with the same key.
/// </summary>
public sealed class GoogleSignInTests : TestEnvironment
{
    /// <summary>The key tests/mailserver/start.sh gives dovecot (google_key there).</summary>
    private const string SigningKey = "meridian-google-stand-in-test-key";
    private const string GmailAddress = "meridian.test@gmail.com";

    /// <summary>
    /// Collects every service any StartProgram call opens, including those from a restart, so
    /// Dispose releases them all.
    /// </summary>
    private readonly List<IDisposable> _services = [];

    public GoogleSignInTests()
        => Environment.SetEnvironmentVariable(GoogleOAuthStandIn.SigningKeyVariable, SigningKey);

    /// <summary>A new view model over new services, as at a program start.</summary>
    private AccountSetupViewModel StartProgram(out SettingsService settings)
    {
        // Each call builds a new SettingsService, and the second start reads the account that the
        // first start stored.
        var google = new GoogleOAuthStandIn();
        var imap = new ImapService(google);
        var db = new DatabaseService();
        _services.Add(imap);
        _services.Add(db);
        settings = new SettingsService();
        return new AccountSetupViewModel(imap, new SmtpService(google), google, settings, db);
    }

    [Fact]
    public async Task SignInWithGoogle_StoresProtectedTokens_AndReconnectsAfterRestart()
    {
        var vm = StartProgram(out var settings);
        var signedIn = false;
        vm.LoginSucceeded += () => signedIn = true;
        vm.Email = GmailAddress;

        await vm.SignInWithGoogleCommand.ExecuteAsync(null);

        Assert.True(signedIn, vm.StatusMessage);
        // The account is kept as JSON in the "account" setting, and both tokens must be in
        // CredentialProtector's encrypted form.
        var stored = JsonSerializer.Deserialize<EmailAccount>(settings.Get<string>("account")!)!;
        Assert.Equal(GmailAddress, stored.Email);
        Assert.True(stored.UsesGoogleOAuth);
        Assert.True(CredentialProtector.IsEncrypted(stored.AccessToken));
        Assert.True(CredentialProtector.IsEncrypted(stored.RefreshToken));

        // Tokens carry whole seconds: a second later a freshly minted one differs from the stored one.
        await Task.Delay(1100);
        var restarted = StartProgram(out _);
        var reconnected = false;
        restarted.LoginSucceeded += () => reconnected = true;
        // TryLoadSavedAccount decrypts, so the refresh token comes back in its plain "rt." form.
        var account = restarted.TryLoadSavedAccount()!;
        var savedToken = account.AccessToken;
        Assert.StartsWith("rt.", account.RefreshToken);
        // Puts the saved account into the view so that ConnectCommand signs in with it.
        restarted.LoadSavedAccountIntoView(account, prepareForAutoSignIn: true);

        await restarted.ConnectCommand.ExecuteAsync(null);

        Assert.True(reconnected, restarted.StatusMessage);
        // A different access token proves the connect refreshed it instead of reusing the stored
        // one.
        Assert.NotEqual(savedToken, account.AccessToken);
    }

    [Fact]
    public async Task SavedGoogleAccount_WithRefreshTokenNotIssuedByStandIn_AsksToSignInAgain()
    {
        var vm = StartProgram(out var settings);
        var signedIn = false;
        vm.LoginSucceeded += () => signedIn = true;
        var foreign = new EmailAccount
        {
            Email = GmailAddress,
            ImapHost = "imap.gmail.com",
            ImapPort = 993,
            SmtpHost = "smtp.gmail.com",
            SmtpPort = 587,
            UseSsl = true,
            AuthMode = "GoogleOAuth",
            // The stand-in's form for this address, signed with another key.
            RefreshToken = "rt.bWVyaWRpYW4udGVzdEBnbWFpbC5jb20.signed-elsewhere"
        };
        // Saved through CloneForStorage so that TryLoadSavedAccount can read it back like a real
        // sign-in.
        settings.Set("account", JsonSerializer.Serialize(EmailAccountProtector.CloneForStorage(foreign)));

        vm.LoadSavedAccountIntoView(vm.TryLoadSavedAccount()!, prepareForAutoSignIn: true);
        await vm.ConnectCommand.ExecuteAsync(null);

        // The refresh must fail, LoginSucceeded must not fire, and the status must ask for a new
        // sign-in.
        Assert.False(signedIn);
        Assert.StartsWith("Google sign-in expired for this mailbox", vm.StatusMessage);
    }

    public override void Dispose()
    {
        foreach (var service in _services)
            service.Dispose();
        base.Dispose();
    }
}
