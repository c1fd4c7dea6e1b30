/*
 * Backs the settings screen. It shows the license plan, status and AI usage, runs license
 * activation, validation and deactivation through the license service, opens a checkout page in
 * the browser, saves the signature, rebuilds contacts, stores the start-on-login flag and signs
 * the user out. LicenseInfo is the shared state: every path that replaces it, including the
 * service's LicenseChanged event, then calls UpdatePlanLabels and UpdateUsageDisplay so the
 * display labels are recomputed from it. StatusMessage is the one feedback line that all commands
 * write to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeridianMail.Models;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using Serilog;
using System;

namespace MeridianMail.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly ISettingsService _settings;
    private readonly IDatabaseService _db;
    private readonly IImapService _imap;
    /// <summary>
    /// Raised at the end of SignOutAsync, after the stored account has been removed, so subscribers
    /// see the signed-out settings.
    /// </summary>
    public event Action? SignedOut;

    // ── License ──────────────────────────────────────────────

    [ObservableProperty] private LicenseInfo _licenseInfo = new();
    /// <summary>
    /// Bound key input; ActivateLicenseAsync refuses to call the service when it is empty or
    /// whitespace.
    /// </summary>
    [ObservableProperty] private string _licenseKey = string.Empty;
    /// <summary>
    /// True while any of the three license commands awaits the service, and reset in each command's
    /// finally block even when the call throws.
    /// </summary>
    [ObservableProperty] private bool _isActivating;
    [ObservableProperty] private string _statusMessage = string.Empty;

    // ── Account ──────────────────────────────────────────────

    [ObservableProperty] private string _accountEmail = string.Empty;
    [ObservableProperty] private string _signature = string.Empty;

    // ── Startup ──────────────────────────────────────────────

    [ObservableProperty] private bool _startOnLogin;

    // ── Display ──────────────────────────────────────────────

    [ObservableProperty] private string _currentPlanLabel = "Free";
    [ObservableProperty] private string _licenseStatusLabel = "Inactive";
    [ObservableProperty] private string _usagePeriodLabel = "AI Usage Today";
    /// <summary>
    /// DisplayUsage and DisplayLimit are overwritten by UpdateUsageDisplay in the constructor, so
    /// these initial values only apply before it runs.
    /// </summary>
    [ObservableProperty] private int _displayUsage;
    [ObservableProperty] private int _displayLimit = 10;
    [ObservableProperty] private string _trialInfo = string.Empty;

    // ── Development ──────────────────────────────────────────

    [ObservableProperty] private int _contactCount;

    // ── Purchase URLs ────────────────────────────────────────

    private const string MonthlyCheckoutUrl = "https://store.example/checkout/buy/MONTHLY_PRODUCT_ID";
    private const string YearlyCheckoutUrl = "https://store.example/checkout/buy/YEARLY_PRODUCT_ID";

    // ── Constructor ──────────────────────────────────────────

    public SettingsViewModel(
        ILicenseService license,
        ISettingsService settings,
        IDatabaseService db,
        IImapService imap)
    {
        _license = license;
        _settings = settings;
        _db = db;
        _imap = imap;

        // LicenseInfo must be set before the two update calls, because both read only LicenseInfo.
        LicenseInfo = _license.CurrentLicense;
        UpdatePlanLabels();
        UpdateUsageDisplay();
        // A missing signature setting becomes an empty string, not null.
        Signature = settings.Get<string>("signature") ?? "";
        StartOnLogin = settings.Get<bool>("startOnLogin");
        LoadAccountEmail();

        // Keeps the display in step when the license service reports a change that did not come
        // from this view model's commands.
        _license.LicenseChanged += info =>
        {
            LicenseInfo = info;
            UpdatePlanLabels();
            UpdateUsageDisplay();
        };
    }

    /// <summary>Shows the saved account's address; the program calls it again after each sign-in.</summary>
    public void LoadAccountEmail()
    {
        // The account setting holds an EmailAccount as JSON. When it is empty or whitespace,
        // AccountEmail keeps its current value.
        var accountJson = _settings.Get<string>("account");
        if (!string.IsNullOrWhiteSpace(accountJson))
        {
            // Malformed account JSON leaves AccountEmail as it was instead of throwing.
            try
            {
                var acct = System.Text.Json.JsonSerializer.Deserialize<EmailAccount>(accountJson);
                // A null deserialized account or a null Email clears the address to an empty
                // string.
                AccountEmail = acct?.Email ?? "";
            }
            catch { }
        }
    }

    private void UpdatePlanLabels()
    {
        // Any plan other than Monthly or Yearly is shown as Free.
        CurrentPlanLabel = LicenseInfo.Plan switch
        {
            LicensePlan.Monthly => "Monthly Pro",
            LicensePlan.Yearly => "Yearly Pro",
            _ => "Free"
        };

        // Statuses other than the three listed fall back to Inactive.
        LicenseStatusLabel = LicenseInfo.Status switch
        {
            LicenseStatus.Active => "Active",
            LicenseStatus.Expired => "Expired",
            LicenseStatus.Cancelled => "Cancelled",
            _ => "Inactive"
        };
    }

    private void UpdateUsageDisplay()
    {
        // An active license shows monthly counts taken from the license. Otherwise the free-trial
        // daily count for the current UTC day is shown against a fixed limit of 10.
        if (LicenseInfo.IsActive)
        {
            UsagePeriodLabel = "AI Usage This Month";
            DisplayUsage = LicenseInfo.AiUsage;
            DisplayLimit = LicenseInfo.AiLimit;
            TrialInfo = string.Empty;
        }
        else
        {
            UsagePeriodLabel = "AI Usage Today (Free Trial)";
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // The key is the UTC date in yyyy-MM-dd format, and a day with no entry counts as 0
            // calls.
            DisplayUsage = LicenseInfo.FreeDailyCounts.GetValueOrDefault(today, 0);
            DisplayLimit = 10;

            if (LicenseInfo.FreeTrialStart > 0)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // FreeTrialStart is in Unix milliseconds, and integer division by 86,400,000
                // counts only whole elapsed days. For example, 1.5 days elapsed truncates to 1,
                // which gives 4 days left; 5 or more whole days gives 0 or less.
                var daysLeft = 5 - (int)((now - LicenseInfo.FreeTrialStart) / (24 * 60 * 60 * 1000));
                // Uses "day" only when exactly 1 day is left.
                TrialInfo = daysLeft <= 0 ? "Free trial ended" : $"{daysLeft} day{(daysLeft != 1 ? "s" : "")} left in free trial";
            }
            else
            {
                // A FreeTrialStart of zero or less is treated as a trial that has not yet started.
                TrialInfo = "5-day free trial (10 AI calls/day)";
            }
        }
    }

    // ── License commands ─────────────────────────────────────

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = "Enter a license key";
            return;
        }

        // Set before the await so the busy state is visible while activation runs.
        IsActivating = true;
        try
        {
            var result = await _license.ActivateAsync(LicenseKey);
            LicenseInfo = result;
            UpdatePlanLabels();
            UpdateUsageDisplay();
            if (LicenseInfo.IsActive)
            {
                // Every active plan that is not Yearly is labelled Pro Monthly.
                var planName = LicenseInfo.Plan == LicensePlan.Yearly ? "Pro Yearly" : "Pro Monthly";
                StatusMessage = $"{planName} activated! {LicenseInfo.AiLimit} AI calls/month";
            }
            else
            {
                // The service returned normally but the license is not active, which is reported
                // separately from an exception.
                StatusMessage = "Activation failed: key not accepted by server";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Activation failed: {ex.Message}";
            Log.Error(ex, "License activation failed");
        }
        finally
        {
            IsActivating = false;
        }
    }

    /// <summary>
    /// Re-checks the current license with the service. Failures show only the exception message and
    /// are not logged.
    /// </summary>
    [RelayCommand]
    private async Task ValidateLicenseAsync()
    {
        IsActivating = true;
        try
        {
            var result = await _license.ValidateAsync();
            LicenseInfo = result;
            UpdatePlanLabels();
            UpdateUsageDisplay();
            StatusMessage = LicenseInfo.IsActive ? "License valid" : "License inactive";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsActivating = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateLicenseAsync()
    {
        IsActivating = true;
        try
        {
            await _license.DeactivateAsync();
            // DeactivateAsync returns no license, so the updated state is read back from
            // CurrentLicense.
            LicenseInfo = _license.CurrentLicense;
            UpdatePlanLabels();
            UpdateUsageDisplay();
            StatusMessage = "License deactivated";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsActivating = false;
        }
    }

    // ── Buy Pro via LemonSqueezy ─────────────────────────────

    [RelayCommand]
    private async Task PurchaseMonthlyAsync()
    {
        await OpenPurchasePageAsync("monthly");
    }

    [RelayCommand]
    private async Task PurchaseYearlyAsync()
    {
        await OpenPurchasePageAsync("yearly");
    }

    private Task OpenPurchasePageAsync(string plan)
    {
        try
        {
            // Any plan string other than "yearly" opens the monthly checkout.
            var baseUrl = plan == "yearly" ? YearlyCheckoutUrl : MonthlyCheckoutUrl;

            // Pre-fill email if available for a seamless checkout experience
            if (!string.IsNullOrWhiteSpace(AccountEmail))
            {
                baseUrl += "?checkout[email]=" + Uri.EscapeDataString(AccountEmail);
            }

            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = baseUrl,
                UseShellExecute = true
            });
            StatusMessage = $"Opening {plan} checkout page in browser...";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open checkout page: {ex.Message}";
            Log.Error(ex, "Failed to open LemonSqueezy checkout for plan {Plan}", plan);
        }
        // The method does all its work synchronously and returns a completed Task so the purchase
        // commands can await it.
        return Task.CompletedTask;
    }

    // ── Account commands ─────────────────────────────

    [RelayCommand]
    private void SaveSignature()
    {
        // The signature is stored under its own key and, if a draft profile already exists, copied
        // into it as well. No profile is created when none exists.
        _settings.Set("signature", Signature);
        
        // Also persist to draft.userProfile
        var profile = _settings.Get<UserDraftProfile>("draft.userProfile");
        if (profile is not null)
        {
            profile.Signature = Signature;
            profile.UpdatedAt = DateTimeOffset.UtcNow;
            _settings.Set("draft.userProfile", profile);
        }
        
        StatusMessage = "Signature saved";
    }

    // ── Development commands ─────────────────────────────

    [RelayCommand]
    private void BuildContacts()
    {
        _db.BuildContactsFromEmails();
        // The count is read back from the database after the build, not taken from the build call.
        ContactCount = _db.GetAllContacts().Count;
        StatusMessage = $"Built {ContactCount} contacts from email history";
    }

    [RelayCommand]
    private void ToggleStartOnLogin()
    {
        // Only persists the current StartOnLogin value; this command does nothing else with it.
        _settings.Set("startOnLogin", StartOnLogin);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // A failed disconnect is logged and ignored, so sign-out still removes the account and
        // raises SignedOut.
        try { await _imap.DisconnectAsync(); }
        catch (Exception ex) { Log.Warning(ex, "IMAP disconnect during sign-out failed"); }

        // AccountEmail is not cleared here; only the stored account setting is removed.
        _settings.Remove("account");
        Log.Information("User signed out");
        SignedOut?.Invoke();
    }
}
