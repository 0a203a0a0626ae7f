// Seams of the licensing client: a host can supply its own implementation of any of these
// without touching the rest.

using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>
/// Device-bound secret storage.
/// Contract: never plaintext, and a copied store must NOT be readable on another machine.
/// </summary>
public interface ISecureStore
{
    /// <summary>
    /// Returns string?, so callers must handle a null result.
    /// </summary>
    string? Load(string key);
    void Save(string key, string value);
    void Delete(string key);
}

/// <summary>
/// LoginAsync takes a deviceId, so seat linking is per machine; an id that changed between runs
/// would look like a new device.
/// </summary>
public interface IDeviceIdentity
{
    string DeviceId { get; }   // stable per machine
}

public interface IClock
{
    /// <summary>
    /// Whole seconds since the Unix epoch in UTC, behind an interface so time can be substituted,
    /// for example in tests.
    /// </summary>
    long UtcUnixSeconds { get; }
}

/// <summary>Transport to the licence server.</summary>
public interface ILicenseTransport
{
    Task<ChallengeResponse> RequestChallengeAsync(ChallengeRequest req, CancellationToken ct);
    Task<string> AuthorizeAsync(AuthorizeRequest req, CancellationToken ct);        // returns licence JSON
    Task<ConsumeResult> ConsumeAsync(ConsumeRequest req, CancellationToken ct);
    // Session login used to link or unlink a seat.
    Task LoginAsync(string email, string password, string deviceId, CancellationToken ct);
    Task LogoutAsync(CancellationToken ct);
}

public interface IActivationService
{
    /// <summary>
    /// Activation reports success as a bool. Deactivation has no result, so its failures can
    /// surface only as a faulted task.
    /// </summary>
    Task<bool> ActivateAsync(string email, string password, CancellationToken ct = default);
    Task DeactivateAsync(CancellationToken ct = default);
    bool IsActivated { get; }
}

public interface IEntitlementService
{
    /// <summary>Answer from the cached licence only — never blocks on the network.</summary>
    Decision CanExecute(string featureId);
    /// <summary>Cap check against a caller-supplied current count (projects, exports…).</summary>
    Decision CheckCap(string featureId, long currentCount);
    Task<Decision> CanExecuteAsync(string featureId, CancellationToken ct = default);
}

/// <summary>
/// A retry must reuse the same operationId to avoid being counted twice; a fresh id per attempt
/// defeats this.
/// </summary>
public interface IQuotaService
{
    /// <summary>Authorizes a countable action.
    /// <paramref name="operationId"/> makes retries idempotent (server side).</summary>
    Task<Decision> AuthorizeActionAsync(string featureId, string operationId, long amount = 1,
                                        CancellationToken ct = default);
    /// <summary>Remaining units for the UI. Null if unknown (offline) — show it as unknown.</summary>
    Task<long?> GetRemainingQuotaAsync(string featureId, CancellationToken ct = default);
}

/// <summary>
/// StateChanged carries no arguments, so subscribers re-read State and PlanCode themselves.
/// </summary>
public interface ILicenseService
{
    LicenseState State { get; }
    string? PlanCode { get; }
    /// <summary>Raised whenever a new licence state is applied.
    /// The host re-reads its plan model here instead of polling.</summary>
    event Action StateChanged;
    /// <summary>Manual refresh of the entitlements.</summary>
    Task<LicenseState> RefreshEntitlementsAsync(CancellationToken ct = default);
    /// <summary>State without forcing a network refresh.</summary>
    Task<LicenseState> GetLicenseStatusAsync(CancellationToken ct = default);
}

/// <summary>Features the host app checks gates against. Ids mirror the server catalog.</summary>
public static class Features
{
    /// <summary>
    /// The string values are the ids matched against the server catalog. Changing a value breaks
    /// that match, while renaming a constant stays local.
    /// </summary>
    public const string ProjectMax = "project.max";
    public const string ProjectCreate = "project.create";
    public const string StlImport = "stl.import";
    public const string StlExport = "stl.export";
    public const string StoneSimulate = "stone.simulate";
    public const string SertiInsert = "serti.insert";
    public const string SertiTypeAll = "serti.type.all";
    public const string VentMax = "vent.max";
    public const string GoldPourSim = "goldpour.sim";
    public const string UsersCount = "users.count";
}

/// <summary>Coarse outcome of an update check; this enum is what scripts and tests match on.</summary>
public enum UpdateStatus
{
    /// <summary>The licensed release is already installed.</summary>
    UpToDate,
    /// <summary>A release newer than the installed version is licensed and available.</summary>
    Available,
    /// <summary>No usable answer right now.</summary>
    Unavailable,
    /// <summary>The server's answer was rejected and not acted on.</summary>
    Rejected,
    /// <summary>Updates are not configured for this host.</summary>
    NotConfigured,
}
