/*
 * Immutable positional records that carry input and output data for feature consumption,
 * registration, password reset, email verification and login.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneLor.Licensing.Core;

/// <summary>
/// Aud defaults to an empty string when omitted, and Amount is a 64-bit value with no range check
/// here.
/// </summary>
public sealed record ConsumeRequest(string FeatureId, string OperationId, long Amount, string DeviceId, string Aud = "");
public sealed record ConsumeResult(bool Granted, long Remaining, string Reason = "");

/// <summary>
/// Only Email and Password are required; the optional fields default to null.
/// </summary>
public sealed record RegisterRequest(string Email, string Password, string? Organization = null, string? DisplayName = null, bool? MarketingOptIn = null, string? Source = null, string? Lang = null);
public sealed record ForgotPasswordRequest(string Email);
public sealed record ResetPasswordRequest(string Token, string Password);
public sealed record VerifyEmailRequest(string Token);

public sealed record LoginRequest(string Email, string Password, string? DeviceId = null);
public sealed record LoginResponse(string AccessToken, long ExpiresUnix);
public sealed record AuthorizeResponse(string Token);
