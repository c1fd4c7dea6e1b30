/*
 * Runs SettingsViewModel against a licence server that refuses keys, and against a sign-in through
 * GoogleOAuthStandIn. The first test shows that a saved active licence and a newly entered key
 * both leave the plan Free. The second covers the signature, contacts built from cached mail, and
 * start on login. It also checks that sign-out clears the saved account, the cache, the contacts
 * and the stored session.
 */
using System.Text.Json;
using MeridianMail.Models;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

public class SettingsTests : AiTestEnvironment
{
    [Fact]
    public async Task LicenceCommandsAgainstTheRefusingServerLeaveThePlanFree()
    {
        var settings = new SettingsService();
        // A licence activated in an earlier run, which the server no longer accepts.
        settings.Set("license", new LicenseInfo { LicenseKey = "OLD-KEY", InstanceId = "instance-1", Plan = LicensePlan.Monthly, Status = LicenseStatus.Active });
        var license = new LicenseService(settings);
        using var db = new DatabaseService();
        var vm = new SettingsViewModel(license, settings, db, new ImapService(new GoogleOAuthStandIn()));
        // Before any server check, the label comes from the saved licence alone.
        Assert.Equal("Monthly Pro", vm.CurrentPlanLabel);

        // The server refuses validation, so the licence is marked inactive and the Free plan is
        // saved, as a fresh LicenseService reads back.
        await vm.ValidateLicenseCommand.ExecuteAsync(null);
        Assert.Equal(("License inactive", "Free", "Inactive"), (vm.StatusMessage, vm.CurrentPlanLabel, vm.LicenseStatusLabel));
        Assert.Equal(LicensePlan.Free, new LicenseService(new SettingsService()).CurrentLicense.Plan);

        vm.LicenseKey = "ABCD-1234-EFGH-5678";
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.StartsWith("Activation failed", vm.StatusMessage);
        Assert.Equal("Free", vm.CurrentPlanLabel);
        Assert.False(license.CurrentLicense.IsActive);
        // Two requests reach the server, one for validation and one for activation, and the last
        // request carries the entered key as a form field.
        Assert.Equal(2, Server.RequestCount);
        Assert.Contains("license_key=ABCD-1234-EFGH-5678", Server.LastRequestBody);
    }

    [Fact]
    public async Task SignatureContactsAndSignOut()
    {
        var settings = new SettingsService();
        settings.Set("draft.userProfile", new UserDraftProfile { Signature = "old" });
        using var db = new DatabaseService();
        // Signed in with Google (the stand-in), whose saved session needs no password to connect.
        Environment.SetEnvironmentVariable(GoogleOAuthStandIn.SigningKeyVariable, "meridian-google-stand-in-test-key");
        var google = new GoogleOAuthStandIn();
        using var imap = new ImapService(google);
        var setup = new AccountSetupViewModel(imap, new SmtpService(google), google, settings, db);
        setup.Email = "meridian.test@gmail.com";
        await setup.SignInWithGoogleCommand.ExecuteAsync(null);
        Assert.True(setup.IsConnected, setup.StatusMessage);
        var email = new EmailMessage
        {
            Uid = 7, Subject = "Plans", FromName = "Carol Jones", FromAddress = "carol@example.test", Date = DateTimeOffset.Now,
            BodyText = "See you Monday.\n\nBest regards,\nCarol Jones\nProduct Manager at Northwind\n+1 555 010 2000"
        };
        db.UpsertEmail(email);
        // The body is written after the row exists. BuildContacts takes the title and company from
        // the closing lines of that body, and the single sender gives a contact count of one.
        db.UpdateEmailContent(email);
        var vm = new SettingsViewModel(new LicenseService(settings), settings, db, imap);
        Assert.Equal("meridian.test@gmail.com", vm.AccountEmail);

        vm.Signature = "Alice\nExample Ltd";
        // Saving writes the signature under signature and into the draft profile, replacing the
        // old value there.
        vm.SaveSignatureCommand.Execute(null);
        Assert.Equal("Alice\nExample Ltd", settings.Get<string>("signature"));
        Assert.Equal("Alice\nExample Ltd", settings.Get<UserDraftProfile>("draft.userProfile")!.Signature);

        vm.BuildContactsCommand.Execute(null);
        Assert.Equal(1, vm.ContactCount);
        var contact = db.GetContactByEmail("carol@example.test")!;
        Assert.Equal(("Product Manager", "Northwind"), (contact.JobTitle, contact.Company));

        vm.StartOnLogin = true;
        // The property is set first, and the command saves its current value under startOnLogin.
        vm.ToggleStartOnLoginCommand.Execute(null);
        Assert.True(settings.Get<bool>("startOnLogin"));

        // Joined as MainWindow joins it.
        vm.SignedOut += setup.ClearSignedOutAccount;
        // Sign-out removes the saved account and empties both the mail cache and the contacts.
        // Through the handler attached above, it also clears the setup form's address and
        // password.
        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.Null(new SettingsService().Get<string>("account"));
        Assert.Equal((0, 0), (db.GetEmailCount(), db.GetAllContacts().Count));
        Assert.Equal(("", ""), (setup.Email, setup.Password));

        // The signed-out Google session is gone: the same address with no password does not connect.
        setup.Email = "meridian.test@gmail.com";
        // No password is given and the session was removed, so connecting fails and no account is
        // saved again.
        await setup.ConnectCommand.ExecuteAsync(null);
        Assert.False(setup.IsConnected);
        Assert.Null(settings.Get<string>("account"));
    }
}
