/*
 * Keeps a server-signed entitlement token on the device and decides feature access, caps and
 * quotas from it. RefreshEntitlementsAsync runs a challenge, an authorization and a signature
 * check, then stores the token with a server-time floor and a last-refresh time; the constructor
 * re-checks that cached token through LoadCached. _token and _state are read and written under
 * _gate, and EffectiveGrant and EffectivePlan read both together, using option fallbacks unless
 * the state is Active or OfflineGrace. Metered actions are consumed through the transport while
 * Active, or counted in a local per-window ledger during OfflineGrace.
 */
using System.Linq;
using System.Text.Json;
using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>
/// Entitlement logic + cache persistence (offline grace, anti-rollback, device-bound), driven through an
/// <see cref="ILicenseTransport"/>.
/// </summary>
public sealed class LicenseClient : ILicenseService, IEntitlementService, IQuotaService, IActivationService
{
    /// <summary>
    /// Store keys. In this class KLastServer is written only through Math.Max, so the stored
    /// server-time floor never moves backward.
    /// </summary>
    private const string KToken = "token", KLastServer = "lastServerUnix", KLastRefresh = "lastRefreshUnix";
    private readonly ILicenseTransport _transport;
    private readonly ISecureStore _store;
    private readonly IDeviceIdentity _device;
    private readonly IClock _clock;
    private readonly LicenseOptions _opt;
    private readonly TokenVerifier _verifier;
    /// <summary>
    /// Guards _state and _token only; store reads and writes happen outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private LicenseState _state = LicenseState.NotActivated;
    private EntitlementToken? _token;
    public LicenseState State { get { lock (_gate) return _state; } }
    public string PlanCode => EffectivePlan();
    public EntitlementToken? CurrentToken { get { lock (_gate) return _token; } }
    /// <summary>
    /// Grace end is the stored last-refresh server time plus the token's GraceSeconds; a missing
    /// refresh entry loads as 0.
    /// </summary>
    public long? OfflineGraceEndsUnix => CurrentToken is { } t ? Load(KLastRefresh) + t.GraceSeconds : null;
    /// <summary>Human-readable reason for the last failed activation/refresh (e.g. invalid credentials, device limit). Null on success.</summary>
    public string? LastError { get; private set; }
    public event Action? StateChanged;
    /// <summary>
    /// Checks only that a token string is cached, whatever State says, so a Tampered cache still
    /// reports true.
    /// </summary>
    public bool IsActivated => _store.Load(KToken) != null;

    public LicenseClient(LicenseOptions opt, ILicenseTransport transport, ISecureStore store, IDeviceIdentity device, IClock? clock = null)
    {
        _opt = opt; _transport = transport; _store = store; _device = device; _clock = clock ?? new SystemClock();
        // The primary key is listed first, followed by any additional keys, all bound to one
        // issuer and audience.
        _verifier = new TokenVerifier(new[] { opt.PublicKeyB64 }.Concat(opt.AdditionalPublicKeys), opt.Issuer, opt.Audience);
        // Sets _state directly rather than through SetState, so StateChanged is not raised during
        // construction.
        LoadCached();
    }

    public Task<LicenseState> GetLicenseStatusAsync(CancellationToken ct = default) => Task.FromResult(State);

