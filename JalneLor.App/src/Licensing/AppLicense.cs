/*
 * Wraps the licensing client in one app-wide singleton that the UI asks for feature decisions,
 * quotas and account state. Create reads the API URL, public keys and issuer from assembly
 * metadata. The private constructor then builds an encrypted store, an HTTP transport, a device
 * identity, the licence client and, if possible, a cloud client. Any setup failure leaves Client
 * null and fills ConfigError, which turns enforcement off. Start must be called once with the UI
 * dispatcher: it refreshes rights right away and then every four minutes. Every state change goes
 * through RaiseChanged, which moves the Changed event onto that dispatcher once it is known.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using JalneLor.App.ViewModels;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using System.Reflection;

namespace JalneLor.App.Licensing;

/// <summary>Façade licence unique : l'UI ne connaît pas le LicenseClient directement.</summary>
public sealed class AppLicense
{
    /// <summary>Audience figée du jeton (interdit de le changer après commercialisation).</summary>
    public const string Audience = "jalnelor";

    /// <summary>
    /// Stays null when the constructor returns early on missing configuration, so members that use
    /// it check for null first.
    /// </summary>
    private readonly ISecureStore _store;
    private System.Windows.Threading.Dispatcher? _ui;
    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// Prevents overlapping refreshes when the timer fires while an earlier RefreshAsync is still
    /// waiting on the server.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// With no Client (no URL, no keys, or a failed setup), Can, Cap and UseAsync all answer Ok.
    /// </summary>
    public bool IsEnforced => Client is not null;
    public LicenseClient? Client { get; }
    public HttpLicenseTransport? Transport { get; }
    public CloudClient? Cloud { get; }
    public string ApiUrl { get; }
    public IDeviceIdentity? Device { get; }

    public event Action? Changed;

    private AppLicense(string apiUrl, string[] publicKeys, string issuer)
    {
        // An empty URL or key list, as the demo error paths pass, leaves every component null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(apiUrl) || publicKeys.Length == 0) return;
        try
        {
            // The trailing slash makes relative endpoint paths resolve under the API path instead
            // of replacing its last segment.
            ApiUrl = apiUrl.EndsWith('/') ? apiUrl : apiUrl + "/";
            _store = new ProtectedStore(Path.Combine(App.DataFolder, "Licence"));
            Transport = new HttpLicenseTransport(new HttpClient { BaseAddress = new Uri(ApiUrl), Timeout = TimeSpan.FromSeconds(15) }, _store);
            // The first key is the primary key; any further keys go to AdditionalPublicKeys.
            var options = new LicenseOptions
            {
                PublicKeyB64 = publicKeys[0],
                AdditionalPublicKeys = publicKeys.Skip(1).ToArray(),
                Issuer = issuer,
                Audience = Audience,
                AppVersion = MainViewModel.Version
            };
            Device = new DefaultDeviceIdentity(_store);
            Client = new LicenseClient(options, Transport, _store, Device);
            // Client state changes take the same dispatcher-aware notification path as the changes
            // raised here.
            Client.StateChanged += RaiseChanged;
            // A cloud client that rejects its arguments is only logged, and licensing keeps
            // working without Cloud.
            try { Cloud = new CloudClient(new Uri(ApiUrl), _store); }
            catch (ArgumentException ex) { App.Log(ex); }
        }
        catch (Exception ex)
        {
            // Resets any partly built components so IsEnforced becomes false; the message shows
            // the innermost exception text.
            App.Log(ex);
            Client = null;
            Transport = null;
            Cloud = null;
            ConfigError = Loc.T("Configuration de licence invalide dans cette version : ") + ex.GetBaseException().Message;
        }
    }

    public string? ConfigError { get; private init; }
    public bool IsDemo { get; private init; }

    /// <summary>La « licence » déposée par le serveur de démonstration (même code que l'éditeur).</summary>
    public static string DemoKeyPath => Path.Combine(App.DataFolder, "demo-licences", "cle-publique.txt");

    /// <summary>
    /// Created once, on first access to the type; every caller shares this instance.
    /// </summary>
    public static AppLicense Current { get; } = Create();

    private static AppLicense Create()
    {
        // Reads the assembly's metadata attributes; a null value becomes an empty string, and a
        // duplicate key makes ToDictionary throw.
        var meta = typeof(AppLicense).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value ?? "");
        var url = meta.GetValueOrDefault("LicenseApiUrl", "");
        // Comma-separated; for example " k1, ,k2" yields k1 and k2, because each entry is trimmed
        // and empty entries are dropped.
        var keys = meta.GetValueOrDefault("LicensePublicKeys", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var issuer = meta.GetValueOrDefault("LicenseIssuer", "licenses.jalnelor.com");

        // A demo build ignores the metadata key list; its only key is read from the file the local
        // demo server writes.
        if (meta.GetValueOrDefault("LicenseDemo", "") == "true")
        {
            // Version de démonstration : refuser une adresse qui ferait passer un faux « essai »
            // pour la vraie licence.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.IsLoopback)
                return new AppLicense(null, [], issuer) { IsDemo = true,
                    ConfigError = Loc.T("Version de démonstration : seul un serveur de licences local est accepté.") };

            var key = File.Exists(DemoKeyPath) ? File.ReadAllText(DemoKeyPath).Trim() : null;
            if (string.IsNullOrEmpty(key))
                return new AppLicense(null, [], issuer) { IsDemo = true,
                    ConfigError = Loc.T("Démarrez d'abord le serveur de démonstration (Demarrer-serveur.cmd), puis relancez RaptorFab3d.") };
            // The loopback URL from metadata is kept, paired with the single key read from the
            // file.
            return new AppLicense(url, [key], issuer) { IsDemo = true };
        }
        return new AppLicense(url, keys, issuer);
    }

    /// <summary>Démarre la vérification périodique des droits (UI thread).</summary>
    public void Start(System.Windows.Threading.Dispatcher ui)
    {
        // Only the first call takes effect; later calls keep the first dispatcher.
        if (_ui is not null) return;
        _ui = ui;
        // The dispatcher is stored even when enforcement is off, so RaiseChanged can still
        // marshal; no timer runs in that case.
        if (!IsEnforced) return;
        // The timer belongs to the UI dispatcher, so each refresh starts on the UI thread at
        // background priority.
        _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMinutes(4), System.Windows.Threading.DispatcherPriority.Background,
            async (_, _) => await RefreshAsync(), ui);
        _timer.Start();
        // The first refresh is not awaited; its errors are logged inside RefreshAsync.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Makes no request without a client, while a refresh is running, or without a server
        // session (a null Transport counts as none), but still notifies listeners.
        if (Client is null || _refreshing || Transport?.HasSession != true) { RaiseChanged(); return; }
        _refreshing = true;
        // Errors are logged and swallowed; the finally block clears the flag and notifies even
        // after a failure.
        try { await Client.RefreshEntitlementsAsync(); }
        catch (Exception ex) { App.Log(ex); }
        finally { _refreshing = false; RaiseChanged(); }
    }

    /// <summary>Décision synchrone sur un palier déjà connu.</summary>
    public Decision Can(string feature) => Client?.CanExecute(feature) ?? Decision.Ok();

    /// <summary>Dépassement d'un plafond mesuré localement (taille maillage / canaux).</summary>
    public Decision Cap(string feature, long current) => Client?.CheckCap(feature, current) ?? Decision.Ok();

    /// <summary>
    /// Réserve une action sur le serveur. Doit être appelé AVANT le travail ; si refusé,
    /// rien ne commence.
    /// </summary>
    public async Task<Decision> UseAsync(string feature)
    {
        if (Client is null) return Decision.Ok();
        // Each call passes a new 32-digit GUID string ("N" format), so every reservation carries
        // its own identifier.
        var d = await Client.AuthorizeActionAsync(feature, Guid.NewGuid().ToString("N"));
        RaiseChanged();
        return d;
    }

    /// <summary>Actions restantes / plafond pour l'affichage ; <c>null</c> = illimité.</summary>
    public long? Remaining(string feature)
    {
        var grant = Grant(feature);
        // A denied grant gives 0; otherwise Remaining, then Limit; null when neither is set. For
        // example, Remaining null and Limit 50 give 50.
        return grant?.Allowed == false ? 0 : grant?.Remaining ?? grant?.Limit;
    }

    public long? Limit(string feature)
    {
        var grant = Grant(feature);
        return grant?.Allowed == false ? 0 : grant?.Limit;
    }

    /// <summary>Le palier se renouvelle chaque mois — distingue « exportations ce mois »
    /// d'une limite à vie lue sur le même tableau de droits.</summary>
    public bool Monthly(string feature) => Grant(feature)?.ResetUnix is not null;

    /// <summary>Droits reçus ou vérification hors-ligne encore valable.</summary>
    private FeatureGrant? Grant(string feature)
    {
        // With no client there are no grants, and callers read the null as unlimited.
        if (Client is null) return null;
        var all = Client.CurrentToken;
        // Token rights count only while Active or OfflineGrace; any other state, or a missing
        // feature, falls back to the free pack.
        return Client.State is LicenseState.Active or LicenseState.OfflineGrace
            && all is not null
            && all.Entitlements.TryGetValue(feature, out var grant)
                ? grant
                : FreePack.Grant(feature);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true with no client, or with plan "full" while
    /// the state is Active or OfflineGrace.
    /// </summary>
    public bool IsFull => Client is null || Client.PlanCode == "full"
        && Client.State is LicenseState.Active or LicenseState.OfflineGrace;
    public string? AccountEmail
    {
        get => _store?.Load("accountEmail");
        // Null deletes the stored entry; without a store the setter does nothing.
        private set { if (_store is null) return; if (value is null) _store.Delete("accountEmail"); else _store.Save("accountEmail", value); }
    }

    /// <summary>Ouvre la session de cet ordinateur avec le compte de l'abonnement.</summary>
    public async Task<(bool Ok, string Error)> LoginAsync(string email, string password)
    {
        if (Client is null) return (false, Loc.T("Licences non configurées dans cette version."));
        // The email is trimmed for activation and stored lowercased only on success.
        var ok = await Client.ActivateAsync(email.Trim(), password);
        if (ok) AccountEmail = email.Trim().ToLowerInvariant();
        RaiseChanged();
        // The error text prefers the client's last error, then the description of its state.
        return (ok, ok ? "" : Client.LastError ?? Describe(Client.State));
    }

    public async Task LogoutAsync()
    {
        if (Client is null) return;
        // The stored email is cleared only after deactivation returns; if DeactivateAsync throws,
        // the email stays.
        await Client.DeactivateAsync();
        AccountEmail = null;
        RaiseChanged();
    }

    /// <summary>
    /// Any state not listed falls through to the no-account message.
    /// </summary>
    public static string Describe(LicenseState s) => s switch
    {
        LicenseState.Active => Loc.T("Licence vérifiée."),
        LicenseState.OfflineGrace => Loc.T("Serveur de licences injoignable : vos droits restent valables pendant la période hors-ligne."),
        LicenseState.OfflineExpired => Loc.T("Hors-ligne depuis trop longtemps : reconnectez-vous pour retrouver vos droits."),
        LicenseState.Expired => Loc.T("Abonnement expiré."),
        LicenseState.Revoked => Loc.T("Licence révoquée. Contactez le support."),
        LicenseState.Suspended => Loc.T("Licence suspendue (paiement à régulariser)."),
        LicenseState.Tampered => Loc.T("Licence non vérifiable sur cet ordinateur : reconnectez-vous."),
        _ => Loc.T("Aucun compte connecté sur cet ordinateur.")
    };

    private void RaiseChanged()
    {
        // Copied to a local so the check and the call use the same dispatcher. Before Start,
        // handlers run on the caller's thread; on the UI thread they run at once, and from other
        // threads they are queued with BeginInvoke.
        var d = _ui;
        if (d is null || d.CheckAccess()) Changed?.Invoke();
        else d.BeginInvoke(() => Changed?.Invoke());
    }
}
