/*
 * Plain records exchanged as JSON through System.Text.Json: a challenge request and response, an
 * authorize request repeating the response's ChallengeId and Nonce, and an entitlement token
 * holding per-feature grants.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalneLor.Licensing.Core;

/// <summary>
/// Allowed has no JsonPropertyName, so its key follows serializer options; the quota fields stay
/// null when absent.
/// </summary>
public sealed record FeatureGrant(
    bool Allowed,
    [property: JsonPropertyName("limit")] long? Limit = null,
    [property: JsonPropertyName("remaining")] long? Remaining = null,
    [property: JsonPropertyName("reset")] long? ResetUnix = null,
    [property: JsonPropertyName("metered")] bool Metered = false);

public sealed record EntitlementToken
{
    /// <summary>
    /// Keys missing from incoming JSON keep these initializers, so a token without "v" reads as
    /// version 1 and absent strings become empty.
    /// </summary>
    [JsonPropertyName("v")] public int V { get; init; } = 1;
    [JsonPropertyName("kid")] public string Kid { get; init; } = "";
    [JsonPropertyName("iss")] public string Iss { get; init; } = "";
    [JsonPropertyName("aud")] public string Aud { get; init; } = "";
    [JsonPropertyName("sub")] public string Sub { get; init; } = "";
    [JsonPropertyName("lic")] public string Lic { get; init; } = "";
    [JsonPropertyName("dev")] public string Dev { get; init; } = "";
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";
    [JsonPropertyName("state")] public LicenseState State { get; init; }
    [JsonPropertyName("iat")] public long Iat { get; init; }
    [JsonPropertyName("exp")] public long Exp { get; init; }
    [JsonPropertyName("jti")] public string Jti { get; init; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = "";
    [JsonPropertyName("srv")] public long Srv { get; init; }
    [JsonPropertyName("grace")] public long GraceSeconds { get; init; }
    /// <summary>
    /// Empty by default, so an absent "ent" needs no null check.
    /// </summary>
    [JsonPropertyName("ent")] public Dictionary<string, FeatureGrant> Entitlements { get; init; } = new();
}

/// <summary>
/// These records lack JsonPropertyName, so keys come from property names and serializer options.
/// </summary>
public sealed record ChallengeRequest(string Aud, string DeviceId, string AppVersion);
public sealed record ChallengeResponse(string ChallengeId, string Nonce, long ServerUnix, long ExpiresUnix);
public sealed record AuthorizeRequest(string ChallengeId, string Nonce, string DeviceId, string AppVersion);