    /// <summary>Online: challenge -> authorize -> verify -> cache. Offline: keep cached, honor grace.</summary>
    public async Task<LicenseState> RefreshEntitlementsAsync(CancellationToken ct = default)
    {
        try
        {
            var ch = await _transport.RequestChallengeAsync(new ChallengeRequest(_opt.Audience, _device.DeviceId, _opt.AppVersion), ct);
            var signed = await _transport.AuthorizeAsync(new AuthorizeRequest(ch.ChallengeId, ch.Nonce, _device.DeviceId, _opt.AppVersion), ct);
            long now = _clock.UtcUnixSeconds, lastServer = Load(KLastServer);
            // The nonce from this challenge and the stored server floor are passed to Verify along
            // with the device id and clock skew.
            if (!_verifier.Verify(signed, ch.Nonce, _device.DeviceId, now, lastServer, out var t, out _, _opt.ClockSkewSeconds))
            { SetState(LicenseState.Tampered); return State; }

            // The in-memory token is swapped before the cache is written, so readers see the new
            // grant immediately.
            lock (_gate) _token = t;
            _store.Save(KToken, signed);
            _store.Save(KLastServer, Math.Max(lastServer, t.Srv).ToString());
            // Refresh time is the server's time from the token, not the local clock, so a skewed
            // device clock cannot move the grace window.
            _store.Save(KLastRefresh, t.Srv.ToString());
            LastError = null;              // success clears any previous failure reason
            // MapServerState returns its input unchanged, so the state comes straight from the
            // signed token.
            SetState(MapServerState(t.State));
            return State;
        }
        catch (TransportUnavailableException) { SetState(EvaluateOffline()); return State; }
        catch (LicenseDeniedException e) when (e.Code == "device_limit")
        { LastError = e.Message; ClearToken(); SetState(LicenseState.NotActivated); return State; }
        catch (LicenseDeniedException e) { LastError = e.Message; SetState(EvaluateOffline()); return State; }   // invalid creds / deactivated: keep cache rules
    }

    public Decision CanExecute(string featureId)
    {
        var g = EffectiveGrant(featureId);
        // Reports Remaining when present, otherwise Limit, as the allowed amount.
        return g.Allowed ? Decision.Ok(g.Remaining ?? g.Limit) : Decision.Denied(DenyReason(featureId), Upsell());
    }
    public Decision CheckCap(string featureId, long currentCount)
    {
        var g = EffectiveGrant(featureId);
        if (!g.Allowed) return Decision.Denied(DenyReason(featureId), Upsell());
        if (g.Limit is { } l && currentCount >= l) return Decision.Denied(ClientText.T("Limite de votre pack atteinte ({0}).", l), Upsell());
        // Reports what is left after one more item. Example: Limit 5 and currentCount 3 give
        // Ok(1); currentCount 5 is denied by the check above.
        return Decision.Ok(g.Limit is { } ll ? ll - currentCount - 1 : (long?)null);
    }
    /// <summary>
    /// No upsell is offered to a user already on the upsell plan.
    /// </summary>
    private string? Upsell() => EffectivePlan() == _opt.UpsellPlan ? null : _opt.UpsellPlan;
    private string EffectivePlan()
    {
        EntitlementToken? t; LicenseState s;
        lock (_gate) { t = _token; s = _state; }
        return (s is LicenseState.Active or LicenseState.OfflineGrace) && t != null ? t.Plan : _opt.FallbackPlan;
    }
    /// <summary>Online-first: refresh if close to / past expiry, then evaluate; offline => cache rules.</summary>
    public Task<Decision> CanExecuteAsync(string featureId, CancellationToken ct = default) =>
        NeedsRefresh() ? RefreshThen(featureId, ct) : Task.FromResult(CanExecute(featureId));

    private async Task<Decision> RefreshThen(string featureId, CancellationToken ct)
    {
        // The refreshed state is not inspected here; CanExecute reads it fresh.
        await RefreshEntitlementsAsync(ct);
        return CanExecute(featureId);
    }

