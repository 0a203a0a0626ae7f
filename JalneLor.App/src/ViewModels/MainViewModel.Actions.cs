using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.Input;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel
{
    private void OnFeatureEdited(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Edits raised while _restoring is set are ignored entirely: nothing is invalidated,
        // refreshed or committed.
        if (_restoring) return;
        // A gem colour change only recolours and schedules a commit, then returns before
        // ModelChanged, so results, simulations and hollowing stay valid.
        if (e.PropertyName == nameof(StoneSeat.GemColor))
        {
            FeatureEdited?.Invoke(sender as PlacedFeature);
            RefreshGemColor();
            ScheduleCommit();
            return;
        }
        ModelChanged();
        // Branch edits of these properties change only its links or label, so they are kept out of
        // the hollowing check below.
        bool linkChange = e.PropertyName is nameof(Branch.Waypoints) or nameof(Branch.Along)
            or nameof(Branch.Parent) or nameof(Branch.Name) or nameof(Branch.Reason);
        // A hole counts while it has a sleeve, and also at the moment the Sleeve flag itself
        // changes, so switching the sleeve off still marks the hollowing as changed.
        bool sleeve = sender is DrillHole dh && (dh.Sleeve || e.PropertyName == nameof(DrillHole.Sleeve));
        // Sièges, zones de pavé, tiges, manchons et branches (hors liaison) touchent à l'évidage.
        if (sender is StoneSeat or PaveZone or Sprue || sleeve || (sender is Branch && !linkChange))
            HollowMayHaveChanged();
        if (sender is DrillHole && sender == SelectedHole)
        {
            OnPropertyChanged(nameof(HoleInfo));
            OnPropertyChanged(nameof(HoleHeight));
            OnPropertyChanged(nameof(HoleHeightAvailable));
            if (e.PropertyName == nameof(DrillHole.Axis)) OnPropertyChanged(nameof(HoleAxis));
        }
        if (sender is Sprue sp && sender == SelectedSprue && e.PropertyName == nameof(PlacedFeature.Normal)) RefreshSprueAngles();
        if (sender is Branch or Sprue && SelectedBranch is not null)
        {
            OnPropertyChanged(nameof(BranchInfo));
            RefreshBranchStart();
        }

        // Every other edit drops the computed parts and the metal simulation.
        Result = null;
        MetalSim = null;
        if (sender is CutPlane)
        {
            CutPreview = null;
            RefreshCutApplied();
            if (sender == SelectedCut) OnPropertyChanged(nameof(CutOffset));
        }
        if (sender is CutPlane cc && sender == SelectedCut && (e.PropertyName is nameof(PlacedFeature.Normal) or nameof(CutPlane.Axis)))
            RefreshCutAngles();
        if (sender is CutPlane && e.PropertyName == nameof(CutPlane.Enabled)) Notify(SceneChange.Features);

        // Le diamètre d'un siège figure dans son nom : on l'y remet à jour.
        if (sender is StoneSeat ss && e.PropertyName == nameof(StoneSeat.Diameter) && ss.Name.Contains(" · Ø "))
            ss.Name = ss.Name[..ss.Name.IndexOf(" · Ø ", StringComparison.Ordinal)] + Loc.T(" · Ø {0} mm", Fr.N(ss.Diameter, 2));

        // Même chose pour un trou.
        if (sender is DrillHole dd && e.PropertyName == nameof(DrillHole.Diameter) && dd.Name.Contains(" · Ø "))
            dd.Name = dd.Name[..dd.Name.IndexOf(" · Ø ", StringComparison.Ordinal)] + Loc.T(" · Ø {0} mm", Fr.N(dd.Diameter, 2));

        // Un nid modifié change de version et répercute le changement sur son groupe.
        if (sender is VentPatch vp)
        {
            // The version goes up before the group sync, so the sync already runs under the new
            // version.
            _ventVersion++;
            SyncVentGroup(vp, e.PropertyName);
            // Un couvercle sur une pièce pleine ferme une tranche, pas une boîte : on le dit.
            if (e.PropertyName == nameof(VentPatch.Lid) && vp.Lid && !_syncingVents && !Hollow.Enabled)
                ShowToast(Loc.T("La pièce n'est pas évidée : le couvercle sera une tranche pleine. Évidez-la à l'étape 2 pour un couvercle de boîte."), 4500);
            if (SelectedVent is not null) RefreshVentInfo();
        }
        // Même chose pour une zone de pavé.
        if (sender is PaveZone pz)
        {
            _paveVersion++;
            SyncPaveGroup(pz, e.PropertyName);
            OnPropertyChanged(nameof(PaveInfo));
        }
        FeatureEdited?.Invoke(sender as PlacedFeature);
        RefreshSteps();
    }

    /// <summary>Signale qu'une pièce placée a été modifiée.</summary>
    public event Action<PlacedFeature>? FeatureEdited;

    [RelayCommand]
    private async Task OpenStl()
    {
        if (!CanImportStl()) return;
        var path = PickStl();
        if (path is not null) await LoadStl(path);
    }

    /// <summary>Demande un fichier STL ; null si la boîte de dialogue est annulée.</summary>
    public static string? PickStl()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("Modèles STL (*.stl)|*.stl|Tous les fichiers|*.*"),
            Title = Loc.T("Ouvrir un modèle STL")
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public async Task<bool> LoadStl(string path)
    {
        if (!CanImportStl()) return false;
        // La lecture se fait hors de l'interface.
        var project = await RunBusyAsync(Loc.T("Ouverture du modèle"), report => ReadProject(path, report));
        if (project is null) return false;
        // Checked before Consume, so an empty file uses up neither counter.
        if (project.Source.TriangleCount == 0)
        {
            System.Windows.MessageBox.Show(Loc.T("Ce fichier ne contient aucun triangle."), "SolbeZa");
            return false;
        }
        // L'import et la création du projet sont décomptés tous les deux.
        if (!await Consume("stl.import") || !await Consume("project.create")) return false;
        LoadProject(project);
        CurrentStep = Step.Modele;
        return true;
    }

    [RelayCommand]
    private void LoadDemo()
    {
        // Démonstration : un anneau prêt à l'emploi.
        LoadProject(new CastingProject { Source = Primitives.DemoRing() });
        CurrentStep = Step.Modele;
    }

    [RelayCommand]
    private void Rotate(string axis)
    {
        var b = Project.ModelBounds;
        var c = b.Center;
        // Quart de tour : les points tournent autour du centre, les directions sans décalage.
        Func<Vec3, Vec3> rot = axis switch
        {
            "X+" => v => new Vec3(v.X, -v.Z, v.Y),
            "X-" => v => new Vec3(v.X, v.Z, -v.Y),
            "Y+" => v => new Vec3(v.Z, v.Y, -v.X),
            "Y-" => v => new Vec3(-v.Z, v.Y, v.X),
            "Z+" => v => new Vec3(-v.Y, v.X, v.Z),
            _ => v => new Vec3(v.Y, -v.X, v.Z),
        };
        NameAction(Loc.T("Rotation du modèle"));
        // Points are rotated about the bounds centre so the model stays in place. Normals get the
        // bare rotation because a direction must not be shifted.
        Project.TransformAll(p => rot(p - c) + c, rot);
        AfterGeometryChange();
    }

    [RelayCommand]
    private void CenterModel()
    {
        var b = Project.ModelBounds;
        // Centre en X et Y, base posée sur le plan Z = 0.
        var shift = new Vec3(-b.Center.X, -b.Center.Y, -b.Min.Z);
        NameAction(Loc.T("Modèle recentré"));
        Project.TransformAll(p => p + shift, d => d);
        AfterGeometryChange();
    }

    /// <summary>Tout ce qui dépend de la géométrie du modèle repart de zéro.</summary>
    private void AfterGeometryChange()
    {
        ResetProbe();
        _partUndo = null;
        UndoPartText = "";
        Simulation = null;
        MetalSim = null;
        Result = null;
        CutPreview = null;
        RefreshCutApplied();
        RefreshInfo();
        RefreshHollowInfo();
        ResetInsertState();
        Notify(SceneChange.Model | SceneChange.Inner | SceneChange.Features | SceneChange.Simulation
             | SceneChange.Result | SceneChange.CutPreview | SceneChange.ZoomExtents);
    }

    /// <summary>Met à jour les informations affichées sur le modèle.</summary>
    private void RefreshInfo()
    {
        var m = Project.Source;
        RaiseSize();
        if (m.TriangleCount == 0)
        {
            Dimensions = "";
            ModelName = Loc.T("Nouvel onglet");
            return;
        }
        var b = Project.ModelBounds.Size;
        ModelName = Project.DisplayName;
        Dimensions = FormatSize(b);
        // Les bornes de coupe et de section suivent la taille du modèle.
        OnPropertyChanged(nameof(CutRange)); OnPropertyChanged(nameof(CutRangeMin));
        OnPropertyChanged(nameof(SectionRange)); OnPropertyChanged(nameof(SectionRangeMin));
        // Composition périmée : on compte la réceptrice et les pièces attachées à réunir.
        bool stale = Project.ComposedStale;
        // When the composition is stale, the receiver and the attached inserts are counted
        // separately, so the figures below are approximate.
        var merged = stale ? Project.Receiver : m;
        var list = stale ? Project.Inserts.Where(i => i.Attached).ToList() : new List<InsertedPiece>();
        var stled = Stats(merged);
        var tris = merged.TriangleCount + list.Sum(i => i.Local.TriangleCount);
        // With no analysis yet, placeholders are shown and the method returns early. ModelWarning
        // keeps its previous text.
        if (stled is null)
        {
            // Group separators from N0 become spaces, for example 12,345 becomes "12 345". Any
            // comma in the translated text is replaced too.
            TriangleInfo = Loc.T("{0:N0} triangles · analyse…", tris).Replace(',', ' ');
            VolumeInfo = "…";
            WeightInfo = Loc.T("Poids : calcul en cours…");
            return;
        }
        // Le volume ajoute celui des pièces à réunir.
        double vol = stled.Volume + list.Sum(PieceVolume);
        string approx = stale ? "≈ " : "";
        TriangleInfo = (stale
            ? Loc.T("{0:N0} triangles · {1} pièce{2} à réunir", tris, list.Count, Loc.Pl(list.Count))
            : Loc.T("{0:N0} triangles · {1} volume{2}", tris, stled.Bodies, Loc.Pl(stled.Bodies))).Replace(',', ' ');
        // Volume is in mm³, and 1000 mm³ make 1 cm³. For example, 2500 mm³ is shown as 2,5 cm³
        // when the unit is cm.
        VolumeInfo = approx + (LengthUnit == "cm" ? Loc.T("{0} cm³", Fr.N(vol / 1000, 3)) : Loc.T("{0} mm³", Fr.N(vol, 1)));
        WeightInfo = approx + Loc.T("{0} g en {1}", Fr.N(SelectedAlloy.Grams(vol), 2), SelectedAlloy.Label);
        ModelWarning = stled.OpenEdges > 0
            ? Loc.T("Le fichier n'est pas parfaitement fermé ({0} arêtes ouvertes) : les calculs restent possibles mais peuvent être moins précis.", stled.OpenEdges)
            : stled.Bodies > 1
                ? Loc.T("Le modèle est fait de plusieurs volumes qui se chevauchent : chacun est traité séparément, l'imprimante les fusionne.")
                : "";
    }

    /// <summary>Résumé affiché sous chaque étape.</summary>
    public void RefreshSteps()
    {
        QueueUiRefresh();
        Status(Step.Modele, HasModel ? Dimensions : "");
        Status(Step.Evidage, Hollow.Enabled
            ? Project.HollowData is null ? Loc.T("à calculer") : Project.HollowOutdated ? Loc.T("à refaire en quittant l'étape") : Loc.T("paroi {0} mm", Fr.N(Hollow.WallThickness, 2))
            : "");
        Status(Step.Nids, Count(Project.Vents.Count, "nid", "nids"));
        // Les pierres d'un pavé demandent la sonde : on la prépare si elle manque.
        if (Project.Paves.Count > 0 && _probe is null) WarmProbeSoon();
        Status(Step.Sertis, Count(Project.Stones.Count
            + (Project.Paves.Count == 0 || _probe is null ? 0 : PaveLayout.Stones.Count), "pierre", "pierres"));
        Status(Step.Decoupe, string.Join(" · ", new[] {
            Count(Project.Cuts.Count(c => c.Enabled), "coupe", "coupes"),
            Count(Project.Holes.Count, "trou", "trous") }.Where(t => t.Length > 0)));
        Status(Step.Tiges, Count(Project.Sprues.Count, "tige", "tiges")
            + (Project.Branches.Count > 0 ? " · " + Count(Project.Branches.Count, "branche", "branches") : ""));
        Status(Step.Simulation, Simulation is null ? "" : Loc.T("{0} % rempli", Fr.N(Simulation.FillPercent, 0)));
        // Les parties à imprimer : c'est le nombre affiché à côté de l'onglet « Export ».
        Status(Step.Export, Result is null ? "" : Count(Result.Parts.Count, "partie", "parties"));
        // Coulée : la masse de métal à injecter.
        Status(Step.Coulee, MetalSim is null ? "" : Loc.T("{0} g à injecter", Fr.N(SelectedAlloy.Grams(MetalSim.TotalVolume), 1)));
    }

    /// <summary>
    /// An empty string for zero lets callers drop that part. For example, 2 cuts and 0 holes give
    /// "2 coupes".
    /// </summary>
    private static string Count(int n, string one, string many) => n == 0 ? "" : $"{n} {(n > 1 ? many : one)}";

    private void Status(Step s, string text)
    {
        foreach (var item in Steps)
            if (item.Step == s) item.Status = text;
    }

    // ---------------- placement page par page ----------------

    /// <summary>Dépose une nouvelle pièce de l'outil de l'onglet actif sur la surface cliquée.</summary>
    public void PlaceAt(Vec3 p, Vec3 n)
    {
        switch (CurrentStep)
        {
            case Step.Nids: AddVentAt(p, n); break;
            case Step.Sertis: AddStoneAt(p, n); break;
            case Step.Decoupe:
                if (HoleMode) AddHoleAt(p, n);
                else AddCutAt(p);
                break;
            case Step.Tiges:
                if (BranchMode) AddBranchAt(p, n);
                else AddSprueAt(p, n);
                break;
        }
    }

    /// <summary>Déplace une pièce sur la surface et l'oriente selon la normale lissée.</summary>
    public void MoveFeature(PlacedFeature f, Vec3 p, Vec3 n)
    {
        switch (f)
        {
            case CutPlane cut: cut.Position = p; break;
            case Sprue sp: KeepBranches(sp, () => PlaceSprue(sp, p, n)); break;
            case Branch b: break; // une branche ne se déplace pas ici
            case DrillHole dh:
                dh.Position = p;
                // The hole direction comes from its axis setting combined with the smoothed
                // surface normal.
                dh.Normal = HoleDirection(dh.Axis, Probe.SmoothNormal(p, NormalRadius(dh), n));
                break;
            default:
                f.Position = p;
                // Un nid, un siège et une zone s'alignent sur la normale lissée de la surface.
                f.Normal = Probe.SmoothNormal(p, NormalRadius(f), n);
                break;
        }
    }

    /// <summary>Rayon de lissage de la normale, selon la taille de la pièce.</summary>
    private static double NormalRadius(PlacedFeature f) => f switch
    {
        VentPatch v => Math.Max(0.4, v.Radius * 0.6),
        StoneSeat s => Math.Max(0.3, s.Diameter * 0.45),
        PaveZone pz => Math.Max(0.5, pz.Radius * 0.6),
        DrillHole d => Math.Max(0.3, d.Diameter * 0.6),
        _ => 0.5,
    };

    public void Select(PlacedFeature f)
    {
        switch (f)
        {
            case VentPatch v: CurrentStep = Step.Nids; SelectedVent = v; break;
            case StoneSeat s: CurrentStep = Step.Sertis; SelectedStone = s; break;
            case PaveZone pz: CurrentStep = Step.Sertis; SelectedPave = pz; break;
            case CutPlane c: CurrentStep = Step.Decoupe; SelectedCut = c; break;
            case DrillHole h: CurrentStep = Step.Decoupe; SelectedHole = h; break;
            case Sprue s: CurrentStep = Step.Tiges; SelectedSprue = s; break;
            case Branch b: CurrentStep = Step.Tiges; SelectedBranch = b; break;
        }
    }

    /// <summary>La pièce sélectionnée sur la page d'où elle vient (touche Suppr, manipulation 3D).</summary>
    public PlacedFeature? SelectedFeature => CurrentStep switch
    {
        Step.Nids => SelectedVent,
        Step.Sertis => (PlacedFeature?)SelectedStone ?? SelectedPave,
        Step.Decoupe => (PlacedFeature?)SelectedHole ?? SelectedCut,
        Step.Tiges => (PlacedFeature?)SelectedBranch ?? SelectedSprue,
        _ => null,
    };

    /// <summary>Sélection de la page courante effacée, sans toucher aux autres pages.</summary>
    public void ClearSelection()
    {
        switch (CurrentStep)
        {
            case Step.Nids: SelectedVent = null; break;
            case Step.Sertis: SelectedStoneItem = null; break;
            case Step.Decoupe: SelectedCut = null; SelectedHole = null; break;
            case Step.Tiges: SelectedSprue = null; SelectedBranch = null; break;
            // On the model page, the selected insert is kept while an insert tool is active.
            case Step.Modele: if (InsertTool == InsertTool.None) SelectedInsertId = null; break;
        }
    }

    [RelayCommand]
    private void NextStep() { if (CurrentStep < Step.Export) CurrentStep++; }

    [RelayCommand]
    private void PreviousStep() { if (CurrentStep > Step.Modele) CurrentStep--; }

    [RelayCommand]
    private void DeleteSelected()
    {
        switch (SelectedFeature)
        {
            case VentPatch v: Project.Vents.Remove(v); SelectedVent = null; break;
            case StoneSeat s: Project.Stones.Remove(s); SelectedStone = null; break;
            case PaveZone pz: Project.Paves.Remove(pz); SelectedPave = null; break;
            case CutPlane c: Project.Cuts.Remove(c); SelectedCut = null; break;
            case DrillHole h: Project.Holes.Remove(h); SelectedHole = null; break;
            case Sprue s: Project.Sprues.Remove(s); SelectedSprue = null; break;
            // Une branche part avec ses ramifications.
            case Branch b:
                var dropped = BranchGeometry.Descendants(b, Project.Branches);
                // Descendants are removed from the end of their list first, then the branch
                // itself. The count in the message does not include the branch.
                for (int i = dropped.Count - 1; i >= 0; i--) Project.Branches.Remove(dropped[i]);
                Project.Branches.Remove(b);
                SelectedBranch = null;
                if (dropped.Count > 0)
                    ShowToast(dropped.Count > 1
                        ? Loc.T("{0} supprimée avec ses {1} ramifications.", b.Name, dropped.Count)
                        : Loc.T("{0} supprimée avec sa ramification.", b.Name), 4500);
                break;
        }
    }

    /// <summary>
    /// Fire-and-forget. After the delay the message is cleared only if it is still showing, so a
    /// newer toast is not erased by an older timer.
    /// </summary>
    public async void ShowToast(string text, int milliseconds = 4500, bool done = false, string actionLabel = "", Action? action = null)
    {
        ToastDone = done;
        // The action label is shown only when there is an action to run.
        ToastActionLabel = action is null ? "" : actionLabel;
        _toastAction = action;
        Toast = text;
        await Task.Delay(milliseconds);
        if (Toast == text) Toast = "";
    }

    /// <summary>Exécute l'action proposée à côté du message.</summary>
    [RelayCommand]
    private void ToastAction()
    {
        var a = _toastAction;
        // The toast is cleared before the action runs, so any toast the action shows stays
        // visible.
        Toast = "";
        a?.Invoke();
    }

    public bool IsCutSelected => SelectedCut is not null;

    /// <summary>Clé de la coupe : le modèle, les plans actifs et les rabattements figés.</summary>
    private string CutKey()
    {
        var key = new System.Text.StringBuilder();
        // This is an identity hash of the mesh object. Replacing Source changes the key even if
        // the geometry is the same.
        key.Append(RuntimeHelpers.GetHashCode(Project.Source));
        // Disabled planes do not affect the key. Planes are appended in list order, so reordering
        // them changes the key.
        foreach (var c in Project.Cuts.Where(c => c.Enabled)) key.Append('|').Append(c.Position).Append(c.Normal);
        // Les rabattements figés changent le solide comme un plan actif.
        foreach (var (p, n) in Project.AppliedCuts) key.Append("|a").Append(p).Append(n);
        return key.ToString();
    }
}
