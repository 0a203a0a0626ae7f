/*
 * Defines the licensing core's shared vocabulary: string codes for API errors, an enum classifying
 * a license's state and an enum naming why a token was rejected.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneLor.Licensing.Core;

/// <summary>
/// Each constant is the exact lowercase string used as an error code, so changing a value changes
/// the text compared or emitted wherever the constant is used.
/// </summary>
public static class ApiErrors
{
    public const string InvalidCredentials = "invalid_credentials";
    public const string AccountLocked = "account_locked";
    public const string EmailNotVerified = "email_not_verified";
    public const string WeakPassword = "weak_password";
    public const string InvalidToken = "invalid_token";
    public const string Unauthorized = "unauthorized";
    public const string ChallengeInvalid = "challenge_invalid";
    public const string UnknownProduct = "unknown_product";
    public const string DeviceLimit = "device_limit";
    public const string DeviceUnknown = "device_unknown";
    public const string DeviceRemovalLimit = "device_removal_limit";
    public const string FeatureUnknown = "feature_unknown";
    public const string LicenseInactive = "license_inactive";
    public const string BadRequest = "bad_request";
    public const string NotFound = "not_found";
    public const string Conflict = "conflict";
    public const string Forbidden = "forbidden";
    public const string MfaRequired = "mfa_required";
    public const string MfaInvalid = "mfa_invalid";
    public const string StepUpRequired = "stepup_required";
    public const string RateLimited = "rate_limited";
    public const string BillingUnavailable = "billing_unavailable";
    public const string SubscriptionExists = "subscription_exists";
    public const string LifetimeOwned = "lifetime_owned";
    public const string CloudQuota = "cloud_quota";
    public const string CloudUnavailable = "cloud_unavailable";
    public const string CloudRejected = "cloud_rejected";
}

/// <summary>
/// Members take implicit values from 0 in declaration order, so inserting or reordering them
/// changes their numbers wherever a state is stored or compared as an integer.
/// </summary>
public enum LicenseState
{
    Active,
    OfflineGrace,
    OfflineExpired,
    Expired,
    Revoked,
    Suspended,
    NotActivated,
    Tampered,
}

/// <summary>
/// None is 0, the default value of the enum, so an unset TokenRejection reads as no rejection.
/// </summary>
public enum TokenRejection
{
    None,
    Malformed,
    BadSignature,
    Expired,
    WrongAudience,
    WrongIssuer,
    WrongDevice,
    NonceMismatch,
    ClockRolledBack,
}