    public async Task<Decision> AuthorizeActionAsync(string featureId, string operationId, long amount = 1, CancellationToken ct = default)
    {
        var decision = CanExecute(featureId);
        if (!decision.Allowed) return decision;
        var grant = EffectiveGrant(featureId);
        // Grants that are unmetered or have no limit skip consumption.
        if (!grant.Metered || grant.Limit is null) return Decision.Ok(null);
        if (State == LicenseState.Active)
        {
            try
            {
                var r = await _transport.ConsumeAsync(new ConsumeRequest(featureId, operationId, amount, _device.DeviceId, _opt.Audience), ct);
                // A negative Remaining from the server is reported as null, and an empty reason
                // falls back to the default text.
                return r.Granted ? Decision.Ok(r.Remaining >= 0 ? r.Remaining : null) : Decision.Denied(r.Reason.Length > 0 ? r.Reason : ClientText.T("Quota atteint."), Upsell());
            }
            catch (TransportUnavailableException) { SetState(EvaluateOffline()); }   // network drop => offline ledger path
            catch (LicenseDeniedException e) { LastError = e.Message; return Decision.Denied(e.Message, null); }
        }
        if (State == LicenseState.OfflineGrace)
        {
            // The ledger key includes the reset time, so a new reset window starts counting from
            // zero. Example: Remaining 10, used 8: amount 3 is denied (11 > 10), and amount 2
            // saves 10 and returns Ok(0).
            long used = Load(QuotaKey(featureId, grant.ResetUnix)), maxQ = grant.Remaining ?? grant.Limit!.Value;
            if (used + amount > maxQ) return Decision.Denied(ClientText.T("Quota atteint (hors-ligne). Reconnectez-vous pour actualiser."), Upsell());
            _store.Save(QuotaKey(featureId, grant.ResetUnix), (used + amount).ToString());   // advisory offline ledger only
            return Decision.Ok(Math.Max(0, maxQ - used - amount));
        }
        // Reached for Expired, Revoked, Suspended and similar states, and for Active when a
        // network drop re-evaluated to something other than OfflineGrace.
        return Decision.Denied(ClientText.T("Vérification de licence impossible. Reconnectez-vous pour cette action."), Upsell());
    }
    public Task<long?> GetRemainingQuotaAsync(string featureId, CancellationToken ct = default)
    { var g = EffectiveGrant(featureId); if (g.Limit == null) return Task.FromResult<long?>(null);
      // Subtracts the offline ledger for the current window and clamps at 0.
      long used = Load(QuotaKey(featureId, g.ResetUnix)); return Task.FromResult<long?>(Math.Max(0, (g.Remaining ?? g.Limit!.Value) - used)); }

    public async Task<bool> ActivateAsync(string email, string password, CancellationToken ct = default)
    {
        // Login failures return false without touching the cached token or state.
        try { await _transport.LoginAsync(email, password, _device.DeviceId, ct); }
        catch (LicenseDeniedException e) { LastError = e.Message; return false; }
        catch (TransportUnavailableException) { LastError = ClientText.T("Serveur de licences injoignable : vérifiez la connexion."); return false; }
        await RefreshEntitlementsAsync(ct);
        // Only a refresh ending in Active counts as a successful activation; OfflineGrace or
        // Tampered yield false.
        return State == LicenseState.Active;
    }
    /// <summary>
    /// If LogoutAsync throws, the local token and state are left as they were.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default) { await _transport.LogoutAsync(ct); ClearToken(); SetState(LicenseState.NotActivated); }
    /// <summary>
    /// KLastServer is kept, so the server-time floor survives deactivation.
    /// </summary>
    private void ClearToken() { _store.Delete(KToken); _store.Delete(KLastRefresh); lock (_gate) _token = null; }

