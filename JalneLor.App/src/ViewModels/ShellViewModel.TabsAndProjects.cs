using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalneLor.App.Licensing;
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WpfSize = System.Windows.Size;
using WpfSize3D = System.Windows.Media.Media3D.Size3D;
using WpfMessageBox = System.Windows.MessageBox;

namespace JalneLor.App.ViewModels;

/// <summary>
/// Main window state: a multi-document interface — one tab per 3D model, each with its own
/// orientation, placement and exports — plus the .tomc projects that save them all together.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    public void Close(MainViewModel d)
    {
        var i = Documents.IndexOf(d);
        // The window always keeps at least one tab.
        if (i < 0 || Documents.Count < 2) { return; }
        Documents.RemoveAt(i);
        // The tab that slid into the closed one's index becomes active, or the last tab when the
        // closed one was last.
        if (ReferenceEquals(Active, d)) { Active = Documents[Math.Min(i, Documents.Count - 1)]; }
        d.StateChanged -= OnDocumentChanged;
        d.Release();
        OnDocumentChanged();
        foreach (var doc in Documents) { doc.OnTabClosed(d); }
        OnPropertyChanged(nameof(CanClose));
    }

    [RelayCommand]
    private async Task NewTab()
    {
        if (Active.IsBusy) { return; }
        // Only tabs holding a model count toward the pack limit, so an empty tab never blocks
        // opening one.
        var cap = License.Cap("project.max", Documents.Count(x => x.HasModel));
        if (!cap.Allowed)
        {
            await Gate(cap with { Reason = Loc.T("Nombre de projets ouverts en même temps atteint pour votre pack. Fermez un onglet ou passez au pack Full.") }, Loc.T("Limite de votre pack"));
            return;
        }
        if (!Active.CanImportStl()) { return; }
        var path = MainViewModel.PickStl();
        if (path is null) { return; }
        var doc = Open(new CastingProject(), Active.SelectedAlloy, null, activate: true);
        // A failed load removes the new tab. It is never the only one here, so Close does not
        // refuse it.
        if (!await doc.LoadStl(path)) { Close(doc); }
    }

    /// <summary>Language named on the next launch.</summary>
    public string UiLanguage
    {
        get => _uiLanguage;
        set
        {
            // A value that does not parse falls back to the language now running.
            var lang = Loc.Parse(value) ?? Loc.Lang;
            if (lang == _uiLanguage) { return; }
            try { AppLanguage.Save(lang); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Message(Loc.T("La langue n'a pas pu être enregistrée : {0}", ex.Message), true);
                // Raised without changing the field, so a bound selector snaps back to the
                // language actually stored.
                OnPropertyChanged(nameof(UiLanguage));
                return;
            }
            _uiLanguage = lang;
            OnPropertyChanged(nameof(UiLanguage));
            OnPropertyChanged(nameof(LanguagePending));
            OnPropertyChanged(nameof(LanguageHint));
        }
    }

    public bool LanguagePending => _uiLanguage != Loc.Lang;

    public string LanguageHint => LanguagePending
        ? Loc.T("La nouvelle langue s'applique au redémarrage de l'application.")
        : Loc.T("Menus, messages et aides de l'application. La langue des emails se règle dans votre espace client.");

    [RelayCommand]
    private void RestartForLanguage()
    {
        if (!LanguagePending) { return; }
        AccountOpen = false;
        // Set before the close request, because RestartIfAsked reads it once the window has
        // closed.
        _restartNow = true;
        RequestClose?.Invoke();
    }

    /// <summary>Starts the application again once it has closed, so the pending language applies.</summary>
    private void RestartIfAsked()
    {
        // When UpdateOnClose is set, no new process is started here.
        if (!_restartNow || UpdateOnClose) { return; }
        var exe = Environment.ProcessPath;
        if (exe is null) { return; }
        // A start failure is only logged: the window is already closing and nothing can be shown.
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { App.Log(ex); }
    }

    // ---- documents & projects --------------------------------------------------
    // RaptorFab3d uses the folder that already holds the projects created with the other tools, when
    // it exists. That way a project made with one tool opens from every open dialog, without hunting
    // for the file.

    private static string DocumentsFolder => _documentsFolder ??= ResolveDocumentsFolder();

    private static string ResolveDocumentsFolder()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var taken = Path.Combine(docs, "JalneLor");
        // An existing "JalneLor" folder wins; otherwise the folder named after AppFileName is
        // used.
        return Directory.Exists(taken) ? taken : Path.Combine(docs, AppFileName);
    }

    /// <summary>Where projects and their recovered copies are read and written.</summary>
    public static string ProjectsFolder => Path.Combine(DocumentsFolder, "Projets");

    /// <summary>Copies of the projects the application saves on its own.</summary>
    public static string RecoveredFolder => Path.Combine(DocumentsFolder, "Projets récupérés");
    private static string SessionsFolder => Path.Combine(App.DataFolder, "Secours");
    private static string RecentsFile => Path.Combine(App.DataFolder, "projets-recents.txt");
    public Func<Func<byte[]?>>? CaptureThumbnail { get; set; }

    /// <summary>
    /// Pairs each document, by reference and in tab order, with its save token. IsDirty compares
    /// positionally, so swapping two unchanged tabs also counts as a change.
    /// </summary>
    private List<(MainViewModel doc, (object, object, bool) token)> Fingerprint() =>
        [.. Documents.Select(d => (d, d.SaveToken))];

    /// <summary>Anything that changed since the last save?</summary>
    public bool IsDirty => _savedMark is null || _savedMark.Count != Documents.Count
        || _savedMark.Where((m, i) => !ReferenceEquals(m.doc, Documents[i]) || !m.token.Equals(Documents[i].SaveToken)).Any();

    private void MarkSaved() => _savedMark = Fingerprint();

    private void OnDocumentChanged()
    {
        RefreshStatus();
        ScheduleAutosave();
    }

    private void RefreshStatus()
    {
        var dirty = IsDirty;
        // IsDirty alone is true in a fresh window; this keeps an unsaved window with no model from
        // being flagged.
        HasUnsavedChanges = dirty && (ProjectPath is not null || Documents.Any(d => d.HasModel));
        ProjectStatus = ProjectPath is null
            ? Loc.T("Projet non enregistré · Ctrl+S pour l'enregistrer")
            : Path.GetFileNameWithoutExtension(ProjectPath) + " · " + (dirty ? Loc.T("modifications non enregistrées") : Loc.T("enregistré"));
    }

    /// <summary>Project title, from the first model's file name.</summary>
    private string BaseName()
    {
        // Uses the first tab, not the active one, so the title stays the same whichever tab is
        // selected. Close never removes the last tab, so index 0 exists.
        var active = Documents[0].Project;
        var name = !string.IsNullOrEmpty(active.SourcePath) ? Path.GetFileNameWithoutExtension(active.SourcePath) : active.DisplayName;
        // Characters the file system refuses become '_', e.g. "a:b" gives "a_b"; an all-blank name
        // falls back to the default title.
        foreach (var c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
        return string.IsNullOrWhiteSpace(name) ? Loc.T("projet") : name.Trim();
    }

    /// <summary>Default path for a project that has never been saved.</summary>
    private string NewProjectPath() => Path.Combine(ProjectsFolder, $"{BaseName()}_{AppFileName}_{DateTime.Now:yyyyMMdd-HHmmss}.tomc");

    /// <summary>
    /// Returns the render function, not the image: it is obtained here on the UI thread and
    /// executed later on the worker.
    /// </summary>
    private Func<byte[]?>? TakeShot()
    {
        if (_thumbnailBroken) { return null; }
        try { return CaptureThumbnail?.Invoke(); }
        catch (Exception ex)
        {
            // One failed viewport shouldn't keep failing on every save.
            _thumbnailBroken = true;
            App.Log(ex);
            return null;
        }
    }

    private static byte[]? Render(Func<byte[]?>? shot)
    {
        if (shot is null) { return null; }
        try { return shot(); }
        catch (Exception ex) { App.Log(ex); return null; }
    }

    private SavedWorkspace Capture(byte[]? thumbnail = null, bool recovery = false) => new()
    {
        Tabs = [.. Documents.Select(d => new SavedTab { Project = d.Project, View = d.ViewState(), Exported = d.IsExported })],
        Active = Math.Max(0, Documents.IndexOf(Active)),
        Name = BaseName(),
        SavedAt = DateTimeOffset.Now,
        Thumbnail = thumbnail,
        AppVersion = MainViewModel.Version,
        Origin = recovery ? ProjectPath : null
    };

    /// <summary>
    /// Writes every tab to the current .tomc project, creating a new file in the projects folder
    /// the first time.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // A second save while one is writing returns false at once, so callers read it as "not
        // saved", not as "already saved".
        if (_saving) { return false; }
        _saving = true;
        try
        {
            foreach (var doc in Documents) { doc.FlushCommit(); }
            // ProjectPath is assigned only after the write succeeds, so a failed first save leaves
            // the project unnamed and the next try picks a new path.
            var path = ProjectPath ?? NewProjectPath();

            // 3D views must be rendered on the UI thread; the disk work afterwards doesn't.
            var shot = TakeShot();
            var prepared = ProjectFile.Prepare(Capture());
            // The mark is taken before the await, so edits made while the file is being written
            // still count as unsaved afterwards.
            var mark = Fingerprint();
            using (Active.Background(Loc.T("Enregistrement du projet")))
            { await Task.Run(() => ProjectFile.Save(prepared.WithThumbnail(Render(shot)), path)); }

            ProjectPath = path;
            _savedMark = mark;
            AddRecent(path);
            if (_recoveredSource is not null)
            {
                // Saved under its own name: the copy left in the recovery folder is no longer needed.
                TryDelete(_recoveredSource);
                _recoveredSource = null;
            }
            OnDocumentChanged();
            Active.ShowToast(Loc.T("Projet enregistré : {0}", Path.GetFileName(path)));
            return true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            await Ask(Loc.T("Le projet n'a pas pu être enregistré"), ex.GetBaseException().Message, "", "OK");
            return false;
        }
        finally { _saving = false; }
    }


    /// <summary>
    /// Opens a .tomc project: its tabs become this window's documents, with their views and exports.
    /// </summary>
    public async Task<bool> OpenProjectAsync(string path, bool recovered)
    {
        if (Documents.Any(d => d.IsBusy)) { return false; }
        if (!await KeepOrSaveCurrent(Loc.T("Ouvrir un autre projet"))) { return false; }

        var listWasOpen = ProjectsOpen;
        ProjectsOpen = false;     // a parallel load may already have the list on screen

        var result = await Active.RunBusyAsync(Loc.T("Ouverture du projet"), p =>
        {
            var w = ProjectFile.Load(path, p);

            // Every model still has to be turned into a surface before the window can show it, and
            // that is the slowest part of opening a project; the models take it one after the other
            // otherwise.
            p.Report((Loc.T("Préparation de la surface"), 0.97));
            var probes = new SurfaceProbe[w.Tabs.Count];
            Parallel.For(0, w.Tabs.Count, i =>
            {
                var project = w.Tabs[i].Project;
                // Empty models get no probe, and a failing probe leaves its slot null; Adopt then
                // skips UseProbe for that tab. Each iteration writes only its own index, so no
                // lock is needed.
                try { if (project.Source.TriangleCount > 0) { probes[i] = Builder.Probe(project); } }
                catch (Exception ex) { App.Log(ex); }
            });
            return (w, probes);
        });
        // A null workspace means nothing was loaded: the list comes back as it was and the current
        // tabs stay.
        if (result.w is null)
        {
            ProjectsOpen = listWasOpen;
            return false;
        }
        var (ws, probes) = result;

        Adopt(ws, probes);
        if (recovered)
        {
            // An automatic copy: the project to update is the one it was taken from, if it still
            // exists; otherwise the next save creates a new one.
            ProjectPath = ws.Origin is not null && File.Exists(ws.Origin) ? ws.Origin : null;
            _recoveredSource = path;
            // Keeps recovered work dirty, so closing or opening another project still offers to
            // save it.
            _savedMark = null;
        }
        else
        {
            ProjectPath = path;
            _recoveredSource = null;
            MarkSaved();
            AddRecent(path);
        }
        // Closed again because the list may have been reopened during the load.
        ProjectsOpen = false;
        OnDocumentChanged();
        Active.ShowToast(recovered
            ? Loc.T("Projet récupéré : {0} onglet{1}. ", ws.Tabs.Count, Loc.Pl(ws.Tabs.Count)) + (ProjectPath is not null ? Loc.T("Ctrl+S met à jour « {0} ».", Path.GetFileNameWithoutExtension(ProjectPath)) : Loc.T("Ctrl+S l'enregistre."))
            : Loc.T("Projet ouvert : {0}", Path.GetFileName(path)));
        return true;
    }

    /// <summary>Replaces this window's documents with the ones restored from a workspace.</summary>
    private void Adopt(SavedWorkspace ws, IReadOnlyList<SurfaceProbe?>? probes = null)
    {
        var clock = Stopwatch.StartNew();

        // The document already on screen stays up while the project's own tabs are built, so the
        // wait stays behind the progress window and the switch is a single frame.
        var previous = Documents.ToList();
        var built = new List<MainViewModel>();
        for (var i = 0; i < ws.Tabs.Count; i++)
        {
            var t = ws.Tabs[i];
            var doc = new MainViewModel(t.Project);
            if (probes is not null && i < probes.Count && probes[i] is { } probe) { doc.UseProbe(probe); }
            doc.ApplyView(t.View, t.Exported);
            Add(doc, null);
            built.Add(doc);
        }
        var built_at = clock.ElapsedMilliseconds;
        // A stored active index outside the built tabs is clamped to the first or last one.
        Active = built[Math.Clamp(ws.Active, 0, built.Count - 1)];
        var shown_at = clock.ElapsedMilliseconds - built_at;

        // Old tabs go only after the new Active is set, unsubscribed before release as in Close.
        foreach (var doc in previous) { Documents.Remove(doc); doc.StateChanged -= OnDocumentChanged; doc.Release(); }
        OnPropertyChanged(nameof(CanClose));

        // Logged only when setup reaches 250 ms.
        if (clock.ElapsedMilliseconds >= 250)
        { App.LogPerf($"Projet mis en place en {clock.ElapsedMilliseconds} ms : onglets {built_at} ms, affichage {shown_at} ms"); }
    }

    /// <summary>
    /// Before opening or creating a project: if the current one has unsaved changes, offers to save them.
    /// </summary>
    private async Task<bool> KeepOrSaveCurrent(string action)
    {
        // Nothing can be lost when no tab holds a model.
        if (!IsDirty || !Documents.Any(d => d.HasModel)) { return true; }
        var choice = await Ask(Loc.T("{0} ?", action), Loc.T("Le projet « {0} » a des modifications qui ne sont pas enregistrées.", CurrentName()), "",
            primary: Loc.T("Enregistrer d'abord"), secondary: Loc.T("Ne pas enregistrer"), cancel: Loc.T("Annuler"));
        // True only after a successful save or an explicit "don't save"; cancelling, or a dialog
        // superseded by another, returns false.
        return choice == "primary" ? await SaveAsync() : choice == "secondary";
    }

    private string CurrentName() => ProjectPath is not null ? Path.GetFileNameWithoutExtension(ProjectPath) : BaseName();

    private static void AddRecent(string path)
    {
        try
        {
            Directory.CreateDirectory(App.DataFolder);
            // Paths match case-insensitively, so reopening moves a project to the top rather than
            // duplicating it; the list holds at most 30.
            var list = ReadRecents().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                .Prepend(path).Take(30);
            File.WriteAllLines(RecentsFile, list);
        }
        catch (Exception e) { App.Log(e); }
    }

    private static List<string> ReadRecents()
    {
        // Any read failure gives an empty list rather than an error.
        try { return File.Exists(RecentsFile) ? File.ReadAllLines(RecentsFile).Where(l => l.Length > 0).ToList() : []; }
        catch (Exception) { return []; }
    }

    /// <summary>Tells where the projects are saved.</summary>
    public string ProjectsHint => Loc.T("Les projets sont enregistrés dans {0}.", ProjectsFolder);

    public async void ShowProjects(bool startup)
    {
        ProjectsTitle = startup ? Loc.T("Reprendre un projet") : Loc.T("Ouvrir un projet");
        ProjectsSubtitle = _newlyRecovered.Count > 0
            ? Loc.T("RaptorFab3d s'est fermé sans que le projet soit enregistré : le travail en cours a été récupéré (en tête de liste).")
            : Loc.T("Cliquez sur un projet pour le rouvrir avec tous ses onglets.");
        ProjectsCloseText = startup ? Loc.T("Continuer sans ouvrir") : Loc.T("Fermer");
        ProjectsOpen = true;
        await RefreshProjects();
    }

    private async Task RefreshProjects()
    {
        ProjectsLoading = true;
        var recovered = _newlyRecovered;
        try
        {
            var items = await Task.Run(() => LoadSummaries(recovered));
            // Cleared only after loading, so the old list stays on screen meanwhile and survives a
            // failed load.
            Projects.Clear();
            foreach (var x in items) { Projects.Add(x); }
        }
        catch (Exception ex) { App.Log(ex); }
        finally { ProjectsLoading = false; ProjectsEmpty = Projects.Count == 0; }
    }

    /// <summary>
    /// Reads the summary (title, casting list, thumbnail) of each known project: the recovered copies,
    /// the files in the projects folder and the recently used projects wherever they are.
    /// </summary>
    private static List<ProjectItem> LoadSummaries(HashSet<string> newlyRecovered)
    {
        var paths = new List<(string file, bool rec)>();
        void Scan(string folder, bool rec)
        {
            if (!Directory.Exists(folder)) { return; }
            foreach (var w in Directory.GetFiles(folder, "*.tomc"))
            { paths.Add((w, rec)); }
        }
        // Scan order matters: the first occurrence of a full path wins, so a recovered copy keeps
        // its recovered flag even if it is also a recent project.
        Scan(RecoveredFolder, true);
        Scan(ProjectsFolder, false);
        foreach (var p in ReadRecents()) { if (File.Exists(p)) { paths.Add((p, false)); } }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ProjectItem>();
        foreach (var (path, rec) in paths)
        {
            string full;
            try { full = Path.GetFullPath(path); } catch (Exception) { continue; }
            if (!seen.Add(full)) { continue; }
            try
            {
                var s = ProjectFile.Peek(full);
                // The save time comes from the project itself: rewriting the files can change
                // their dates, which would mix the recovered copies up with the saved projects.
                var saved = s.SavedAt == default ? (DateTimeOffset)File.GetLastWriteTime(full) : s.SavedAt;
                result.Add(new ProjectItem
                {
                    Path = full,
                    Title = s.Name.Length > 0 ? s.Name : Path.GetFileNameWithoutExtension(full),
                    FileName = rec && !string.IsNullOrEmpty(s.Origin)
                        ? Loc.T("Suite de {0}", Path.GetFileName(s.Origin))
                        : Path.GetFileName(full),
                    DateText = rec
                        ? Loc.T("Récupéré · travail du {0} à {1}", saved.LocalDateTime.ToString("dd/MM/yyyy", Loc.Culture), saved.LocalDateTime.ToString("HH:mm", Loc.Culture))
                        : Loc.T("Enregistré le {0} à {1}", saved.LocalDateTime.ToString("dd/MM/yyyy", Loc.Culture), saved.LocalDateTime.ToString("HH:mm", Loc.Culture)),
                    TabsText = s.Tabs.Count <= 1
                        ? Loc.T("1 onglet")
                        : Loc.T("{0} onglets : {1}", s.Tabs.Count, string.Join(", ", s.Tabs)),
                    Thumbnail = Image(s.Thumbnail),
                    IsRecovered = rec,
                    IsNew = newlyRecovered.Contains(full),
                    SavedAt = saved
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            { /* removed, renamed or being written: not a project to offer */ }
        }
        // Copies recovered this session come first, then newest first, 40 at most.
        return [.. result.OrderByDescending(i => i.IsNew).ThenByDescending(i => i.SavedAt).Take(40)];
    }

    private static System.Windows.Media.ImageSource? Image(byte[]? png)
    {
        if (png is not { Length: > 0 }) { return null; }
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad decodes the whole stream at EndInit, so the stream is not needed afterwards.
            // Freeze lets the image made on a worker thread be used by the UI.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.StreamSource = new MemoryStream(png);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception) { return null; }
    }

    [RelayCommand]
    private async Task OpenProjectItem(ProjectItem? item)
    {
        if (item is null) { return; }
        // A file removed since the list was built just refreshes the list.
        if (!File.Exists(item.Path)) { await RefreshProjects(); return; }
        // The "new" flag is dropped only once the copy has opened.
        if (await OpenProjectAsync(item.Path, item.IsRecovered)) { _newlyRecovered.Remove(item.Path); }
    }

    [RelayCommand]
    private async Task BrowseProject()
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("Ouvrir un projet RaptorFab3d"),
            Filter = Loc.T("Projets RaptorFab3d (*{0})|*{1}|Tous les fichiers|*.*", ProjectFile.Extension, ProjectFile.Extension),
            InitialDirectory = Directory.Exists(ProjectsFolder) ? ProjectsFolder : ""
        };
        if (dlg.ShowDialog() != true) { return; }
        await OpenProjectAsync(dlg.FileName, recovered: false);
    }

    [RelayCommand]
    private async Task DeleteRecovered(ProjectItem? item)
    {
        if (item is null || !item.IsRecovered) { return; }
        if ((await Ask(Loc.T("Supprimer la copie récupérée ?"),
            Loc.T("« {0} » ({1}) sera supprimé définitivement.", item.Title, item.DateText.ToLowerInvariant()), "", primary: Loc.T("Supprimer"), cancel: Loc.T("Annuler"))) != "primary") { return; }
        TryDelete(item.Path);
        _newlyRecovered.Remove(item.Path);
        await RefreshProjects();
    }

    [RelayCommand] private void CloseProjects() => ProjectsOpen = false;

    // ---- in-window dialogs (replace OS message boxes) --------------------------

    public System.Threading.Tasks.Task<string> Ask(string title, string message, string note,
        string primary = "", string secondary = "", string cancel = "")
    {
        // Only one dialog waits at a time: opening another answers the previous one with "cancel".
        Dialog?.Done.TrySetResult("cancel");
        var d = new DialogModel { Title = title, Message = message, Note = note, Primary = primary, Secondary = secondary, Cancel = cancel };
        Dialog = d;
        return d.Done.Task;
    }

    [RelayCommand]
    private void AnswerDialog(string? result)
    {
        var d = Dialog;
        if (d is null) { return; }
        // Cleared before completing, so a dialog opened by whoever awaited this one is not wiped.
        Dialog = null;
        d.Done.TrySetResult(result ?? "cancel");
    }

    // ---- auto-recovery ----------------------------------------------------------

    private void ScheduleAutosave()
    {
        if (_sessionEnded) { return; }
        // Created once, on the UI dispatcher when one exists.
        _autosaveTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(2.5), DispatcherPriority.Background, (_, _) => AutosaveAsync(),
            Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
        // Stopping and restarting pushes the tick back, so a burst of changes leads to one
        // autosave 2.5 s after the last.
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }
}
