using MeridianMail.Models;

namespace MeridianMail.Services.License;

public interface ILicenseService
{
    LicenseInfo CurrentLicense { get; }
    event Action<LicenseInfo>? LicenseChanged;
    Task<LicenseInfo> ActivateAsync(string licenseKey);
    Task<LicenseInfo> ValidateAsync();
    Task DeactivateAsync();
    /// <summary>Asks for one AI call: counts it when allowed, else says why not.</summary>
    QuotaResult TryConsumeAiCall();
}