    // ---- helpers ----
    private void LoadCached()
    {
        var tok = _store.Load(KToken);
        if (tok == null) { _state = LicenseState.NotActivated; return; }
        // Re-verify on every load: the cache lives on an untrusted filesystem and must not be trusted as-is.
        long now = _clock.UtcUnixSeconds, lastServer = Load(KLastServer);
        // Expiry is ignored here so an expired token still loads and grace can be judged by
        // EvaluateOffline; no nonce applies to a cached token.
        if (_verifier.Verify(tok, null, _device.DeviceId, now, lastServer, out var t, out _, _opt.ClockSkewSeconds, ignoreExpiry: true))
        { _token = t; _state = EvaluateOffline(); return; }
        _state = LicenseState.Tampered;      // corrupt/forged/rolled-back cache
    }
    private FeatureGrant EffectiveGrant(string featureId)
    {
        EntitlementToken? t; LicenseState s;
        lock (_gate) { t = _token; s = _state; }
        if ((s == LicenseState.Active || s == LicenseState.OfflineGrace) && t != null)
            return t.Entitlements.TryGetValue(featureId, out var g) ? g : new FeatureGrant(false, null, null, null, false);
        return _opt.FallbackEntitlements.TryGetValue(featureId, out var f) ? f : new FeatureGrant(false, null, null, null, false);
    }
    private LicenseState EvaluateOffline()
    {
        EntitlementToken? t; lock (_gate) t = _token;
        if (t == null) return LicenseState.NotActivated;
        // Re-evaluate against immutable cached bytes and a non-regressing trusted clock (device-bound).
        long now = _clock.UtcUnixSeconds, lastServer = Load(KLastServer);
        // Checks the stored string rather than the in-memory token, so edits to the cache after
        // startup are caught.
        if (!_verifier.Verify(_store.Load(KToken) ?? "", null, _device.DeviceId, now, lastServer, out _, out _, _opt.ClockSkewSeconds, ignoreExpiry: true))
            return LicenseState.Tampered;
        long graceEnd = Load(KLastRefresh) + t.GraceSeconds;
        // Taking the larger of the server floor and the local clock means a clock set back before
        // the last server time cannot stretch grace. Example: last refresh 1000, GraceSeconds 600,
        // so grace ends at 1600; now 1500 gives OfflineGrace and now 1601 gives OfflineExpired.
        return Math.Max(lastServer, now) <= graceEnd ? LicenseState.OfflineGrace : LicenseState.OfflineExpired;
    }
    private static LicenseState MapServerState(LicenseState s) => s;
    /// <summary>
    /// A missing token returns true, so a refresh is attempted.
    /// </summary>
    private bool NeedsRefresh() { EntitlementToken? t; LicenseState s; lock (_gate) { t = _token; s = _state; }
        if (t == null) return true;
        if (s == LicenseState.NotActivated || s == LicenseState.Tampered) return false;   // can't refresh online
        // Otherwise a refresh is due once the clock reaches the token's Exp.
        return _clock.UtcUnixSeconds >= t.Exp; }
    /// <summary>
    /// The default text covers NotActivated and features simply not granted under Active or
    /// OfflineGrace.
    /// </summary>
    private string DenyReason(string featureId) => State switch
    {
        LicenseState.OfflineExpired     => ClientText.T("Hors-ligne depuis trop longtemps : reconnectez-vous pour réactiver cette fonction."),
        LicenseState.Expired          => ClientText.T("Abonnement expiré."),
        LicenseState.Revoked          => ClientText.T("Licence révoquée."),
        LicenseState.Suspended        => ClientText.T("Licence suspendue (vérifiez votre paiement)."),
        LicenseState.Tampered         => ClientText.T("Licence non vérifiable : fonctions Full indisponibles."),
        _                             => ClientText.T("Fonction réservée au pack Full."),
    };
    /// <summary>
    /// Missing or unparsable values read as 0.
    /// </summary>
    private long Load(string key) => long.TryParse(_store.Load(key), out var v) ? v : 0;
    /// <summary>
    /// Example: feature "export" with reset 1700 gives "q:export:1700"; a null reset uses 0.
    /// </summary>
    private static string QuotaKey(string feature, long? reset) => $"q:{feature}:{reset ?? 0}";
    /// <summary>
    /// StateChanged is raised outside the lock and only when the state actually changes.
    /// </summary>
    private void SetState(LicenseState s) { bool ch; lock (_gate) { ch = _state != s; _state = s; } if (ch) StateChanged?.Invoke(); }
}
