using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using JalneLor.App.Licensing;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JalneLor.App.ViewModels;

/// <summary>
/// Les onglets du projet : un document par onglet. On en voit un seul à la fois, mais tous les
/// calculs peuvent tourner en même temps. Les contrôles gardent leur contexte en changeant
/// d'onglet (visibilité, pas changement de modèle d'affichage).
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Recovery is needed only with at least one model, unsaved changes, and at least one document
    /// not exported.
    /// </summary>
    private bool NeedsRecovery() =>
        Documents.Any(d => d.HasModel) && IsDirty && !Documents.All(d => d.IsExported);

    /// <summary>
    /// À l'arrêt normal, l'instance repart de zéro : à l'arrêt brutal, le fichier laissé en
    /// place est récupéré au démarrage suivant.
    /// </summary>
    public void AutosaveNow()
    {
        try
        {
            _autosaveTimer?.Stop();
            // The timer is stopped first, so no new pass starts while this final write runs.
            try { _autosaveTask.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { }     // une passe déjà partie va seulement finir
            if (!NeedsRecovery()) { EndSession(); return; }

            var project = ProjectFile.Prepare(Capture(_recoveryThumb, true), true);
            var store = new FolderStore(SessionFolder);
            WriteMarker();                                     // projet vu en cours : s'il s'arrête brutalement, on le récupère
            ProjectFile.Write(project, store);
            // Files that the project no longer names are removed, but the marker is kept so the
            // folder still points to this process.
            store.Prune(project.Names, MarkerName);
            // Setting this makes any later AutosaveAsync return at once, so it cannot overwrite or
            // clear the folder just written.
            _sessionEnded = true;
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>
    /// PID + heure exacte du processus : un numéro de processus peut être réutilisé, l'heure
    /// de démarrage prouve que c'est bien le même.
    /// </summary>
    private static void WriteMarker()
    {
        Directory.CreateDirectory(SessionFolder);
        var marker = Path.Combine(SessionFolder, MarkerName);
        // The marker is written only once per folder, so the PID and start time of the first pass
        // stay in it for later passes.
        if (File.Exists(marker)) return;
        using var process = Process.GetCurrentProcess();
        // Two lines, PID then start time in UTC round-trip format, which is the exact layout
        // IsAlive reads back with the invariant culture.
        File.WriteAllText(marker,
            $"{System.Environment.ProcessId}\n{process.StartTime.ToUniversalTime():o}\n");
    }

    private static void ClearSessionContent()
    {
        try { if (Directory.Exists(SessionFolder)) Directory.Delete(SessionFolder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void EndSession()
    {
        _sessionEnded = true;
        _autosaveTimer?.Stop();
        // Wait throws when the last pass faulted. That is ignored here so the folder is still
        // deleted.
        try { _autosaveTask.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { }  // une écriture déjà partie a son sort, on continue
        ClearSessionContent();
    }

    public async Task StartAsync(string[] args)
    {
        try { _newlyRecovered = await Task.Run(RecoverDeadSessions); }
        catch (Exception ex) { App.Log(ex); }
        MarkSaved();
        RefreshStatus();

        // Only the first existing .tomc argument is opened, and the project list is then not
        // shown, even when projects were just recovered.
        var arg = args.FirstOrDefault(a => a.EndsWith(ProjectFile.Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        if (arg != null) { await OpenProjectAsync(arg, false); return; }

        var any = _newlyRecovered.Count > 0;
        // The disk is scanned only when nothing was just recovered.
        if (!any)
            any = await Task.Run(HasAnyProject);                                  // des fichiers, pas des entrées
        if (any) ShowProjects(startup: true);
    }

    /// <summary>
    /// Des fichiers, pas des entrées : une récente remplacée ne vaut rien.
    /// </summary>
    private static bool HasAnyProject()
    {
        bool In(string folder) => Directory.Exists(folder)
            && Directory.EnumerateFiles(folder, "*.tomc").Any();
        // Recent entries whose file no longer exists do not count.
        return In(ProjectsFolder) || In(RecoveredFolder)
            || ReadRecents().Any(File.Exists);
    }

    /// <summary>
    /// Un marqueur sans processus derrière : le logiciel s'est arrêté brutalement, l'état
    /// est sur le disque. On le range dans un projet récupéré puis on libère l'état
    /// temporaire – ce nettoyage-là ne perd plus rien.
    ///
    /// La session du processus courant n'est jamais récupérée : elle est reconnue à son dossier.
    /// </summary>
    private static HashSet<string> RecoverDeadSessions()
    {
        // The set holds full paths and ignores case, as Windows paths do.
        var recovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(SessionsFolder)) return recovered;
        // Each folder is handled on its own: if Pack fails, the exception skips the Delete, so
        // that folder stays on disk and is tried again at the next start.
        foreach (var dir in Directory.GetDirectories(SessionsFolder, "session-*"))
            if (!IsAlive(dir))
                try
                {
                    var store = new FolderStore(dir);
                    // A folder without projet.json holds nothing to archive and is simply deleted.
                    if (store.Has(ProjectFile.ManifestName))
                    {
                        var name = Loc.T("projet");
                        var date = Directory.GetLastWriteTime(dir);
                        // If the summary cannot be read, the archive keeps the generic name and
                        // the folder's last write time.
                        try
                        {
                            var (titre, quand) = ReadSessionSummary(store);
                            if (titre.Length > 0) name = titre;
                            if (quand != DateTimeOffset.MinValue) date = quand.LocalDateTime;
                        }
                        catch (Exception) { }
                        var archive = Path.Combine(RecoveredFolder,
                            $"{name}_{AppFileName}_{date:yyyyMMdd-HHmmss}_récupéré.tomc");
                        ProjectFile.Pack(store, archive);
                        recovered.Add(Path.GetFullPath(archive));
                    }
                    Directory.Delete(dir, true);
                }
                catch (Exception ex) { App.Log(ex); }
        return recovered;
    }

    /// <summary>
    /// Nom et date du projet enregistré dans la session : le nom sert à nommer le fichier
    /// récupéré, la date à le dater de la dernière modification et pas du moment où le
    /// logiciel le retrouve.
    /// </summary>
    private static (string name, DateTimeOffset saved) ReadSessionSummary(FolderStore store)
    {
        using var stream = store.Read(ProjectFile.ManifestName);
        var json = System.Text.Json.Nodes.JsonNode.Parse(stream)!;
        var name = (string?)json["name"] ?? "";
        // The name becomes part of a file path, so each invalid character turns into '_': "A/B"
        // gives "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // A failed parse leaves saved at DateTimeOffset.MinValue, which the caller treats as "no
        // date".
        DateTimeOffset.TryParse((string?)json["savedAt"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var saved);
        return (name, saved);
    }

    /// <summary>
    /// Processus vivant ET bien le même : le numéro de processus peut avoir été repris par
    /// un autre logiciel, l'heure de démarrage le prouve. Si la vérification échoue – fichier
    /// ou processus inaccessible –, on range le projet plutôt que de le détruire.
    /// </summary>
    private static bool IsAlive(string dir)
    {
        // The folder of this very process always counts as alive, so startup never archives or
        // deletes the session it is about to write into. Paths are compared normalised, without
        // trailing separators and ignoring case.
        if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'),
            Path.GetFullPath(SessionFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            var marker = Path.Combine(dir, MarkerName);
            if (!File.Exists(marker)) return false;
            var lines = File.ReadAllLines(marker);
            if (lines.Length < 2 || !int.TryParse(lines[0], out var pid)) return false;
            if (!DateTimeOffset.TryParse(lines[1], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var started)) return false;
            // GetProcessById throws when no process has this number, and the catch below turns
            // that into "not alive", so the folder gets archived.
            using var candidate = Process.GetProcessById(pid);
            using var self = Process.GetCurrentProcess();
            // A different program name means the number was reused by another program, so the
            // marked session is dead.
            if (!string.Equals(candidate.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase))
                return false;
            // Start times closer than 2 seconds count as the same process: a marker written with
            // 10:00:00.3 and a candidate started at 10:00:01.9 differ by 1.6 s and match, while a
            // 2.0 s gap does not.
            return Math.Abs((candidate.StartTime.ToUniversalTime() - started.UtcDateTime).TotalSeconds) < 2;
        }
        catch (Exception) { return false; }                  // administrateur ou session distante : on ne détruit pas un projet par doute
    }

    /// <summary>
    /// IOException et UnauthorizedAccess ne dérivent pas l'un de l'autre : les deux sont
    /// journalisées sans interrompre l'appelant.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(ex); }
    }

    /// <summary>
    /// Autosave différée : un projet – même léger – pèse des dizaines de Mo une fois les
    /// calculs faits, et se l'imposer à chaque action gelait l'interface. Les actions se
    /// groupent et l'écriture se fait en tâche de fond.
    /// </summary>
    private async Task AutosaveAsync()
    {
        _autosaveTimer?.Stop();
        if (_sessionEnded) return;
        // Only one pass runs at a time. A request made during a pass sets the flag, and the pass
        // is scheduled again once the current one ends.
        if (!_autosaveTask.IsCompleted) { _autosaveAgain = true; return; }     // une passe à la fois : la suivante repart après
        // At most one pass starts every 6 seconds. A request 4 s after the last start is postponed
        // rather than dropped.
        if (DateTime.Now - _lastAutosave < TimeSpan.FromSeconds(6)) { ScheduleAutosave(); return; }
        // The gap is counted from the start of a pass, not from its end.
        _lastAutosave = DateTime.Now;
        try
        {
            // With nothing worth recovering, the session folder is removed, so a crash from this
            // point leaves nothing to recover.
            if (!NeedsRecovery())
                _autosaveTask = Task.Run(ClearSessionContent);
            else
            {
                // A new shot is taken only when the recovery thumbnail is more than 90 s old.
                // TakeShot runs here, before the background work, and its result is rendered
                // there.
                Func<byte[]>? shot = DateTime.Now - _recoveryThumbAt > TimeSpan.FromSeconds(90) ? TakeShot() : null;
                // Capture and Prepare run before the background task, so the work below only
                // receives the prepared project.
                var prepared = ProjectFile.Prepare(Capture(_recoveryThumb, true), true);
                var store = new FolderStore(SessionFolder);
                byte[]? fresh = null;
                _autosaveTask = Work.Run(() =>
                {
                    fresh = Render(shot);
                    var project = prepared.WithThumbnail(fresh);
                    WriteMarker();
                    ProjectFile.Write(project, store);
                    store.Prune(project.Names, MarkerName);
                });
                await _autosaveTask;
                // If the write threw, the await above skips this, and the stored thumbnail and its
                // time stay as they were.
                if (fresh != null) { _recoveryThumb = fresh; _recoveryThumbAt = DateTime.Now; }
            }
            // Awaiting again also covers the branch that only clears the session folder.
            await _autosaveTask;
        }
        catch (Exception ex) { App.Log(ex); }
        // This comes after the catch, so a pass that failed still starts the postponed one.
        if (_autosaveAgain) { _autosaveAgain = false; ScheduleAutosave(); }
    }

    /// <summary>
    /// La fermeture par la croix du logiciel passe par la même question que tout le reste :
    /// jamais rien ne se perd sans avoir été prévenu.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        var go = await AskCloseAsync();
        if (!go) OnCloseCancelled();
        return go;
    }

    private async Task<bool> AskCloseAsync()
    {
        ProjectsOpen = false;
        var busy = Documents.Any(d => d.IsBusy)
            ? Loc.T("Un calcul est en cours : il sera arrêté.") : "";
        var hasWork = Documents.Any(d => d.HasModel);
        void Stop() { foreach (var d in Documents) if (d.IsBusy) d.CancelBusyCommand.Execute(null); }

        if (UpdateOnClose && _installNow)                       // « mettre à jour et redémarrer » : le geste est l'installation
        {
            var version = UpdateAvailable!.Version;
            if (IsDirty && hasWork)
            {
                if (await Ask(Loc.T("Installer la version {0} ?", version), Loc.T("Le projet « {0} » a des modifications qui ne sont pas enregistrées : il est enregistré avant l'installation.", CurrentName()),
                        busy + (busy.Length > 0 ? " " : "") + Loc.T("SolbeZa redémarre tout seul une fois la mise à jour installée."), Loc.T("Enregistrer et installer"), "", Loc.T("Annuler")) != "primary") return false;
                // Returning false here makes ConfirmCloseAsync clear _installNow, so the next
                // close asks normally again.
                if (!await SaveAsync()) return false;            // un enregistrement raté reste une raison d'attendre
            }
            else if (busy.Length > 0 && await Ask(Loc.T("Installer la version {0} ?", version),
                busy, Loc.T("SolbeZa redémarre tout seul une fois la mise à jour installée."),
                Loc.T("Arrêter le calcul et installer"), "", Loc.T("Annuler")) != "primary") return false;
            Stop();
            EndSession();
            return true;
        }

        // A scheduled install is added to the close question so it is never silent.
        if (UpdateOnClose) busy = busy + (busy.Length > 0 ? " " : "")
            + Loc.T("La version {0} sera installée après la fermeture.", UpdateAvailable!.Version);

        if (IsDirty && hasWork)
        {
            var r = await Ask(Loc.T("Fermer SolbeZa ?"), Loc.T("Le projet « {0} » a des modifications qui ne sont pas enregistrées.", CurrentName()), busy,
                Loc.T("Enregistrer et fermer"), Loc.T("Fermer sans enregistrer"), Loc.T("Annuler"));
            if (r == "cancel") return false;
            // "Fermer sans enregistrer" gives neither result and falls through to closing.
            if (r == "primary" && !await SaveAsync()) return false;   // échec : on reste, projet intact
        }
        else if (await Ask(Loc.T("Fermer SolbeZa ?"), ProjectPath != null ? Loc.T("Le projet « {0} » est enregistré.", CurrentName()) : Loc.T("Il n'y a rien à enregistrer."),
                    busy, Loc.T("Fermer"), "", Loc.T("Annuler")) != "primary")
            return false;

        // A normal close cancels the running calculations and then deletes the session folder, so
        // the next start finds nothing to recover.
        Stop();
        EndSession();
        return true;
    }

    private static AppUpdates Updates => AppUpdates.Current;

    /// <summary>
    /// Le shell est instancié avant la fenêtre : c'est la fenêtre qui donne son action.
    /// </summary>
    public Action? RequestClose { get; set; }

    public bool HasUpdate => UpdateAvailable is not null;

    /// <summary>false dans une version sans adresse de mise à jour : la section de la fenêtre
    /// Aide => Propos s'en va alors, elle n'indiquerait qu'une impossibilité.</summary>
    public bool UpdatesConfigured => Updates.IsConfigured;

    public string AppVersionText => Loc.T("Version {0}", Updates.CurrentVersion)
        + (Updates.Host is null ? Loc.T(" (copie hors installateur)") : "");

    public bool UpdateIsMandatory => UpdateAvailable?.Mandatory ?? false;

    public string UpdateTitle => UpdateAvailable is null ? ""
        : (UpdateAvailable.Mandatory ? Loc.T("Mise à jour obligatoire") : Loc.T("Nouvelle version disponible"))
        + " — v" + UpdateAvailable.Version;

    public string UpdateMandatoryText => UpdateAvailable?.Mandatory != true ? ""
        : Loc.T("Cette mise à jour est nécessaire : {0}. ", UpdateAvailable!.MandatoryReason ?? Loc.T("sécurité ou compatibilité avec le service"))
        + Loc.T("Vous pouvez finir votre travail : elle s'installera à la fermeture si vous préférez.");

    /// <summary>
    /// The dash appears only when both title and summary are non-empty.
    /// </summary>
    public string UpdateSummary => UpdateAvailable is null ? ""
        : (UpdateAvailable.Title.Length > 0 ? UpdateAvailable.Title + (UpdateAvailable.Summary.Length > 0 ? " — " : "") : "")
        + UpdateAvailable.Summary;

    /// <summary>
    /// Size is in bytes divided by 1,048,576. For example, 16,252,928 bytes shows as "15.5".
    /// </summary>
    public string UpdateSizeText => UpdateAvailable is null ? ""
        : Loc.T("Version installée : {0} · téléchargement : {1:0.#} Mo · votre version actuelle reste disponible en cas de problème.",
            Updates.CurrentVersion, UpdateAvailable.Size / 1_048_576d);

    public string UpdateBadge => UpdateAvailable is null ? ""
        : (InstallAtExit ? Loc.T("v{0} installée à la fermeture", UpdateAvailable.Version) : Loc.T("Mise à jour v{0}", UpdateAvailable.Version));

    /// <summary>
    /// The checks go in this order: not configured, a known offer, the last check result, and the
    /// default text.
    /// </summary>
    public string UpdateStateText =>
        !Updates.IsConfigured ? Loc.T("Mises à jour automatiques non configurées dans cette version.") :
        UpdateAvailable is not null ? (InstallAtExit
            ? Loc.T("La version {0} s'installera à la fermeture de SolbeZa.", UpdateAvailable.Version)
            : Loc.T("La version {0} est disponible.", UpdateAvailable.Version)) :
        UpdateLastResult.Length > 0 ? UpdateLastResult :
        Loc.T("Recherche automatique au démarrage puis toutes les 6 heures.");

    /// <summary>
    /// Recherche de mise à jour peu après le démarrage, puis à intervalle régulier. Ce
    /// timer-là compte le temps de FONCTIONNEMENT du logiciel, pas le temps qui passe.
    /// </summary>
    public void StartUpdates(System.Windows.Threading.Dispatcher ui)
    {
        if (_updatesStarted) return;
        _updatesStarted = true;
        // Une version qui démarre saine efface l'historique d'échecs : le compteur sert à
        // signaler les installations à recommencer, pas à accumuler des souvenirs.
        Updates.ReportHealthy();
        // ReportHealthy runs even when updates are not configured. Only the timer is skipped.
        if (!Updates.IsConfigured) return;
        _updateTimer = new System.Windows.Threading.DispatcherTimer(FirstCheckDelay,
            System.Windows.Threading.DispatcherPriority.Background, async (_, _) =>
            {
                // The first tick comes after FirstCheckDelay. From then on the timer waits
                // CheckInterval between checks.
                _updateTimer!.Interval = CheckInterval;
                await CheckForUpdatesAsync(manual: false);
            }, ui);
        _updateTimer.Start();
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // A check that starts while another runs returns at once, including a manual click.
        if (UpdateChecking) return;
        UpdateChecking = true;
        try
        {
            var result = await Updates.CheckAsync();
            UpdateLastResult = result.Status switch
            {
                UpdateStatus.UpToDate => Loc.T("SolbeZa est à jour (vérifié à {0:HH:mm}).", DateTime.Now),
                UpdateStatus.Unavailable => Loc.T("Serveur de mises à jour injoignable : nouvel essai plus tard. Rien n'est bloqué."),
                UpdateStatus.Rejected => Loc.T("Une version proposée a été refusée car sa signature ou son contenu ne correspond pas : elle n'a pas été installée."),
                UpdateStatus.NotConfigured => result.Message ?? "",
                _ => "",
            };
            if (result.Status == UpdateStatus.Rejected)          // trace diagnostique sur le poste, sans bruit pour l'opérateur
                App.Log(new InvalidOperationException("Mise à jour refusée : " + result.Message));

            if (result.Status != UpdateStatus.Available || result.Offer is null)
            {
                // Seule une réponse « à jour » efface l'offre connue : une panne ou un refus
                // laisse le badge et l'installation prévue tels quels.
                if (result.Status == UpdateStatus.UpToDate) { UpdateAvailable = null; InstallAtExit = false; }
                return;                                         // vrai négatif : l'état précédent reste affichable
            }
            // With no known offer, any offer counts as new.
            var isNewOffer = UpdateAvailable?.Id != result.Offer.Id;
            UpdateAvailable = result.Offer;
            if (isNewOffer)
            {
                // Une autre offre : la première version ne vaut plus pour installation silencieuse.
                InstallAtExit = false;
                UpdateShowNotes = false;
                UpdateNotes.Clear();
            }
            // A manual check always opens the window. An automatic one opens it only for a new
            // offer that is mandatory or not snoozed. Neither opens it once an install at close is
            // already scheduled.
            if ((manual || (isNewOffer && (result.Offer.Mandatory || !Updates.IsSnoozed(result.Offer.Version))))
                && !InstallAtExit)
                UpdateOpen = true;
        }
        finally { UpdateChecking = false; }
    }

    [RelayCommand]
    private async Task CheckUpdates() => await CheckForUpdatesAsync(manual: true);

    [RelayCommand]
    private void OpenUpdate()
    {
        if (UpdateAvailable is not null) UpdateOpen = true;
    }

    [RelayCommand]
    private async Task ToggleUpdateNotes()
    {
        UpdateShowNotes = !UpdateShowNotes;
        // Notes load once per offer. A new offer empties the list, so the next opening loads them
        // again.
        if (!UpdateShowNotes || UpdateNotes.Count > 0 || UpdateAvailable is not { } offer) return;
        UpdateNotes.Add(Line(offer.Version, offer.PublishedAt, offer.Title, offer.Summary,
            offer.Features, offer.Fixes, offer.Notes, offer.Mandatory));
        // The offer comes first, then every version strictly newer than the installed one and
        // older than the offer.
        foreach (var note in (await Updates.NotesAsync())
                 .Where(n => JalneLor.Licensing.Core.Updates.Versions.Compare(n.Version, Updates.CurrentVersion) > 0
                          && JalneLor.Licensing.Core.Updates.Versions.Compare(n.Version, offer.Version) < 0))
            UpdateNotes.Add(Line(note.Version, note.PublishedAt, note.Title, note.Summary,
                note.Features, note.Fixes, note.Notes, note.Mandatory));
    }

    private static ReleaseNoteLine Line(string version, long publishedAt, string title, string summary,
        List<string> features, List<string> fixes, string notes, bool mandatory)
    {
        // publishedAt is in Unix seconds. Zero or a negative value shows no date.
        var date = publishedAt <= 0 ? "" : " · " + DateTimeOffset
            .FromUnixTimeSeconds(publishedAt).ToLocalTime().ToString("dd/MM/yyyy", Loc.Culture);
        return new ReleaseNoteLine(Loc.T("Version {0}", version) + date
                + (mandatory ? Loc.T(" · obligatoire") : "") + (title.Length > 0 ? " — " + title : ""),
            summary, features, fixes, notes);
    }

    [RelayCommand]
    private void RemindUpdateLater()
    {
        // A mandatory update cannot be snoozed.
        if (UpdateAvailable is not { } offer || offer.Mandatory) return;
        Updates.Snooze(offer.Version, RemindLaterDelay);
        UpdateOpen = false;
    }

    /// <summary>L'installation est prévue pour la fermeture : elle part alors en tâche de fond,
    /// sans interrompre le travail en cours.</summary>
    [RelayCommand]
    private async Task InstallUpdateAtExit()
    {
        if (UpdateAvailable is null) return;
        if (Updates.Host is null) { await OfferManualDownloadAsync(); return; }
        InstallAtExit = true;
        UpdateOpen = false;
    }

    /// <summary>Installer maintenant = installer puis redémarrer. On passe par la fermeture
    /// normale (projet, session) ; l'installation ne part qu'une fois la fenêtre fermée.</summary>
    [RelayCommand]
    private async Task InstallUpdateNow()
    {
        if (UpdateAvailable is null) return;
        if (Updates.Host is null) { await OfferManualDownloadAsync(); return; }
        UpdateOpen = false;
        AccountOpen = false;
        _installNow = true;
        // _installNow makes AskCloseAsync take the install branch on the close that follows.
        RequestClose?.Invoke();
    }

    /// <summary>Fermer = reporter : plus de fenêtre, mais le boîtier du bandeau garde la
    /// mise à jour disponible ; une mise à jour obligatoire est prévue à la fermeture.</summary>
    [RelayCommand]
    private void CloseUpdate()
    {
        // A mandatory update is scheduled for close only when the installer host exists, since
        // otherwise it cannot install itself.
        if (UpdateIsMandatory && Updates.Host is not null) InstallAtExit = true;
        UpdateOpen = false;
    }

    /// <summary>
    /// Une copie installée sans l'installateur ne peut pas se mettre à jour seule : on lui
    /// indique le site de téléchargement.
    /// </summary>
    private async Task OfferManualDownloadAsync()
    {
        var page = Updates.Page("/telechargement");
        if (await Ask(Loc.T("Installer la mise à jour"),
                Loc.T("Cette copie de SolbeZa n'a pas été installée avec l'installateur : elle ne peut pas se mettre à jour toute seule. Téléchargez l'installateur sur le site de l'éditeur ; vos projets et réglages sont conservés."),
                "", page != null ? Loc.T("Ouvrir la page de téléchargement") : "OK", "",
                page != null ? Loc.T("Fermer") : "")
            == "primary" && page != null)
            AppUpdates.OpenInBrowser(page);
    }

    /// <summary>
    /// Vrai quand l'installation doit se faire au moment où le logiciel se ferme : demandée
    /// tout de suite ou pour la fermeture, et possible seulement avec l'installateur. Sans
    /// mise à jour trouvée, les fermetures restent celles de tous les jours.
    /// </summary>
    private bool UpdateOnClose =>
        UpdateAvailable is not null && (_installNow || InstallAtExit)
        && Updates.Host is not null;

    /// <summary>La fermeture a été annulée : ni l'installation immédiate ni le redémarrage
    /// demandés pour elle ne doivent survivre à ce geste.</summary>
    private void OnCloseCancelled()
    {
        _installNow = false;
        _restartNow = false;
    }

    /// <summary>
    /// Fin de session Windows : aucune installation ni aucun redémarrage ne doit partir de
    /// cette fermeture-là.
    /// </summary>
    public void OnSessionEnding()
    {
        // Unlike a cancelled close, this also drops the install planned for close.
        _installNow = false;
        InstallAtExit = false;
        _restartNow = false;
    }

    /// <summary>
    /// À la fermeture : si une mise à jour a été demandée, elle part à partir de cet instant,
    /// en tâche de fond.
    /// </summary>
    public void OnWindowClosed()
    {
        RestartIfAsked();
        // UpdateOnClose is false after OnSessionEnding, so no install starts when the Windows
        // session ends.
        if (!UpdateOnClose) return;
        if (!Updates.StartInstall(UpdateAvailable!))
            App.Log(new InvalidOperationException("Lanceur introuvable : mise à jour non lancée."));
    }
}
