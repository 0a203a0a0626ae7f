using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.App;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using Loc = JalneLor.Core.I18n.Loc;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Le couvercle du nid sélectionné s'ouvre dans un onglet : sa vue, ses contrôles, son flux.</summary>
    [RelayCommand]
    private async Task OpenLidInTab()
    {
        VentPatch? v = SelectedVent;
        if (v is not { Lid: true } || IsBusy || Shell is null) return;

        // Le nid lit les sections évidées : le creux doit exister avant de séparer le couvercle
        if (Hollow.Enabled && !await EnsureHollowAsync()) return;

        // The split works on a snapshot taken here. A null result leaves the project untouched.
        var snap = Project.Snapshot();
        var sw = await RunBusyAsync(Loc.T("Séparation du couvercle"), p => Builder.SeparateLid(snap, v, p));
        if (sw is null) return;

        if (sw.Value.Item2.Count == 0 || sw.Value.Item1.Count == 0)
        {
            // Le couvercle est posé… mais il ne touche pas la pièce : sans matière en commun, rien ne se
            // sépare. Le créer quand même, c'était une coquille vide, et un détour inutile dans un onglet
            ShowToast(Loc.T("Le couvercle ne touche pas la pièce : rien à séparer."), 4500, false);
            return;
        }
        // Item1 is the part and Item2 the lid, matching the emptiness check above.
        var (part, lid, cut) = sw.Value;
        CastingProject project = Project;

        // Annuler, ici et dans l'onglet : le couvercle revient à sa place
        var undo = new PartUndo(project.Source, project.HollowData, [.. project.Cuts], [.. project.AppliedCuts],
            [.. project.Vents], [.. project.Stones], [.. project.Paves], [.. project.Holes], [.. project.Sprues], [.. project.Branches],
            Loc.T("Couvercle"), null, project.Hollow.Enabled, true) { Receiver = project.Receiver, Inserts = [.. project.Inserts] };

        // Ce qu'il advient de ce qu'il contient : les greffes qui le traversent et les branches qui y aboutissent
        // partent avec lui dans son onglet ; les nids mis de côté et ce qui traverse le plan quittent la pièce
        var tool = cut.Tool(cut.Depth + project.Source.GetBounds().Size.Length + 2);
        // These features leave the part but are not added to the lid tab. Only the moved list
        // below is carried over.
        var lifted = project.Vents.Where(x => x.LidElsewhere).Cast<PlacedFeature>()
            .Concat(project.Stones.Where(f => IsInsideTool(tool, f)))
            .Concat(project.Paves.Where(f => IsInsideTool(tool, f)))
            .Concat(project.Holes.Where(f => IsInsideTool(tool, f)))
            .ToList();
        // Sprues crossing the plane and branches ending on the lid go with the lid into its tab.
        var moved = project.Sprues.Where(f => IsInsideTool(tool, f)).Cast<PlacedFeature>().ToList();
        moved.AddRange(project.Branches.Where(b => SprueMoved(moved, b)));

        var lidProject = new CastingProject
        {
            Source = MeshTools.Merge(lid),
            SourcePath = project.SourcePath,
            Name = Loc.T("{0} · Couvercle", project.DisplayName),
            Up = project.Up,
            HiddenSide = project.HiddenSide,
        };
        // Le couvercle garde l'épaisseur du creux pour s'y ajuster, mais son calcul se fait au maillage :
        // il n'a pas, lui, à reconstituer un creux qu'il emplit tout entier
        lidProject.Hollow.WallThickness = project.Hollow.WallThickness;
        lidProject.Hollow.VoxelSize = project.Hollow.VoxelSize;
        lidProject.Hollow.MinCavityVolume = project.Hollow.MinCavityVolume;
        lidProject.Hollow.Enabled = false;
        foreach (var f in moved) AddFeature(lidProject, f);
        _bulk = true;
        // The removals walk lists copied with ToList above. The project collections can therefore
        // change during the loop, and the flag is reset even if a removal throws.
        try { foreach (var f in lifted.Concat(moved)) RemoveFeature(project, f); }
        finally { _bulk = false; }

        project.Hollow.Enabled = false;
        project.LidOpened = true;    // le couvercle casse le moule : une fois retiré, la pièce s'emplit en coulée
        project.Source = MeshTools.Merge(part);
        MainViewModel tab = Shell.Open(lidProject, SelectedAlloy, this, false);
        tab.LengthUnit = LengthUnit;
        tab.SimulateStones = SimulateStones;
        // The undo keeps the tab so that undoing can put the lid back and deal with the tab it was
        // opened in.
        _partUndo = undo with { Tab = tab };
        UndoPartText = Loc.T("Couvercle séparé : il est dans l'onglet « {0} ». « Annuler » le remet sur la pièce.", lidProject.DisplayName);
        AfterPartsChanged();
        NameAction(Loc.T("Couvercle séparé dans un onglet"));
        Commit();
        if (_state is not null) { _state.IsolatedTab = tab; _state.IsolatedProject = tab.Project; }
        _partState = _state;   // et de l'état où il s'est ouvert, sinon le retour le laisserait dans l'onglet « Couvercle »
        ShowToast(Loc.T("Le couvercle s'ouvre dans l'onglet « {0} », en haut. Ici, il ne reste que la pièce, ouverte sur son creux.", lidProject.DisplayName),
            4500, false);
    }

    /// <summary>Remet un couvercle mis de côté dans le moule de sa pièce.</summary>
    [RelayCommand]
    private void TakeLidBack()
    {
        VentPatch? v = SelectedVent;
        // Only a lid that has been set aside can be taken back.
        if (v is not { LidElsewhere: true }) return;
        NameAction(Loc.T("Couvercle repris dans la pièce"));
        v.LidElsewhere = false;
        // Le couvercle reprend la pièce, mais pas son onglet : il reste celui qu'il était, ouvert ou non,
        // et on le ferme comme n'importe lequel
        ShowToast(Loc.T("Le couvercle est de nouveau construit avec la pièce. Son onglet reste ouvert : fermez-le s'il ne sert plus."),
            4500, false);
    }

    /// <summary>
    /// The selection is cleared too, so nothing points at a vent that is gone.
    /// </summary>
    [RelayCommand]
    private void ClearVents() { NameAction(Loc.T("Retrait de tous les nids")); Project.Vents.Clear(); SelectedVent = null; }


    // ---------- Coupe ----------

    /// <summary>Normale du plan de coupe, selon l'axe choisi.</summary>
    public Vec3 SectionNormal => SectionAxis switch { "X" => Vec3.UnitX, "Z" => Vec3.UnitZ, _ => Vec3.UnitY };

    /// <summary>Portée du curseur : la moitié de l'encombrement, dans le bon axe.</summary>
    public double SectionRange
    {
        get
        {
            Vec3 size = ModelSize;
            double extent = SectionAxis switch { "X" => size.X, "Z" => size.Z, _ => size.Y };
            // For example, an extent of 12.34 mm gives a range of 6.2 mm. The 0.1 floor keeps the
            // slider usable on a flat or empty model.
            return Math.Max(0.1, Math.Round(extent / 2, 1));
        }
    }
    /// <summary>
    /// The slider is symmetric around the model centre.
    /// </summary>
    public double SectionRangeMin => -SectionRange;
    public string SectionOffsetText => Fr.N(SectionOffset, 1) + " mm";

    /// <summary>Le plan de coupe tel qu'il est posé : au centre du modèle, décalé le long de l'axe choisi, retourné s'il le faut.</summary>
    public Plane SectionPlane
    {
        get
        {
            // With an empty mesh the plane is anchored at the origin, so the bounds of an empty
            // mesh are never read.
            Vec3 spot = Project.Source.TriangleCount > 0 ? Project.Source.GetBounds().Center : Vec3.Zero;
            Vec3 n = SectionNormal;
            // The offset uses the unflipped normal. Flipping therefore never changes which way the
            // slider moves the plane.
            Plane p = Plane.FromPointNormal(spot + n * SectionOffset, n);
            return SectionFlip ? p.Flipped : p;
        }
    }

    [RelayCommand]
    private void FlipSection() => SectionFlip = !SectionFlip;


    // ---------- Aperçu du modèle fini ----------

    /// <summary>Modèle composé, évidement compris : mêmes opérations que l'export. Affiché si sa version correspond à <see cref="ModelVersion"/>.</summary>
    public BuildResult? FinalPreview { get; private set; }

    /// <summary>Vrai quand l'aperçu correspond au modèle tel qu'il est maintenant.</summary>
    public bool FinalReady => FinalPreview is not null && _previewVersion == _modelVersion;

    /// <summary>Compteur de version du modèle : toute modification le fait changer et invalide l'aperçu.</summary>
    public int ModelVersion => _modelVersion;

    /// <summary>À appeler après toute modification du modèle (maillage ou queue de rôles).</summary>
    private void ModelChanged()
    {
        // A model change may be reported from a worker thread. The version counter and
        // notifications are only touched on the dispatcher thread.
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
        {
            d.BeginInvoke(new Action(ModelChanged));
            return;
        }
        _modelVersion++;
        OnModelVersionChanged();
        QueueUiRefresh(); ScheduleCommit();
        // L'aperçu n'a lieu que si on le demande : il prend du temps
        if (FinalOn) SchedulePreview();
    }

    /// <summary>Lance (ou relance après un délai) le calcul de l'aperçu fini ; seule la dernière demande aboutit.</summary>
    private async void SchedulePreview(int delayMs = 650)
    {
        // Each call takes a new request number. After the delay, only the most recent request goes
        // on to compute, so rapid edits collapse into one build.
        int req = ++_previewRequest;
        if (FinalOn && !FinalReady) ViewStatus = Loc.T("Pièce finale : mise à jour…");
        if (delayMs > 0) await Task.Delay(delayMs);
        // The preview may have been switched off during the delay. In that case nothing is
        // computed.
        if (req != _previewRequest || !FinalOn) return;
        await RunPreview();
    }

    /// <summary>Calcule le fini dans le dos du travail si le modèle a bougé : jamais deux en même temps.</summary>
    private async Task RunPreview()
    {
        // While a build runs, new requests stop here. The version check after the build then
        // reschedules one, so no edit is lost.
        if (_previewRunning || !HasModel) return;
        // Un assemblage (réservoir rapporté, pastille) n'existe que dans le composé : il se fusionne d'abord
        if (Project.ComposedStale) { FuseSoon(); return; }
        // The preview already matches the model, so only the status and scene are refreshed,
        // without rebuilding.
        if (FinalReady) { ViewStatus = FinalSummary(FinalPreview!); Notify(SceneChange.Inner | SceneChange.Features | SceneChange.View); return; }
        // The flag is set before the snapshot and cleared in finally. A failed or thrown build
        // never blocks later previews.
        _previewRunning = true;
        int version = _modelVersion;
        var snap = Project.Snapshot();   // photographié sur le fil de la vue : pas de lecture croisée pendant le calcul
        // Only when the build must compute the hollow itself is its result copied back to the
        // project afterwards.
        bool computesHollow = snap.Hollow.Enabled && snap.HollowData is null;
        var progress = new ThrottledProgress<(string, double)>(x =>
        {
            if (FinalOn) ViewStatus = Loc.T("Pièce finale : {0}… {1:0} %", x.Item1.ToLowerInvariant(), x.Item2 * 100);
        });
        BuildResult? res = null;
        try
        {
            using (Background(Loc.T("Pièce finale"))) res = await Work.Run(() => Builder.Build(snap, progress));
        }
        catch (Exception ex)
        {
            App.Log(ex);
            ViewStatus = Loc.T("Pièce finale : le calcul n'a pas abouti.");
            return;
        }
        finally { _previewRunning = false; }
        // With no result, the previous preview is kept as it was.
        if (res is null) return;
        // The model moved during the build, so this result is dropped. A shorter delay is used
        // because the user has already waited for one build.
        if (version != _modelVersion) { if (FinalOn) SchedulePreview(150); return; } // figure périmée : on refait
        // Le creux calculé en route est gardé pour les inspections et les recalculs à venir
        if (computesHollow && Project.HollowData is null && snap.HollowData is not null)
        {
            Project.HollowData = snap.HollowData;
            ResetProbe();
            HollowStale = false;
            RefreshHollowInfo();
            RefreshSteps();
            // The preview is stamped with the current version. Any change made by the refresh
            // calls above then does not make the preview just built look stale.
            version = _modelVersion;
        }
        FinalPreview = res;
        _previewVersion = version;
        if (FinalOn) ViewStatus = FinalSummary(res);
        Notify(SceneChange.Inner | SceneChange.Features | SceneChange.View);
    }

    private string FinalSummary(BuildResult r)
    {
        string s = Loc.T("Pièce finale : {0} g en {1}", Fr.N(SelectedAlloy.Grams(r.Volume), 2), SelectedAlloy.Label);
        if (r.Parts.Count > 1) s += Loc.T(" · {0} parties", r.Parts.Count);
        if (r.Notes.Count > 0) s += Loc.T(" · {0} point{1} à vérifier (étape Export)", r.Notes.Count, Loc.Pl(r.Notes.Count));
        return s;
    }

    private void KeepAsPreview(BuildResult r, int version)
    {
        // A result built for an older version is ignored, so the preview never shows a model that
        // no longer exists.
        if (version != _modelVersion) return;
        FinalPreview = r;
        _previewVersion = version;
    }

    // ---------- Sélection en branchage ----------

    [ObservableProperty] private bool _branchMode;
    [ObservableProperty] private Branch? _selectedBranch;

    // ---------- Calculs longs : barre du haut + onglet Avancement ----------

    [ObservableProperty] private CalcJob? _mainCalc;
    [ObservableProperty] private CalcJob? _stepCalc;
    [ObservableProperty] private bool _calcTrayOpen;
    [ObservableProperty] private string _pillDetail = "";
    [ObservableProperty] private double _pillProgress;

    // Simulation du métal : le résultat, le niveau du bain, la coulée, le vide et le total d'or
    [ObservableProperty] private MetalResult? _metalSim;
    [ObservableProperty] private bool _isPouring;
    [ObservableProperty] private string _goldTotal = "";
}
