using MeridianMail.Stubs;

namespace MeridianMail.Tests;

/// <summary>
/// A test environment with the stand-in server (Claude Messages API and licence API) started on
/// 127.0.0.1, and the variables that point ClaudeAiService and LicenseService at it.
/// </summary>
public abstract class AiTestEnvironment : TestEnvironment
{
    protected StandInServer Server { get; } = StandInServer.Start();

    protected AiTestEnvironment()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", Server.BaseUrl);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("MERIDIAN_LICENSE_API_URL", Server.BaseUrl);
    }

    public override void Dispose()
    {
        Server.Dispose();
        base.Dispose();
    }
}
