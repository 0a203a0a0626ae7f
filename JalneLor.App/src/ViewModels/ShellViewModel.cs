/*
 * Exposes the account and licence state of the shared AppLicense.Current object to the shell UI,
 * and runs the account commands: sign-in, registration, sign-out, refresh and device removal. The
 * display properties (badge, detail, state text) are recomputed on every read. OnLicenseChanged
 * raises their change notifications, rebuilds the usage table and forwards the change to each open
 * document; InitLicense subscribes it to License.Changed and runs it once. The commands run inside
 * Busy, report through Message and then reload the account extras. The class also holds state
 * fields for cloud transfers, the project session with autosave, and updates.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using JalneLor.App.Licensing;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalneLor.App.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /* Compte local et abonnement : connexion, inscription, badge de licence en barre d'état, état du pack.
       Voir Licensing/AppLicense.cs. */

    #region Compte local et abonnement

    [ObservableProperty] private bool accountOpen;
    [ObservableProperty] private bool accountBusy;
    /// <summary>
    /// Switches the account panel between sign-in and registration. ToggleRegister flips it, and a
    /// successful registration sets it back to false.
    /// </summary>
    [ObservableProperty] private bool registerMode;
    private IReadOnlyList<string> _paymentMethods = [];
    private string? _subscriptionProvider;
    /// <summary>
    /// Cancelled at the start of SignOut, before the logout call.
    /// </summary>
    private CancellationTokenSource? _upgradeWatch;

    /// <summary>
    /// Re-reads AppLicense.Current on every access, so every property below follows whichever
    /// instance is current at that moment.
    /// </summary>
    private static AppLicense License => AppLicense.Current;

    public bool LicenseEnforced => License.IsEnforced;
    /// <summary>Un compte est connecté ET un droit est connu : l’app fonctionne et la licence suit le compte.</summary>
    public bool IsSignedIn => License.IsEnforced
        && License.Transport?.HasSession == true && License.Client?.CurrentToken is not null;
    /// <summary>
    /// False whenever licensing is not enforced, so builds without licensing never show the sign-in
    /// prompt.
    /// </summary>
    public bool ShowSignIn => License.IsEnforced && !IsSignedIn;
    public string AccountEmail => License.AccountEmail ?? "";

    /// <summary>Texte court du badge de licence (barre d’état).</summary>
    public string LicenseBadge
    {
        get
        {
            // Client is only dereferenced after this check, so an unenforced build shows either
            // the demo text or the development-build text.
            if (!License.IsEnforced) return Loc.T(License.IsDemo ? "Démonstration" : "Version de développement");
            var c = License.Client!;
            // Active and OfflineGrace show the plan, and any plan code other than "full" counts as
            // Free. Any other state falls through to the Free label plus a short state, e.g.
            // Expired gives "Pack Free · expiré".
            return c.State switch
            {
                LicenseState.Active => (c.PlanCode == "full" ? Loc.T("Pack Full") : Loc.T("Pack Free")),
                LicenseState.OfflineGrace => (c.PlanCode == "full" ? Loc.T("Pack Full") : Loc.T("Pack Free")) + Loc.T(" · hors-ligne"),
                LicenseState.NotActivated => Loc.T("Se connecter"),
                _ => Loc.T("Pack Free · ") + StateShort(c.State),
            };
        }
    }

    /// <summary>Infobulle du badge / ligne sous le nom.</summary>
    public string LicenseBadgeDetail
    {
        get
        {
            // A configuration error, when present, is shown instead of the generic "not
            // configured" text.
            if (!License.IsEnforced) return License.ConfigError ?? Loc.T("Licences non configurées : toutes les fonctions sont ouvertes.");
            var c = License.Client!;
            // The grace end is stored in Unix seconds. It is converted to local time and shown as
            // day/month/year.
            if (c.State == LicenseState.OfflineGrace && c.OfflineGraceEndsUnix is { } grace)
                return Loc.T("Droits valables hors-ligne jusqu'au {0:dd/MM/yyyy}", DateTimeOffset.FromUnixTimeSeconds(grace).ToLocalTime());
            if (c.State == LicenseState.NotActivated) return Loc.T("Compte gratuit ou Full");
            return AccountEmail;
        }
    }

    /// <summary>
    /// Requires both flags: a Full plan is ignored when licensing is not enforced.
    /// </summary>
    public bool LicenseIsFull => License.IsFull && License.IsEnforced;

    /// <summary>État complet affiché dans l’onglet Compte.</summary>
    public string LicenseStateText => License.IsEnforced
        ? (License.IsDemo ? Loc.T("Version de démonstration (serveur de licences sur ce poste). ") : "") +
          AppLicense.Describe(License.Client!.State)
        : LicenseBadgeDetail;

    /// <summary>
    /// Maps the remaining states to the suffix of the badge. Unlisted states give an empty string,
    /// which leaves the badge as "Pack Free · ".
    /// </summary>
    private static string StateShort(LicenseState s) => s switch
    {
        LicenseState.OfflineExpired => "hors-ligne",
        LicenseState.Expired => Loc.T("expiré"),
        LicenseState.Revoked => Loc.T("révoqué"),
        LicenseState.Suspended => "suspendu",
        LicenseState.Tampered => Loc.T("à vérifier"),
        _ => "",
    };

    /// <summary>
    /// Subscribes first and then calls the handler directly, so the bindings start with the current
    /// licence values instead of waiting for the first change.
    /// </summary>
    private void InitLicense()
    {
        License.Changed += OnLicenseChanged;
        OnLicenseChanged();
    }

    private void OnLicenseChanged()
    {
        OnPropertyChanged(nameof(LicenseBadge));
        OnPropertyChanged(nameof(LicenseBadgeDetail));
        OnPropertyChanged(nameof(LicenseIsFull));
        OnPropertyChanged(nameof(LicenseStateText));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(ShowSignIn));
        OnPropertyChanged(nameof(AccountEmail));
        // The usage table depends on the licence limits, so it is rebuilt on every licence change.
        RefreshUsage();
        foreach (var vm in Documents) vm.OnLicenseChanged();   // griser/réactiver les commandes selon le droit
    }

    /// <summary>Tableau « Usage du mois » de l’onglet Compte.</summary>
    private void RefreshUsage()
    {
        // Maps a limit: 0 gives "non inclus", null gives "illimité", otherwise the number plus the
        // unit. Every caller passes an empty unit, so a limit of 5 shows as "5 ".
        string Lim(string g, string unit) => License.Limit(g) switch { 0 => Loc.T("non inclus"), null => Loc.T("illimité"), var l => $"{l} {unit}" };
        // A null remaining count is treated as the whole quota. For example, remaining null with a
        // quota of 10 shows 10 left out of 10. The shown count is also passed to Loc.Pl for the
        // plural ending.
        string Left(long? r, long of) => Loc.T("{0} restant{1} sur {2}", r ?? of, Loc.Pl(r ?? of), of);
        // Same mapping as Lim, but shows what is left, with the "this month" suffix for a monthly quota.
        string Rest(string l) => License.Limit(l) switch { 0 => Loc.T("non inclus"), null => Loc.T("illimité"), var lim => Left(License.Remaining(l), lim.Value) + (License.Monthly(l) ? Loc.T(" ce mois-ci") : "") };
        // Cleared before the enforcement check, so an unenforced build ends up with an empty
        // table.
        Usage.Clear();
        if (!License.IsEnforced) return;
        Usage.Add(new UsageLine(Loc.T("Imports STL"), Rest("stl.import")));
        Usage.Add(new UsageLine(Loc.T("Exports STL"), Rest("stl.export")));
        // Same mapping as Rest, but without the "this month" suffix.
        var projN = License.Limit("project.create");
        Usage.Add(new UsageLine(Loc.T("Nouveaux projets"), projN switch { 0 => Loc.T("non inclus"), null => Loc.T("illimité"), _ => Left(License.Remaining("project.create"), projN.Value) }));
        Usage.Add(new UsageLine(Loc.T("Projets ouverts en même temps"), Lim("project.max", "")));
        Usage.Add(new UsageLine(Loc.T("Sertis par pièce"), Lim("serti.insert", "")));
        // Serti types and metal-pour simulation are yes/no rights read through Can(...).Allowed,
        // not counted limits.
        Usage.Add(new UsageLine(Loc.T("Types de serti"), License.Can("serti.type.all").Allowed ? Loc.T("tous") : Loc.T("serti grain uniquement")));
        Usage.Add(new UsageLine(Loc.T("Pierres simulées"), Lim("stone.simulate", "")));
        Usage.Add(new UsageLine(Loc.T("Nids d'abeille par pièce"), Lim("vent.max", "")));
        Usage.Add(new UsageLine(Loc.T("Simulation de la coulée du métal"), License.Can("goldpour.sim").Allowed ? Loc.T("incluse") : Loc.T("non incluse")));
    }

    /* ---------- Compte local (dialogue d'ouverture ou badge de licence, menu Compte) ---------- */

    [RelayCommand]
    private async Task OpenAccount()
    {
        AccountOpen = true;
        AccountMessage = "";
        // Pre-fills the email field only when it is empty, so text the user already typed is kept.
        if (AccountEmailInput.Length == 0) AccountEmailInput = AccountEmail;
        // The licence is refreshed before the extras are loaded, so the extras use the fresh
        // state.
        await License.RefreshAsync();
        await LoadAccountExtrasAsync();
    }

    [RelayCommand]
    private void CloseAccount() => AccountOpen = false;

    [RelayCommand]
    private void ToggleRegister() { RegisterMode = !RegisterMode; AccountMessage = ""; }

    [RelayCommand]
    private async Task SignIn(PasswordBox? box)
    {
        // A missing PasswordBox counts as an empty password and hits the validation message below.
        var pw = box?.Password ?? "";
        if (AccountEmailInput.Trim().Length == 0 || pw.Length == 0)
        { Message(Loc.T("Saisissez votre email et votre mot de passe."), true); return; }
        await Busy(async () =>
        {
            var (ok, err) = await License.LoginAsync(AccountEmailInput, pw);
            // The password box is cleared after every login attempt, successful or not.
            if (box is not null) box.Password = "";
            if (ok) { Message(Loc.T("Ordinateur activé."), false); await LoadAccountExtrasAsync(); }
            else Message(err!, true);
        });
    }

    [RelayCommand]
    private async Task Register(PasswordBox? box)
    {
        var pw = box?.Password ?? "";
        // Without a transport, registration returns without any message.
        if (License.Transport is null) return;
        // The 12-character minimum is checked here, before any server call. The email is trimmed
        // both for this check and for the request.
        if (AccountEmailInput.Trim().Length == 0 || pw.Length < 12)
        { Message(Loc.T("Email requis, et un mot de passe d'au moins 12 caractères."), true); return; }
        await Busy(async () =>
        {
            try
            {
                await License.Transport.RegisterAsync(AccountEmailInput.Trim(), pw);
                // Returns the panel to the sign-in form so the user can log in after confirming
                // the address.
                RegisterMode = false;
                Message(Loc.T("Compte créé : confirmez votre adresse avec le lien reçu par email, puis connectez-vous ici."), false);
            }
            catch (LicenseDeniedException ex) { Message(ex.Message, true); }
            catch (TransportUnavailableException) { Message(Loc.T("Serveur de licences injoignable : vérifiez la connexion Internet."), true); }
            finally { if (box is not null) box.Password = ""; }
        });
    }

    [RelayCommand]
    private async Task SignOut()
    {
        _upgradeWatch?.Cancel();
        await Busy(async () =>
        {
            await License.LogoutAsync();
            // After logout, the device list, billing and subscription flags and cloud data are
            // cleared so no details of the previous account stay on screen.
            Devices.Clear();
            BillingText = null; LifetimeText = null; CanManageBilling = false; CanSubscribe = false; ShowPaymentChoice = false;
            ClearCloud();
            Message(Loc.T("Déconnecté. Les fonctions du pack Free restent disponibles avec un compte."), false);
            await LoadAccountExtrasAsync();
        });
    }

    [RelayCommand]
    private async Task RefreshLicense()
    {
        await Busy(async () =>
        {
            await License.RefreshAsync();
            await LoadAccountExtrasAsync();
            var err = License.Client?.LastError;
            // A client error takes precedence and is flagged as an error. Otherwise the state is
            // described, as NotActivated when there is no client.
            Message(err ?? AppLicense.Describe(License.Client?.State ?? LicenseState.NotActivated), err is not null);
        });
    }

    [RelayCommand]
    private async Task RemoveDevice(DeviceInfo? d)
    {
        if (d is null || License.Transport is null) return;
        // Only the "primary" answer continues; Cancel or any other answer leaves the device in
        // place.
        var choice = await Ask(Loc.T("Retirer cet appareil ?"), Loc.T("« {0} » ne pourra plus utiliser votre licence tant qu'il n'est pas réactivé.", d.Name), Loc.T("Les retraits sont limités à 3 par mois."), Loc.T("Retirer"), "", Loc.T("Annuler"));
        if (choice != "primary") return;
        await Busy(async () =>
        {
            // Denial and transport failures are reported as messages. Execution then continues, so
            // the refresh below runs after a success or a handled failure.
            try { await License.Transport.RemoveDeviceAsync(d.Id); Message(Loc.T("Appareil retiré."), false); }
            catch (LicenseDeniedException ex) { Message(ex.Message, true); }
            catch (TransportUnavailableException) { Message(Loc.T("Serveur de licences injoignable."), true); }
            // Reloads licence and extras so the device list reflects the removal.
            await License.RefreshAsync();
            await LoadAccountExtrasAsync();
        });
    }

    #endregion

    #region Cloud

    private CloudSummary? _cloud;               // dernière réponse du catalogue
    private CancellationTokenSource? _cloudTransferCts;
    private CancellationTokenSource? _cloudWatch;

    #endregion

    #region Projets : session, onglets, dossier

    private bool _restartNow;

    private const string AppFileName = "SolbeZa";
    private const string MarkerName = "en-cours.txt";
    private static string? _documentsFolder;
    /// <summary>
    /// One folder per running process, named after its process id, so two instances open at the
    /// same time write to different session folders.
    /// </summary>
    private static readonly string SessionFolder = Path.Combine(SessionsFolder, "session-" + Environment.ProcessId);

    private List<(MainViewModel doc, (object, object, bool) token)>? _savedMark;

    private string? _recoveredSource;
    private bool _saving;
    private bool _thumbnailBroken;

    private DispatcherTimer? _autosaveTimer;
    private bool _autosaveAgain;     // une modif est survenue pendant une sauvegarde
    private bool _sessionEnded;
    private byte[]? _recoveryThumb;

    /// <summary>Délai de première vérification (laisse le démarrage tranquille).</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    /// <summary>Vérification périodique (application ouverte longtemps).</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Three-day delay used when the user chooses to be reminded later.
    /// </summary>
    private static readonly TimeSpan RemindLaterDelay = TimeSpan.FromDays(3);

    #endregion

    #region Mise à jour

    private bool _installNow;
    private DispatcherTimer? _updateTimer;
    private bool _updatesStarted;

    #endregion
}
