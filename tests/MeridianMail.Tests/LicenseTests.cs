using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;

namespace MeridianMail.Tests;

public class LicenseTests : AiTestEnvironment
{
    private static EmailMessage Email => new() { Subject = "Budget", FromName = "Bob", FromAddress = "bob@example.test", BodyText = "Please send the Q3 budget." };

    [Fact]
    public async Task TrialAllowsTenCallsADayThenRefusesWithoutReachingTheServer()
    {
        var settings = new SettingsService();
        var license = new LicenseService(settings);
        var ai = new ClaudeAiService(license);

        for (var i = 0; i < 10; i++)
            Assert.Equal("Stand-in reply to: Subject: Budget\nFrom: Bob <bob@example.test>\n\nPlease send the Q3 budget.", await ai.SummarizeAsync(Email));
        Assert.Equal(10, Server.RequestCount);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ai.TranslateAsync(Email, "French"));
        Assert.Contains("Daily free limit reached", refused.Message);
        Assert.Equal(10, Server.RequestCount);
        Assert.Equal(10, new LicenseService(new SettingsService()).CurrentLicense.FreeDailyCounts[DateTime.UtcNow.ToString("yyyy-MM-dd")]);
    }
}
