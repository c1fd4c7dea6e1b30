namespace MeridianMail.Models;

/// <summary>
/// Result of usage quota check
/// </summary>
public record QuotaResult(bool Allowed, int Remaining, string? Message = null, int? DaysLeft = null);

/// <summary>
/// Feature access flags for FREE vs PRO tier
/// </summary>
public record FeatureAccess(
    bool SmartReplies,
    bool ToneAnalysis,
    bool ActionItems,
    bool UnlimitedAccounts,
    int AiLimit,
    bool PrioritySupport,
    bool EarlyAccess,
    bool IsPro
);
