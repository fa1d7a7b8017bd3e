namespace BelneTor.Core.Models;

/// <summary>
/// Plan + permissions, as returned by the central relay on verify.
/// </summary>
public sealed class LicenseInfo
{
    public const string PlanTrial = "trial";
    public const string PlanFree = "free";
    public const string PlanPro = "pro";
    public const string PlanEnterprise = "enterprise";
    public const string PlanPremium = "premium";

    public const string ErrorAccountRequired = "ACCOUNT_REQUIRED";

    public bool Valid { get; set; }

    /// <summary>
    /// Plan is a free-form string, so an unknown value makes IsPro, IsEnterprise, IsPaid and
    /// IsTrial all false.
    /// </summary>
    public string Plan { get; set; } = PlanFree;

    public FeaturePermissions Features { get; set; } = FeaturePermissions.Free();

    public DateTime? ExpiresAtUtc { get; set; }

    public DateTime? TrialEndsAtUtc { get; set; }

    public bool AccountRequired { get; set; }

    public string? AccountEmail { get; set; }

    /// <summary>Error code only (e.g. <see cref="ErrorAccountRequired"/>) — never the key itself.</summary>
    public string? Error { get; set; }

    public string? Message { get; set; }

    public string? DeviceId { get; set; }

    /// <summary>Server-issued license HWID.</summary>
    public string? Hwid { get; set; }

    /// <summary>
    /// Premium counts as Pro, and IsPaid covers pro, premium and enterprise. The comparisons are
    /// ordinal and case-sensitive, so "Pro" matches none of them.
    /// </summary>
    public bool IsPro => Plan == PlanPro || Plan == PlanPremium;

    public bool IsEnterprise => Plan == PlanEnterprise;

    public bool IsPaid => IsPro || IsEnterprise;

    public bool IsTrial => Plan == PlanTrial;

    /// <summary>How long the relay says this answer stays trustworthy before it must be re-checked.</summary>
    public int RefreshInSeconds { get; set; } = 3600;

    /// <summary>
    /// When the license answer was issued, in UTC.
    /// </summary>
    public DateTime IssuedAtUtc { get; set; }

    /// <summary>
    /// This uses the same exact ordinal match as the Is* properties.
    /// </summary>
    public static bool IsKnownPlan(string plan) =>
        plan == PlanTrial || plan == PlanFree || plan == PlanPro || plan == PlanEnterprise || plan == PlanPremium;

    /// <summary>
    /// Valid is set to true, and Features keeps the Free() set from its initializer.
    /// </summary>
    public static LicenseInfo FreeDefault() => new() { Valid = true, Plan = PlanFree };
}
