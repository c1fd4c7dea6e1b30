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
        Assert.Equal("Monthly Pro", vm.CurrentPlanLabel);

        await vm.ValidateLicenseCommand.ExecuteAsync(null);
        Assert.Equal(("License inactive", "Free", "Inactive"), (vm.StatusMessage, vm.CurrentPlanLabel, vm.LicenseStatusLabel));
        Assert.Equal(LicensePlan.Free, new LicenseService(new SettingsService()).CurrentLicense.Plan);

        vm.LicenseKey = "ABCD-1234-EFGH-5678";
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.StartsWith("Activation failed", vm.StatusMessage);
        Assert.Equal("Free", vm.CurrentPlanLabel);
        Assert.False(license.CurrentLicense.IsActive);
        Assert.Equal(2, Server.RequestCount);
        Assert.Contains("license_key=ABCD-1234-EFGH-5678", Server.LastRequestBody);
    }

    [Fact]
    public async Task SignatureContactsAndSignOut()
    {
        var settings = new SettingsService();
        settings.Set("account", JsonSerializer.Serialize(MailServer.Account("alice")));
        settings.Set("draft.userProfile", new UserDraftProfile { Signature = "old" });
        using var db = new DatabaseService();
        db.Initialize();
        var email = new EmailMessage
        {
            Uid = 7, Subject = "Plans", FromName = "Carol Jones", FromAddress = "carol@example.test", Date = DateTimeOffset.Now,
            BodyText = "See you Monday.\n\nBest regards,\nCarol Jones\nProduct Manager at Northwind\n+1 555 010 2000"
        };
        db.UpsertEmail(email);
        db.UpdateEmailContent(email);
        var vm = new SettingsViewModel(new LicenseService(settings), settings, db, new ImapService(new GoogleOAuthStandIn()));
        Assert.Equal("alice@example.test", vm.AccountEmail);

        vm.Signature = "Alice\nExample Ltd";
        vm.SaveSignatureCommand.Execute(null);
        Assert.Equal("Alice\nExample Ltd", settings.Get<string>("signature"));
        Assert.Equal("Alice\nExample Ltd", settings.Get<UserDraftProfile>("draft.userProfile")!.Signature);

        vm.BuildContactsCommand.Execute(null);
        Assert.Equal(1, vm.ContactCount);
        var contact = db.GetContactByEmail("carol@example.test")!;
        Assert.Equal(("Product Manager", "Northwind"), (contact.JobTitle, contact.Company));

        vm.StartOnLogin = true;
        vm.ToggleStartOnLoginCommand.Execute(null);
        Assert.True(settings.Get<bool>("startOnLogin"));

        var signedOut = false;
        vm.SignedOut += () => signedOut = true;
        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.True(signedOut);
        Assert.Null(new SettingsService().Get<string>("account"));
    }
}
