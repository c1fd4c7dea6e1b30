using System.Text.Json.Serialization;

namespace MeridianMail.Models;

public enum LicensePlan { Free, Monthly, Yearly }

public enum LicenseStatus { Inactive, Active, Expired, Cancelled }

public class LicenseInfo
{
    public string LicenseKey { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public LicensePlan Plan { get; set; } = LicensePlan.Free;
    public LicenseStatus Status { get; set; } = LicenseStatus.Inactive;
    /// <summary>AI calls used this month on a Pro plan.</summary>
    public int AiUsage { get; set; }
    public int AiLimit { get; set; } = 10;
    /// <summary>Unix milliseconds of the first AI call of the free trial; 0 before it.</summary>
    public long FreeTrialStart { get; set; }
    /// <summary>Free AI calls by UTC date (yyyy-MM-dd).</summary>
    public Dictionary<string, int> FreeDailyCounts { get; set; } = [];

    [JsonIgnore]
    public bool IsActive => Status == LicenseStatus.Active && Plan != LicensePlan.Free;
}
