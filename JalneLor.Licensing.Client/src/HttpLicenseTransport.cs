/*
 * Client for the licensing HTTP API, in which every public call goes through SendAsync. SendAsync
 * builds the request, adds the workstation language and, when asked, the bearer token read from
 * the secure store, then sends it. Network failures, timeouts, 5xx, transient 429 and unreadable
 * JSON become TransportUnavailableException, while any other non-success status becomes
 * LicenseDeniedException carrying the server's error code. The token lives under the "session"
 * key: LoginAsync writes it, and LogoutAsync or any 401 deletes it, so authenticated calls need a
 * prior login.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>
/// Transport HTTPS vers l'API de licences. Le bearer est gardé à part dans le
/// store sécurisé. Toute erreur réseau ou HTTP est ramenée au contrat du port :
/// panne technique d'un côté, refus décidé de l'autre.
/// </summary>
public sealed class HttpLicenseTransport : ILicenseTransport
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the same
    /// options are used for request bodies and for decoding responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ISecureStore _store;

    /// <summary>
    /// Store key holding the bearer token, read by HasSession and SendAsync and removed on logout
    /// or on a 401.
    /// </summary>
    private const string KSession = "session";
    internal const string SessionKey = "session";

    public HttpLicenseTransport(HttpClient http, ISecureStore store)
    {
        // Every path below is relative, such as "v1/auth/login", and is resolved against
        // BaseAddress, so a client without one is rejected here.
        if (http.BaseAddress is null)
            throw new ArgumentException("BaseAddress requis.", nameof(http));
        bool loopback = http.BaseAddress.IsLoopback;
        // Plain http is accepted only for loopback hosts such as localhost; any other non-https
        // base throws.
        if (http.BaseAddress.Scheme != Uri.UriSchemeHttps && !loopback)
            throw new ArgumentException(
                "L'API de licences doit être jointe en HTTPS.", nameof(http));
        // Timeouts above 30 s are lowered to 15 s on the caller's client, so the default 100 s
        // becomes 15 s while 20 s is kept.
        if (http.Timeout > TimeSpan.FromSeconds(30))
            http.Timeout = TimeSpan.FromSeconds(15);          // jamais bloquant
        _http = http;
        _store = store;
    }

    /// <summary>
    /// Only checks that a non-empty token is stored, not that the server still accepts it.
    /// </summary>
    public bool HasSession => !string.IsNullOrEmpty(_store.Load(KSession));

    // ── Session ──
    public async Task LoginAsync(string email, string password,
                                 string deviceId, CancellationToken ct)
    {
        // Login is sent without a bearer, and the token is saved only if the call succeeds; on any
        // exception nothing is stored.
        var resp = await SendAsync<LoginResponse>(HttpMethod.Post, "v1/auth/login",
            new LoginRequest(email, password, deviceId), auth: false, ct);
        _store.Save(KSession, resp.AccessToken);
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        // An unreachable server is ignored, but a denial still propagates. If no token is stored,
        // SendAsync throws before sending, and the finally block deletes the key either way.
        try { await SendAsync<object?>(HttpMethod.Post, "v1/auth/logout", null, true, ct); }
        catch (TransportUnavailableException) { }            // coupe locale d'abord
        finally { _store.Delete(KSession); }                 // la session ne survit pas côté client
    }

    // ── Activation ──
    public Task<ChallengeResponse> RequestChallengeAsync(ChallengeRequest req, CancellationToken ct) =>
        SendAsync<ChallengeResponse>(HttpMethod.Post, "v1/license/challenge", req, auth: true, ct);

    /// <summary>
    /// Only the Token field of the response is handed back.
    /// </summary>
    public async Task<string> AuthorizeAsync(AuthorizeRequest req, CancellationToken ct) =>
        (await SendAsync<AuthorizeResponse>(HttpMethod.Post, "v1/license/authorize",
            req, auth: true, ct)).Token;

    public Task<ConsumeResult> ConsumeAsync(ConsumeRequest req, CancellationToken ct) =>
        SendAsync<ConsumeResult>(HttpMethod.Post, "v1/quota/consume", req, auth: true, ct);

    public Task<List<DeviceInfo>> ListDevicesAsync(string aud, CancellationToken ct = default) =>
        SendAsync<List<DeviceInfo>>(HttpMethod.Get,
            $"v1/devices?aud={Uri.EscapeDataString(aud)}", null, auth: true, ct)!;

    /// <summary>
    /// The catalog is fetched without a bearer, so it works before login.
    /// </summary>
    public Task<List<CatalogPlan>> GetCatalogAsync(string aud, CancellationToken ct = default) =>
        SendAsync<List<CatalogPlan>>(HttpMethod.Get,
            $"v1/catalog/{Uri.EscapeDataString(aud)}", null, auth: false, ct)!;

    // ── Session élargie ──
    public Task RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        // An empty ClientText.Language sends Lang as null instead of an empty string.
        var lang = ClientText.Language.Length > 0 ? ClientText.Language : null;
        return SendAsync<object?>(HttpMethod.Post, "v1/auth/register",
            new RegisterRequest(email, password, Lang: lang), auth: false, ct);
    }

    /// <summary>
    /// Same as the overload below, with no provider.
    /// </summary>
    public Task<string> StartCheckoutAsync(string aud, string plan, string interval,
                                           CancellationToken ct) =>
        StartCheckoutAsync(aud, plan, interval, null, ct);

    public async Task<string> StartCheckoutAsync(string aud, string plan, string interval,
                                                 string? provider, CancellationToken ct = default)
    {
        var resp = await SendAsync<BillingRedirect>(HttpMethod.Post, "v1/billing/checkout",
            new CheckoutRequest(aud, plan, interval, provider), auth: true, ct);
        return resp!.Url;
    }

    public async Task<string> OpenBillingPortalAsync(CancellationToken ct = default)
    {
        var resp = await SendAsync<BillingRedirect>(HttpMethod.Post, "v1/billing/portal",
            null, auth: true, ct);
        return resp!.Url;
    }

    public Task<BillingSummary> GetBillingSummaryAsync(string aud, CancellationToken ct = default) =>
        SendAsync<BillingSummary>(HttpMethod.Get,
            $"v1/billing/summary?aud={Uri.EscapeDataString(aud)}", null, auth: true, ct)!;

    public Task RemoveDeviceAsync(string id, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Delete,
            $"v1/devices/{Uri.EscapeDataString(id)}", null, auth: true, ct);

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default) =>
        SendAsync<object?>(HttpMethod.Post, "v1/auth/password/forgot",
            new ForgotPasswordRequest(email), auth: false, ct);

    // ── Mises à jour ──
    public Task<UpdateOffer?> GetLatestReleaseAsync(string product, string current, string device,
        string? channel, CancellationToken ct) =>
        SendAsync<UpdateOffer?>(HttpMethod.Get,
            $"v1/releases/latest?product={Uri.EscapeDataString(product)}&current={Uri.EscapeDataString(current)}&device={Uri.EscapeDataString(device)}"
            + (channel is null ? "" : "&channel=" + Uri.EscapeDataString(channel)),
            null, auth: HasSession, ct);

    /// <summary>
    /// The channel parameter is appended only when non-null, while product is always sent.
    /// </summary>
    public Task<List<UpdateNote>> GetReleaseNotesAsync(string product, string? channel,
        CancellationToken ct) =>
        SendAsync<List<UpdateNote>>(HttpMethod.Get,
            "v1/releases?product=" + Uri.EscapeDataString(product)
            + (channel is null ? "" : "&channel=" + Uri.EscapeDataString(channel)),
            null, auth: false, ct)!;

    /// <summary>
    /// The anonymous body is serialized under its own property names; null arguments are written as
    /// JSON nulls.
    /// </summary>
    public Task SendReleaseTelemetryAsync(string product, string version, string? fromVersion,
        string evt, string? device, string? error, CancellationToken ct) =>
        SendAsync<object?>(HttpMethod.Post, "v1/releases/telemetry",
            new { product, version, fromVersion, evt, device, error }, auth: false, ct);

    // ── Fil unique ──
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body,
                                        bool auth, CancellationToken ct)
    {
        using var msg = new HttpRequestMessage(method, path);
        // Serializing with the runtime type keeps every property of anonymous objects and derived
        // records.
        if (body is not null)
            msg.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // Langue du poste propagée à l'API (erreurs et e-mails localisés)
        if (ClientText.Language.Length > 0)
            msg.Headers.AcceptLanguage.TryParseAdd(ClientText.Language);
        // With no stored token, the call fails locally as a 401 "unauthorized" denial without
        // touching the network.
        if (auth)
        {
            string? session = _store.Load(KSession);
            if (string.IsNullOrEmpty(session))
                throw new LicenseDeniedException(
                    "unauthorized", ClientText.T("Connectez-vous à votre compte."), 401);
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        }

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(msg, ct);
        }
        catch (HttpRequestException e)
        {
            // DNS, connection and TLS failures surface as HttpRequestException and are reported as
            // an outage rather than a refusal.
            throw new TransportUnavailableException(
                ClientText.T("Serveur de licences injoignable."), e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the HttpClient timeout; a caller's own
            // cancellation propagates unchanged.
            throw new TransportUnavailableException(ClientText.T("Délai dépassé."), e);
        }

        using (resp)
        {
            int code = (int)resp.StatusCode;
            // Any 5xx counts as server unavailability, never as a license decision.
            if (code >= 500)
                throw new TransportUnavailableException(
                    ClientText.T("Serveur de licences indisponible ({0}).", code));

            if (!resp.IsSuccessStatusCode)
            {
                ApiError? err = null;
                // An unreadable or empty error body is ignored and leaves err null.
                try { err = await resp.Content.ReadFromJsonAsync<ApiError>(Json, ct); } catch { }
                // 429 sans corps ou avec le code rate_limited : saturation passagère, pas un refus.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests
                    && (err is null || err.Code == "rate_limited"))
                    throw new TransportUnavailableException(
                        ClientText.T("Serveur de licences saturé, nouvel essai plus tard."));
                // Clearing the token makes HasSession false, so the UI can ask for a new login.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    _store.Delete(KSession);                 // session expirée → reconnexion
                // Without a parsable body, a 403 becomes code "http_403" with the generic message.
                throw new LicenseDeniedException(
                    err?.Code ?? $"http_{code}", err?.Message ?? ClientText.T("Requête refusée."),
                    code);
            }

            // Callers that use object as T get default even when the response has a body.
            if (resp.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
                return default;
            // A literal JSON null body yields default, while malformed JSON is reported as an
            // unusable server response.
            try { return await resp.Content.ReadFromJsonAsync<T>(Json, ct); }
            catch (JsonException e)
            {
                throw new TransportUnavailableException(
                    ClientText.T("Réponse illisible du serveur."), e);
            }
        }
    }
}
