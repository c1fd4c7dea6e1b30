/*
 * Keeps one LicenseInfo as the current licence. It is loaded from settings at construction,
 * updated and saved through Store after every server call, and LicenseChanged is raised after each
 * change. Activation, validation and deactivation each post a form to the server's licenses
 * endpoint and map its JSON reply onto that licence. TryConsumeAiCall runs before each AI request
 * and decides and records usage under a lock, saving the licence whenever a call is allowed. The
 * same LicenseInfo instance is changed in place, so anyone holding CurrentLicense sees the changes
 * at once.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeridianMail.Models;
using MeridianMail.Services.Storage;
using Serilog;

namespace MeridianMail.Services.License;

/// <summary>
/// The licence kept in settings under "license", checked with the licence server's HTTP API
/// (base URL from MERIDIAN_LICENSE_API_URL), and the free trial's AI quota: it starts at the first
/// AI call, lasts 5 days and allows 10 calls a UTC day. An active Pro licence counts AiUsage
/// against AiLimit instead.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string SettingsKey = "license";
    private const string DefaultApiUrl = "https://api.lemonsqueezy.com";
    private const int TrialDays = 5;
    private const int FreeDailyLimit = 10;
    private const int ProMonthlyLimit = 500;
    /// <summary>
    /// Milliseconds in a day, matching ToUnixTimeMilliseconds below.
    /// </summary>
    private const long DayMs = 24 * 60 * 60 * 1000;

    private static readonly HttpClient Http = new();
    private readonly ISettingsService _settings;
    private readonly object _sync = new();

    public LicenseService(ISettingsService settings)
    {
        _settings = settings;
        // With nothing stored, the licence starts from a new LicenseInfo.
        CurrentLicense = settings.Get<LicenseInfo>(SettingsKey) ?? new LicenseInfo();
    }

    public LicenseInfo CurrentLicense { get; private set; }

    public event Action<LicenseInfo>? LicenseChanged;

    public async Task<LicenseInfo> ActivateAsync(string licenseKey)
    {
        // The key is trimmed before it is sent and before it is stored.
        var (ok, json) = await PostAsync("activate", new()
        {
            ["license_key"] = licenseKey.Trim(),
            ["instance_name"] = Environment.MachineName
        });
        // Fails when the status is not a success or "activated" is not true; the server's "error"
        // text, if any, becomes the message, and an unreadable reply gives the generic one.
        if (!ok || json?["activated"]?.GetValue<bool>() != true)
            throw new InvalidOperationException(json?["error"]?.GetValue<string>() ?? "license server refused the key");

        var info = CurrentLicense;
        info.LicenseKey = licenseKey.Trim();
        // The instance id is kept for the later validate and deactivate calls.
        info.InstanceId = json["instance"]?["id"]?.GetValue<string>() ?? "";
        ApplyServerLicense(info, json);
        Store(info);
        return info;
    }

    public async Task<LicenseInfo> ValidateAsync()
    {
        var info = CurrentLicense;
        // With no key there is nothing to ask the server about: the licence stays inactive.
        if (string.IsNullOrWhiteSpace(info.LicenseKey))
            return info;

        var (ok, json) = await PostAsync("validate", new()
        {
            ["license_key"] = info.LicenseKey,
            ["instance_id"] = info.InstanceId
        });
        // A refusal, an error status or an unreadable body downgrades the licence to Free and
        // Inactive and stores that. A network exception escapes from PostAsync and leaves the
        // licence as it was.
        if (ok && json?["valid"]?.GetValue<bool>() == true)
        {
            ApplyServerLicense(info, json);
        }
        else
        {
            Log.Warning("License validation refused: {Error}", json?["error"]?.ToString());
            info.Plan = LicensePlan.Free;
            info.Status = LicenseStatus.Inactive;
        }
        Store(info);
        return info;
    }

    public async Task DeactivateAsync()
    {
        var info = CurrentLicense;
        if (!string.IsNullOrWhiteSpace(info.LicenseKey))
        {
            // A refusal from the server is only logged; the local licence is cleared either way. A
            // network exception escapes before anything is cleared.
            var (ok, json) = await PostAsync("deactivate", new()
            {
                ["license_key"] = info.LicenseKey,
                ["instance_id"] = info.InstanceId
            });
            if (!ok)
                Log.Warning("License deactivation refused: {Error}", json?["error"]?.ToString());
        }
        // The trial's counts stay: deactivating never starts a new trial.
        info.LicenseKey = "";
        info.InstanceId = "";
        info.Plan = LicensePlan.Free;
        info.Status = LicenseStatus.Inactive;
        Store(info);
    }

    public QuotaResult TryConsumeAiCall()
    {
        QuotaResult result;
        // The lock makes the check and the increment one step when several AI calls start at once.
        lock (_sync)
        {
            var info = CurrentLicense;
            if (info.IsActive)
            {
                // For example, with AiLimit 500 and AiUsage 499 the call is allowed with 0
                // remaining and usage becomes 500; the next call is refused.
                if (info.AiUsage >= info.AiLimit)
                    return new QuotaResult(false, 0, $"Monthly AI limit reached ({info.AiLimit} calls).");
                info.AiUsage++;
                result = new QuotaResult(true, info.AiLimit - info.AiUsage);
            }
            else
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A FreeTrialStart of zero or less means the trial has not begun, so the first AI
                // call starts it.
                if (info.FreeTrialStart <= 0)
                    info.FreeTrialStart = now;
                // Same arithmetic as SettingsViewModel: whole days elapsed, 5 minus those.
                var daysLeft = TrialDays - (int)((now - info.FreeTrialStart) / DayMs);
                if (daysLeft <= 0)
                    return new QuotaResult(false, 0, "Your 5-day free trial has ended. Upgrade to Pro to keep using AI.", 0);

                // Keyed by the UTC date, so the daily count restarts at UTC midnight; earlier
                // days' entries are not removed here.
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                var used = info.FreeDailyCounts.GetValueOrDefault(today, 0);
                if (used >= FreeDailyLimit)
                    return new QuotaResult(false, 0, $"Daily free limit reached ({FreeDailyLimit} AI calls). Try again tomorrow or upgrade to Pro.", daysLeft);
                info.FreeDailyCounts[today] = used + 1;
                // For example, with 3 calls already used today the call is allowed, 6 remain and
                // today's count becomes 4.
                result = new QuotaResult(true, FreeDailyLimit - used - 1, null, daysLeft);
            }
            // Saved inside the lock; refused calls return before this line, so a refusal writes
            // nothing.
            _settings.Set(SettingsKey, info);
        }
        // Raised outside the lock so that handlers can call back into the service.
        LicenseChanged?.Invoke(CurrentLicense);
        return result;
    }

    private static void ApplyServerLicense(LicenseInfo info, JsonNode json)
    {
        var status = json["license_key"]?["status"]?.GetValue<string>();
        var variant = json["meta"]?["variant_name"]?.GetValue<string>() ?? "";
        // "disabled" maps to Cancelled; any other or missing status is treated as Inactive.
        info.Status = status == "active" ? LicenseStatus.Active
            : status == "expired" ? LicenseStatus.Expired
            : status == "disabled" ? LicenseStatus.Cancelled
            : LicenseStatus.Inactive;
        // A variant name containing "year" gives Yearly; any other name, even an empty one, gives
        // Monthly.
        info.Plan = variant.Contains("year", StringComparison.OrdinalIgnoreCase) ? LicensePlan.Yearly : LicensePlan.Monthly;
        // Every server refresh resets AiLimit to the Pro limit and leaves AiUsage untouched.
        info.AiLimit = ProMonthlyLimit;
    }

    private void Store(LicenseInfo info)
    {
        // The same lock as TryConsumeAiCall, so a save never interleaves with a quota update.
        lock (_sync)
        {
            CurrentLicense = info;
            _settings.Set(SettingsKey, info);
        }
        LicenseChanged?.Invoke(info);
    }

    private static async Task<(bool Ok, JsonNode? Json)> PostAsync(string action, Dictionary<string, string> form)
    {
        var baseUrl = Environment.GetEnvironmentVariable("MERIDIAN_LICENSE_API_URL");
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = DefaultApiUrl;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/v1/licenses/{action}")
        {
            Content = new FormUrlEncodedContent(form)
        };
        request.Headers.Accept.ParseAdd("application/json");
        // No cancellation token is passed, so only the HttpClient's default timeout bounds the
        // call.
        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        JsonNode? json = null;
        // A body that is not JSON yields a null node, but the status code is still returned.
        try { json = JsonNode.Parse(body); } catch (JsonException) { }
        return (response.IsSuccessStatusCode, json);
    }
}
