/*
 * Handles the shell's tabs of casting projects and its cloud storage panel. The constructor
 * creates the first tab, and Add gives every tab a back reference to the shell and subscribes to
 * its StateChanged event. On the cloud side, LoadCloudAsync fetches a summary through
 * License.Cloud, and ApplyCloud turns that summary into the panel's texts and file list. The
 * cached summary in _cloud then drives the quota pre-check and the name-clash prompt. Every upload
 * and download goes through Transfer, which holds CloudBusy and the current cancellation source,
 * so only one transfer runs at a time, and it reloads the summary afterwards unless told not to.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.App.Licensing;
using JalneLor.Licensing.Core;
using JalneLor.Licensing.Client;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JalneLor.App.ViewModels;

/// <summary>Application shell: one tab per casting project plus global actions.</summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The first tab is added with no predecessor, so it lands at the end of the empty list.
    /// _active is then set directly, and IsActiveTab is set by hand, before the saved state is
    /// marked and the status and license are initialised.
    /// </summary>
    public ShellViewModel()
    {
        var first = new MainViewModel();
        Add(first, null);
        _active = first;
        first.IsActiveTab = true;
        MarkSaved();
        RefreshStatus();
        InitLicense();
    }

    public ObservableCollection<MainViewModel> Documents { get; } = new();

    /// <summary>Interface languages (newly added translations appear automatically).</summary>
    public IReadOnlyList<LanguageChoice> Languages { get; } =
        Loc.Supported.Select(code => new LanguageChoice(code, Loc.Names[code])).ToList();

    /// <summary>
    /// Starts from whatever language Loc currently has selected.
    /// </summary>
    string _uiLanguage = Loc.Lang;

    /// <summary>
    /// True only while at least two tabs are open; CloseTab applies the same rule before closing
    /// anything.
    /// </summary>
    public bool CanClose => Documents.Count > 1;

    /// <summary>
    /// The insert position is the end of the list when after is null, otherwise the slot right
    /// after it. With three tabs and after at index 1, the new tab goes to index 2. If after is not
    /// in the list, IndexOf gives -1, so the tab goes to index 0. CanClose is raised here because
    /// the tab count has just changed.
    /// </summary>
    void Add(MainViewModel d, MainViewModel? after)
    {
        d.Shell = this;
        d.OnLicenseChanged();
        var index = after is null ? Documents.Count : Documents.IndexOf(after) + 1;
        Documents.Insert(Math.Clamp(index, 0, Documents.Count), d);
        d.StateChanged += OnDocumentChanged;
        OnPropertyChanged(nameof(CanClose));
        OnDocumentChanged();
    }

    /// <summary>
    /// The alloy is set on the new tab before Add runs. When activate is false, the currently
    /// active tab stays in front.
    /// </summary>
    public MainViewModel Open(CastingProject p, Alloy alloy, MainViewModel? after, bool activate)
    {
        var d = new MainViewModel(p) { SelectedAlloy = alloy };
        Add(d, after);
        if (activate) Active = d;
        return d;
    }

    [RelayCommand]
    void Activate(MainViewModel? d)
    {
        // Switching tabs is ignored while the active tab reports IsBusy.
        if (d is not null && !Active.IsBusy) Active = d;
    }

    [RelayCommand]
    void CloseTab(MainViewModel? d)
    {
        // Does nothing for a null tab, the last remaining tab or a busy tab. The tab is closed
        // only when the user confirms with OK.
        if (d is null || Documents.Count < 2 || d.IsBusy) return;
        if (MessageBox.Show(
                Loc.T("Fermer l'onglet « {0} » ?\n\nSes réglages (évidage, nids, sertis, coupes, tiges) seront perdus. Les STL déjà exportés restent.", d.ModelName),
                AppFileName, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            Close(d);
    }

    // ---------------------------------------------------------------- projects manager
    public ObservableCollection<ProjectItem> Projects { get; } = new();
    [ObservableProperty] string _projectsCloseText = Loc.T("Fermer");
    HashSet<string> _newlyRecovered = new(StringComparer.OrdinalIgnoreCase);
    Task _autosaveTask = Task.CompletedTask;
    DateTime _lastAutosave = DateTime.MinValue;
    DateTime _recoveryThumbAt = DateTime.MinValue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateStateText))]
    string _updateLastResult = "";
    public ObservableCollection<ReleaseNoteLine> UpdateNotes { get; } = new();

    // ------------------------------------------------------------- cloud storage
    [ObservableProperty] string _cloudMessage = "";
    public ObservableCollection<CloudRow> CloudFiles { get; } = new();
    public ObservableCollection<OfferLine> CloudOffers { get; } = new();

    /// <summary>
    /// Has three outcomes: no cloud client configured, not signed in, or a signed-in summary fetch.
    /// Offers still load when signed out, with a null summary. A disabled cloud returns from inside
    /// the try, so the offers load below is skipped, while finally still clears CloudLoading. A 401
    /// from the server also triggers the license refresh.
    /// </summary>
    async Task LoadCloudAsync()
    {
        if (License.Cloud is null || License.Transport is null)
        {
            CloudAvailable = false;
            CloudSay(Loc.T("Le stockage cloud n'est pas disponible dans cette version (serveur de licences non configuré)."), true);
            return;
        }
        if (!IsSignedIn)
        {
            ClearCloud();
            CloudSay(SignInFirst, true);
            await LoadCloudOffersAsync(null);
            return;
        }
        CloudLoading = true;
        try
        {
            ApplyCloud(await License.Cloud.GetSummaryAsync());
            // ApplyCloud has just assigned _cloud, so it is non-null here.
            if (!_cloud!.Enabled)
            {
                CloudSay(_cloud.Unavailable ?? Loc.T("Le stockage cloud est momentanément indisponible."), true);
                return;
            }
            // a previous "sign in" preamble must not outlive the session
            if (CloudMessageIsError
                && (CloudMessage == SignInFirst
                    || CloudMessage == ClientText.Translate("Connectez-vous à votre compte.")))
                CloudSay("", false);
        }
        catch (CloudException e) { CloudSay(e.Message, true); if (e.Status == 401) OnLicenseChanged(); }
        finally { CloudLoading = false; }
        await LoadCloudOffersAsync(_cloud);
    }

    void ApplyCloud(CloudSummary s)
    {
        _cloud = s;
        CloudAvailable = s.Enabled;
        CloudCanUpload = s.Enabled && s.CanUpload;
        // Used space over quota, capped at 1. For example, 9 GB used of 10 gives 0.9, which sets
        // CloudUsageHigh. 12 GB used of 10 is held at 1.0. A zero quota gives 0.
        CloudUsage = s.QuotaBytes > 0 ? Math.Min(1.0, (double)s.UsedBytes / s.QuotaBytes) : 0;
        CloudUsageHigh = CloudUsage >= 0.9;
        CloudUsageText = s.QuotaBytes > 0
            ? Loc.T("{0} utilisés sur {1}", Size(s.UsedBytes), Size(s.QuotaBytes))
            : s.UsedBytes > 0
                ? Loc.T("{0} sauvegardés, sans option active", Size(s.UsedBytes))
                : Loc.T("Aucune option de stockage active");
        CloudCountsText = Loc.T("{0} projet{1} · {2} fichier{3} STL", s.Projects, Loc.Pl(s.Projects), s.StlFiles, Loc.Pl(s.StlFiles));
        // With no plans, the text depends on whether files still exist. Otherwise the plan names
        // are joined, each followed by its expiry date when one is set.
        CloudPlanText = s.Plans.Count == 0
            ? s.Files.Count > 0
                ? Loc.T("Sans option active, vos fichiers restent consultables, téléchargeables et supprimables ; l'envoi reprend avec une option.")
                : Loc.T("Souscrivez une option ci-dessous pour sauvegarder vos projets et STL et les retrouver sur n'importe quel ordinateur.")
            : string.Join(" · ", s.Plans.Select(p => p.Name + (p.ExpiresUnix is { } until ? Loc.T(" (jusqu'au {0})", Date(until)) : "")));

        // The list is rebuilt from scratch on every summary, so rows never hold stale entries.
        CloudFiles.Clear();
        foreach (var f in s.Files) CloudFiles.Add(new CloudRow(f));
        CloudEmpty = s.Files.Count == 0;
        UpdateCloudAccountText();
    }

    void ClearCloud()
    {
        // Cancels _cloudWatch if one exists, then resets every cloud field that ApplyCloud sets
        // and clears the message.
        _cloudWatch?.Cancel();
        _cloud = null; CloudFiles.Clear(); CloudOffers.Clear();
        CloudEmpty = false; CloudAvailable = false; CloudCanUpload = false;
        CloudUsage = 0; CloudUsageText = ""; CloudCountsText = ""; CloudPlanText = ""; CloudAccountText = null;
        CloudSay("", false);
    }

    /// <summary>
    /// Yields null with no summary, the usage figures when a quota exists, a notice that files are
    /// still reachable when there is no plan, and otherwise a prompt to subscribe.
    /// </summary>
    void UpdateCloudAccountText() => CloudAccountText = _cloud is null ? null
        : _cloud.QuotaBytes > 0 ? Loc.T("{0} utilisés sur {1} · {2}", Size(_cloud.UsedBytes), Size(_cloud.QuotaBytes), CloudCountsText)
        : _cloud.Files.Count > 0 ? Loc.T("Aucune option active · {0} toujours accessibles", CloudCountsText)
        : Loc.T("Aucune option active : sauvegardez vos projets et STL à partir de 10 € par mois.");

    [RelayCommand]
    async Task UploadCurrentProject()
    {
        // The check passes if any tab holds a model, not only the active one. An unsaved or dirty
        // project is saved first, and a failed or cancelled save stops the upload.
        if (!Documents.Any(d => d.HasModel))
        {
            CloudSay(Loc.T("Aucun projet ouvert : ouvrez un STL ou un projet, puis envoyez-le."), true);
            return;
        }
        if (ProjectPath is null || IsDirty)
        {
            if (!await SaveAsync()) return;
        }
        var path = ProjectPath!;
        var name = Path.GetFileName(path);
        // The clash prompt only looks at project entries; the saved file's length is what drives
        // the progress bar.
        if (!await ConfirmReplace([("project", name)])) return;
        await Transfer(Loc.T("Envoi du projet « {0} »", name), async (progress, ct) =>
        {
            await License.Cloud!.UploadFileAsync("project", path, name, progress, ct);
            return Loc.T("Projet « {0} » sauvegardé dans le cloud.", name);
        }, new FileInfo(path).Length);
    }

    [RelayCommand]
    async Task UploadStl()
    {
        // Returns quietly when the dialog is cancelled or no file is selected.
        var dialog = new OpenFileDialog { Filter = Loc.T("Modèles STL (*.stl)|*.stl"), Title = Loc.T("Envoyer des STL dans le cloud"), Multiselect = true };
        if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0) return;
        var files = dialog.FileNames.Select(f => new FileInfo(f)).ToList();
        var total = files.Sum(f => f.Length);
        // Runs only when a positive quota is known, and is skipped when any selected name matches
        // an existing cloud file. For example, 9.5 GB used of 10 plus a 1 GB batch is refused, and
        // the message shows 0.5 GB free.
        if (_cloud is { QuotaBytes: > 0 } cs && cs.UsedBytes + total > cs.QuotaBytes
            // replacing an existing file only needs the size difference, and a
            // rejected upload would throw after the whole batch had been sent
            && !_cloud.Files.Any(x => files.Any(f => string.Equals(f.Name, x.Name, StringComparison.OrdinalIgnoreCase))))
        {
            CloudSay(Loc.T("Pas assez de place : {0} à envoyer, {1} libres. ", Size(total), Size(Math.Max(0, cs.QuotaBytes - cs.UsedBytes)))
                + Loc.T("Supprimez des fichiers ou passez à une option plus grande."), true);
            return;
        }
        if (!await ConfirmReplace(files.Select(f => ("stl", f.Name)))) return;
        // Files are sent one at a time, and each Transfer reloads the summary. The loop stops at
        // the first upload that fails or is cancelled, so the running count in the message is i +
        // 1 files.
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            if (!await Transfer(files.Count > 1 ? Loc.T("Envoi {0} sur {1} : {2}", i + 1, files.Count, f.Name) : Loc.T("Envoi : {0}", f.Name),
                async (progress, ct) =>
                {
                    await License.Cloud!.UploadFileAsync("stl", f.FullName, f.Name, progress, ct);
                    return files.Count == 1
                        ? Loc.T("« {0} » sauvegardé dans le cloud.", f.Name)
                        : Loc.T("{0} fichier{1} STL sur {2} sauvegardé{3}.", i + 1, i > 0 ? "s" : "", files.Count, i > 0 ? "s" : "");
                }, f.Length)) break;
        }
    }

    /// <summary>Same name as an existing cloud file: ask before replacing it.</summary>
    async Task<bool> ConfirmReplace(IEnumerable<(string Category, string Name)> sending)
    {
        // Matches both kind and name, ignoring case, against the last loaded summary. With no
        // summary, every lookup is null and is filtered out, so there is no clash. The method
        // returns true only when Ask answers "primary".
        var clash = sending.Select(s => _cloud?.Files.FirstOrDefault(x => x.Kind == s.Category && string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase))).OfType<CloudFileInfo>().ToList();
        if (clash.Count == 0) return true;
        var what = clash.Count == 1
            ? Loc.T("« {0} » existe déjà dans votre cloud (envoyé le {1}).", clash[0].Name, Date(clash[0].UpdatedUnix))
            : Loc.T("{0} fichiers portent déjà ces noms dans votre cloud.", clash.Count);
        return await Ask(Loc.T("Remplacer dans le cloud ?"), $"{what}{Loc.T(" La version du cloud sera remplacée par celle de cet ordinateur.")}", "",
            Loc.T("Remplacer"), "", Loc.T("Annuler")) == "primary";
    }

    [RelayCommand]
    async Task OpenCloudFile(CloudRow? row)
    {
        // Opening an STL while the active tab already has a model opens a new tab. That is checked
        // against the pack's project.max limit, counted over tabs that hold models, and hitting
        // the limit closes the cloud panel before the gate dialog is shown.
        if (row is null || License.Cloud is null || CloudBusy) return;
        if (!row.IsProject && Active.HasModel)
        {
            var cap = License.Cap("project.max", Documents.Count(x => x.HasModel));
            if (!cap.Allowed)
            {
                CloudOpen = false;
                await Gate(cap with { Reason = Loc.T("Nombre de projets ouverts en même temps atteint pour votre pack. Fermez un onglet ou passez au pack Full.") }, Loc.T("Limite de votre pack"));
                return;
            }
        }
        if (!row.IsProject && !Active.CanImportStl()) return;
        // the cloud is the source of truth: the local copy is a cache
        var local = Path.Combine(CloudFolder, SafeFileName(row.Name));
        var download = true;
        if (File.Exists(local))
        {
            // A local copy whose lowercase hex SHA-256 equals the cloud file's hash is opened
            // without downloading.
            if (await Task.Run(() => Sha256(local)) == row.File.Sha256)
                download = false;
            else
            {
                var choice = await Ask(Loc.T("Une copie locale existe déjà"),
                    Loc.T("« {0} » a déjà été ouvert sur cet ordinateur, et la copie locale diffère de celle du cloud.", row.Name),
                    Loc.T("Copie locale : {0}", local),
                    Loc.T("Prendre la version du cloud"), Loc.T("Ouvrir la copie locale"), Loc.T("Annuler"));
                // "primary" takes the cloud version, the second choice opens the local copy as it
                // is, and cancel aborts.
                if (choice == "cancel") return;
                download = choice == "primary";
            }
        }
        if (download)
        {
            // The cache folder is created before the download writes into it. A failed or
            // cancelled Transfer stops here, before the panel is closed.
            Directory.CreateDirectory(CloudFolder);
            if (!await Transfer(Loc.T("Téléchargement de « {0} »", row.Name),
                async (progress, ct) =>
                {
                    await License.Cloud!.DownloadToFileAsync(row.File, local, progress, ct);
                    return "";
                }, row.File.Size)) return;
        }
        // The panel is closed before opening and reopened only if the open fails.
        CloudOpen = false;
        var opened = row.IsProject
            ? await OpenProjectAsync(local, false)
            : await OpenStlAsync(local);
        if (!opened) CloudOpen = true;
        else if (row.IsProject)
            Active.ShowToast(Loc.T("Projet ouvert depuis le cloud. Après vos modifications : Enregistrer, puis « Envoyer le projet en cours » dans Mon cloud."), 7000);
    }

    async Task<bool> OpenStlAsync(string path)
    {
        // An empty active tab takes the STL directly. Otherwise a new tab is appended and
        // activated, and it is closed again if loading fails.
        if (!Active.HasModel) return await Active.LoadStl(path);
        var d = Open(new CastingProject(), Active.SelectedAlloy, null, true);
        if (await d.LoadStl(path)) return true;
        Close(d);
        return false;
    }

    [RelayCommand]
    async Task DownloadCloudFile(CloudRow? row)
    {
        if (row is null || License.Cloud is null || CloudBusy) return;
        // A project is offered its own extension in the filter, while an STL always gets the .stl
        // filter.
        var ext = Path.GetExtension(row.Name);
        var dialog = new SaveFileDialog
        {
            FileName = SafeFileName(row.Name),
            Title = Loc.T("Télécharger depuis le cloud"),
            Filter = row.IsProject ? Loc.T("Projet RaptorFab3d (*{0})|*{1}", ext, ext) : Loc.T("Modèle STL (*.stl)|*.stl"),
            InitialDirectory = row.IsProject ? ProjectsFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // The projects folder is created before the dialog so that its initial directory exists.
        if (row.IsProject) Directory.CreateDirectory(ProjectsFolder);
        if (dialog.ShowDialog() != true) return;
        var target = dialog.FileName;
        // The reload is turned off because a download does not change what is stored in the cloud.
        await Transfer(Loc.T("Téléchargement de « {0} »", row.Name), async (progress, ct) =>
        {
            await License.Cloud!.DownloadToFileAsync(row.File, target, progress, ct);
            return Loc.T("« {0} » téléchargé dans {1}.", row.Name, Path.GetDirectoryName(target));
        }, row.File.Size, false);
    }

    [RelayCommand]
    async Task DeleteCloudFile(CloudRow? row)
    {
        if (row is null || License.Cloud is null || CloudBusy) return;
        if (await Ask(row.IsProject ? Loc.T("Supprimer ce projet du cloud ?") : Loc.T("Supprimer ce STL du cloud ?"),
            Loc.T("« {0} » ({1}) sera retiré de votre cloud et la place libérée tout de suite.", row.Name, Size(row.File.Size)),
            Loc.T("Les copies présentes sur vos ordinateurs ne sont pas touchées."), Loc.T("Supprimer"), "", Loc.T("Annuler")) != "primary") return;
        // CloudBusy blocks other cloud commands during the delete. The success message is set
        // after the reload so LoadCloudAsync cannot clear it.
        CloudBusy = true;
        try
        {
            await License.Cloud!.DeleteAsync(row.File.Id);
            await LoadCloudAsync();
            CloudSay(Loc.T("« {0} » supprimé du cloud.", row.Name), false);
        }
        catch (CloudException e) { CloudSay(e.Message, true); }
        finally { CloudBusy = false; }
    }

    /// <summary>
    /// Does nothing when no transfer is running, because the source is null then.
    /// </summary>
    [RelayCommand] void CancelCloudTransfer() => _cloudTransferCts?.Cancel();

    [RelayCommand]
    async Task ManageCloudSubscription()
    {
        // The returned portal address must pass IsHttps before it is opened in the browser.
        if (License.Transport is null || CloudBusy) return;
        CloudBusy = true;
        try
        {
            var url = await License.Transport.OpenBillingPortalAsync();
            if (!IsHttps(url)) { CloudSay(Loc.T("Adresse du portail inattendue : opération annulée."), true); return; }
            AppUpdates.OpenInBrowser(url);
            CloudSay(Loc.T("Gestion de l'abonnement ouverte dans votre navigateur. Les changements apparaissent ici après « Actualiser »."), false);
        }
        catch (LicenseDeniedException e) { CloudSay(e.Message, true); }
        catch (TransportUnavailableException) { CloudSay(Loc.T("Serveur de licences injoignable : vérifiez la connexion Internet."), true); }
        finally { CloudBusy = false; }
    }

    /// <summary>Runs a transfer with progress, cancellation, and a final cloud refresh.</summary>
    async Task<bool> Transfer(string label, Func<IProgress<long>, CancellationToken, Task<string>> work, long size, bool reload = true)
    {
        // A second transfer started while one runs returns false at once. The new source is stored
        // in _cloudTransferCts so CancelCloudTransfer can reach it.
        if (CloudBusy) return false;
        CloudBusy = true;
        var cts = _cloudTransferCts = new CancellationTokenSource();
        CloudTransfer = 0;
        CloudTransferText = label;
        // Progress<T> posts back to the context that created it, so the bound properties update
        // there. For example, 50 MB of 200 MB gives 0.25, and a size of 0 keeps the bar at 0.
        var progress = new Progress<long>(n =>
        {
            CloudTransfer = size > 0 ? Math.Min(1.0, (double)n / size) : 0;
            CloudTransferText = Loc.T("{0} · {1} sur {2}", label, Size(n), Size(size));
        });
        // ok becomes true only when the work finishes. Cancellation and the caught errors become
        // panel messages instead, and a 401 also refreshes the license state.
        var ok = false;
        try
        {
            var message = await work(progress, cts.Token);
            if (message.Length > 0) CloudSay(message, false);
            ok = true;
        }
        catch (OperationCanceledException) { CloudSay(Loc.T("Transfert annulé : rien n'a été modifié."), false); }
        catch (CloudException e) { CloudSay(e.Message, true); if (e.Status == 401) OnLicenseChanged(); }
        catch (IOException e) { CloudSay(Loc.T("Fichier illisible ou inaccessible : ") + e.Message, true); }
        catch (UnauthorizedAccessException e) { CloudSay(Loc.T("Accès refusé : ") + e.Message, true); }
        finally
        {
            // Transfer state is cleared before the reload, so LoadCloudAsync runs with CloudBusy
            // already false.
            CloudTransferText = null;
            _cloudTransferCts = null;
            cts.Dispose();
            CloudBusy = false;
        }
        // reload the cloud (which resets the transfer area) and bring the message back
        if (reload)
        {
            // LoadCloudAsync can overwrite or clear the message, so the transfer's outcome is
            // saved and then restored, replacing anything the reload said.
            var message = CloudMessage;
            var error = CloudMessageIsError;
            await LoadCloudAsync();
            CloudSay(message, error);
        }
        return ok;
    }

    /// <summary>
    /// Always sets text and error flag together; an empty text with false clears the message area.
    /// </summary>
    void CloudSay(string text, bool error)
    {
        CloudMessage = text;
        CloudMessageIsError = error;
    }

    static string SafeFileName(string name)
    {
        // Replaces each character the platform rejects in file names with an underscore. For
        // example, "a:b.stl" becomes "a_b.stl" on Windows.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes the file as a stream and returns lowercase hex, which is the form compared with
        // the cloud file's hash.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    // ---------------------------------------------------------------- account window

    [ObservableProperty] string _accountEmailInput = "";
    [ObservableProperty] string _accountMessage = "";
    public ObservableCollection<UsageLine> Usage { get; } = new();
    public ObservableCollection<DeviceInfo> Devices { get; } = new();
    public ObservableCollection<OfferLine> Offers { get; } = new();
    [ObservableProperty] string _offersHint = Loc.T("Tarifs lus sur le serveur de licences.");
    /// <summary>
    /// Starts as "stripe".
    /// </summary>
    [ObservableProperty] string _paymentMethod = "stripe";

}
