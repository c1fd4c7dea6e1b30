/*
 * Checks the free trial's limits through ClaudeAiService, LicenseService and SettingsViewModel,
 * all sharing one settings store. The limits are ten AI calls a day for five days.
 * Server.RequestCount shows that a refused call never reaches the server.
 */
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

public class LicenseTests : AiTestEnvironment
{
    /// <summary>
    /// A new message on each read. A summary request sends its subject, sender and body, and the
    /// server echoes them back after its prefix.
    /// </summary>
    private static EmailMessage Email => new() { Subject = "Budget", FromName = "Bob", FromAddress = "bob@example.test", BodyText = "Please send the Q3 budget." };

    private static SettingsViewModel Settings(ILicenseService license, ISettingsService settings)
        => new(license, settings, new DatabaseService(), new ImapService(new GoogleOAuthStandIn()));

    [Fact]
    public async Task TrialAllowsTenCallsADayThenRefusesWithoutReachingTheServer()
    {
        var settings = new SettingsService();
        var license = new LicenseService(settings);
        var ai = new ClaudeAiService(license);
        var vm = Settings(license, settings);
        Assert.Equal("5-day free trial (10 AI calls/day)", vm.TrialInfo);

        // Each of the ten calls reaches the server, and the view model then shows ten of ten used.
        for (var i = 0; i < 10; i++)
            Assert.Equal("Stand-in reply to: Subject: Budget\nFrom: Bob <bob@example.test>\n\nPlease send the Q3 budget.", await ai.SummarizeAsync(Email));
        Assert.Equal(10, Server.RequestCount);
        Assert.Equal((10, 10, "5 days left in free trial"), (vm.DisplayUsage, vm.DisplayLimit, vm.TrialInfo));

        // The eleventh call throws before any request is sent. A fresh LicenseService reads a
        // count of ten, stored under today's UTC date.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ai.TranslateAsync(Email, "French"));
        Assert.Contains("Daily free limit reached", refused.Message);
        Assert.Equal(10, Server.RequestCount);
        Assert.Equal(10, new LicenseService(new SettingsService()).CurrentLicense.FreeDailyCounts[DateTime.UtcNow.ToString("yyyy-MM-dd")]);
    }

    [Theory]
    [InlineData(4 * 24 * 60 + 1439, true, "1 day left in free trial")]
    [InlineData(5 * 24 * 60, false, "Free trial ended")]
    public async Task TrialEndsAfterTheFifthDay(int minutesSinceStart, bool allowed, string trialInfo)
    {
        var settings = new SettingsService();
        // Moves the trial start back by the given number of minutes. Four days and 1439 minutes is
        // one minute short of five days, so one day is left; exactly five days ends the trial.
        settings.Set("license", new LicenseInfo { FreeTrialStart = DateTimeOffset.UtcNow.AddMinutes(-minutesSinceStart).ToUnixTimeMilliseconds() });
        var license = new LicenseService(settings);
        var ai = new ClaudeAiService(license);

        // Joins the streamed chunks into one string; on refusal the throw surfaces while this is
        // awaited.
        var chat = async () => string.Concat(await ai.ChatStreamAsync([new AiChatMessage { Content = "Any news?" }], "context").ToListAsync());
        if (allowed)
        {
            Assert.Equal("Stand-in reply to: Any news?", await chat());
        }
        else
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(chat);
            Assert.Contains("free trial has ended", refused.Message);
        }
        Assert.Equal(allowed ? 1 : 0, Server.RequestCount);
        Assert.Equal(trialInfo, Settings(license, settings).TrialInfo);
    }
}
