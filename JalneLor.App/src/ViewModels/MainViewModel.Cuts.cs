using System.Windows;
using System.Linq;
using System.Windows.Media.Media3D;
using JalneLor.Core.Casting;
using JalneLor.Core;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>Vrai si la découpe en cache vaut pour les plans actuels.</summary>
    public bool CutApplied
        => _appliedCut is {} a && a.Key == CutKey();

    private void RefreshCutApplied() => OnPropertyChanged(nameof(CutApplied));

    [RelayCommand]
    private async Task ShowParts()
    {
        // Découpe déjà calculée pour ces plans : on la réaffiche sans recalcul.
        if (_appliedCut is {} c && c.Key == CutKey())
        {
            // Reuses the cached volumes so the table matches the parts shown.
            _cutVolumes = c.Volumes;
            if (!ReferenceEquals(CutPreview, c.Parts)) CutPreview = c.Parts;
            return;
        }
        await PreviewCuts();
    }

    private static Vec3 Axis(string a) => a switch
    {
        "X" => Vec3.UnitX, "Y" => Vec3.UnitY, _ => Vec3.UnitZ
    };

    private void AddCutAt(Vec3 p)
    {
        var c = new CutPlane
        {
            Position = p,
            Normal = Axis(NewCutAxis),
            Axis = NewCutAxis,
            Name = Loc.T("Coupe {0}", Project.Cuts.Count + 1),
            Reason = Loc.T("Plan ajouté à la main."),
            Enabled = true,
        };
        Project.Cuts.Add(c);
        SelectedCut = c;
        // Placing stops after one plane.
        IsPlacing = false;
    }

    [RelayCommand]
    private async Task DetectCuts()
    {
        var found = await RunCalc<List<CutPlane>>("cuts", Loc.T("Recherche des parties séparables"), Step.Decoupe, () =>
        {
            if (!HasModel) return null;
            // The project is snapshotted so detection does not see later edits.
            var snap = Project.Snapshot();
            return (IProgress<(string, double)> p) => PartDetector.Detect(snap, 4, p);
        });
        if (found is null) return;

        NameAction(Loc.T("Coupes proposées"));
        // Les plans non cochés laissent place aux nouvelles propositions.
        foreach (var stray in Project.Cuts.Where(c => !c.Enabled).ToList()) Project.Cuts.Remove(stray);
        foreach (var c in found) Project.Cuts.Add(c);
        ShowToast(found.Count == 0 ? Loc.T("Aucun étranglement net trouvé. Vous pouvez placer un plan à la main.")
            : Loc.T("{0} séparation{1} proposée{2}. Cochez celles à utiliser.", found.Count, Loc.Pl(found.Count), Loc.Pl(found.Count)));
        // Null when nothing was found.
        SelectedCut = found.FirstOrDefault();
    }

    /// <summary>Offset du plan sélectionné, en unités du modèle le long de sa normale.</summary>
    public double CutOffset
    {
        get
        {
            if (SelectedCut is null) return 0;
            var src = Project.Source.GetBounds();
            // Signed distance of the plane from the piece centre. With the centre at the origin,
            // position (0,0,5) and normal Z, this gives 5. Flipping the normal gives -5.
            return Vec3.Dot(SelectedCut.Position - src.Center, SelectedCut.Normal);
        }
        set
        {
            if (SelectedCut is null) return;
            // L'offset se mesure depuis le centre de la pièce.
            var src = Project.Source.GetBounds();
            double now = Vec3.Dot(SelectedCut.Position - src.Center, SelectedCut.Normal);
            // Moves the plane only along its normal. Going from 5 to 8 shifts it by 3 and keeps
            // its in-plane position.
            SelectedCut.Position += SelectedCut.Normal * (value - now);
            OnPropertyChanged(nameof(CutOffset));
        }
    }

    /// <summary>Demi-encombrement, en unités du modèle : plafond du curseur.</summary>
    public double CutRange
        => System.Math.Round(Project.Source.GetBounds().Size.Length / 2, 1);

    public double CutRangeMin => -CutRange;

    [RelayCommand]
    private void SetCutAxis(string axis)
    {
        // With no plan selected, the axis only applies to the next plane placed.
        if (SelectedCut is null) { NewCutAxis = axis; return; }
        SelectedCut.Axis = axis;
        SelectedCut.Normal = Axis(axis);
        OnPropertyChanged(nameof(CutOffset));
        OnPropertyChanged(nameof(SelectedCutAxis));
    }

    /// <summary>Inclinaison du plan, en degrés, bornée à ±90.</summary>
    public double CutTilt
    {
        get => _cutTilt;
        set { _cutTilt = System.Math.Clamp(value, -90, 90); ApplyCutAngles(); }
    }

    /// <summary>Pivot du plan vers son axe de référence, en degrés, borné à ±90.</summary>
    public double CutPivot
    {
        get => _cutPivot;
        set { _cutPivot = System.Math.Clamp(value, -90, 90); ApplyCutAngles(); }
    }

    /// <summary>Axe porté par le plan : le sien quand il est posé sur un axe, sinon le plus
    /// proche de sa normale.</summary>
    private static string CutAxisOf(CutPlane c)
    {
        // A plane placed on an axis keeps that axis even when tilted, so the angles stay measured
        // from the same base.
        if (c.Axis is "X" or "Y" or "Z") return c.Axis;
        var n = c.Normal;
        var ax = System.Math.Abs(n.X);
        var ay = System.Math.Abs(n.Y);
        var az = System.Math.Abs(n.Z);
        // Ties favour Z, then X. A normal of (0.6, 0.6, 0) gives X.
        return az >= ax && az >= ay ? "Z" : ax >= ay ? "X" : "Y";
    }

    /// <summary>Axe de coupe et ses deux axes de référence.</summary>
    private static (Vec3 Axis, Vec3 Ref, Vec3 Perp) CutBase(string axis) => axis switch
    {
        "X" => (Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ),
        "Y" => (Vec3.UnitY, -Vec3.UnitX, Vec3.UnitZ),
        _ => (Vec3.UnitZ, Vec3.UnitX, Vec3.UnitY),
    };

    private void ApplyCutAngles()
    {
        var c = SelectedCut;
        if (c is null) return;
        var axis = CutAxisOf(c);
        var (a, refDir, perp) = CutBase(axis);
        double t = _cutTilt * System.Math.PI / 180, q = _cutPivot * System.Math.PI / 180;
        // Unit normal built from the two angles, since the three base vectors are orthonormal.
        // With axis Z, tilt 0 and pivot 90, n = X; with pivot 0 and tilt 30, n = Z·0.866 + Y·0.5.
        var n = (a * System.Math.Cos(q) + refDir * System.Math.Sin(q)) * System.Math.Cos(t)
              + perp * System.Math.Sin(t);
        // La normale reste du côté où elle pointait le long de l'axe de coupe.
        if (Vec3.Dot(c.Normal, a) < -1e-9) n = -n;
        // RefreshCutAngles returns at once while this flag is set. The angles just entered are
        // therefore not re-read and rounded over during these two assignments.
        _tilting = true;
        try
        {
            c.Axis = axis;
            c.Normal = n;
        }
        finally { _tilting = false; }
        OnPropertyChanged(nameof(CutOffset));
    }

    /// <summary>Relit les deux angles d'après le plan sélectionné.</summary>
    private void RefreshCutAngles()
    {
        if (_tilting) return;
        var c = SelectedCut;
        if (c is not null)
        {
            var (a, refDir, perp) = CutBase(CutAxisOf(c));
            var n = c.Normal;
            // Même sens que dans ApplyCutAngles.
            if (Vec3.Dot(n, a) < -1e-9) n = -n;
            double sinT = System.Math.Clamp(Vec3.Dot(n, perp), -1, 1);
            _cutTilt = System.Math.Round(System.Math.Asin(sinT) * 180 / System.Math.PI, 1);
            // At tilt ±90 the cosine of the tilt is near zero and the pivot cannot be recovered,
            // so the previous pivot is kept.
            if (1 - sinT * sinT > 1e-9)
                _cutPivot = System.Math.Round(
                    System.Math.Atan2(Vec3.Dot(n, refDir), Vec3.Dot(n, a)) * 180 / System.Math.PI, 1);
        }
        else _cutTilt = _cutPivot = 0;
        OnPropertyChanged(nameof(CutTilt));
        OnPropertyChanged(nameof(CutPivot));
        OnPropertyChanged(nameof(SelectedCutAxis));
    }

    public string SelectedCutAxis => SelectedCut is null ? "" : CutAxisOf(SelectedCut);

    [RelayCommand]
    private void FlipCut()
    {
        if (SelectedCut is null) return;
        // Reversing the normal changes the sign of the offset, hence the notification.
        SelectedCut.Normal = -SelectedCut.Normal;
        OnPropertyChanged(nameof(CutOffset));
    }

    /// <summary>Calcule l'aperçu des parties et la mesure de chacune.</summary>
    [RelayCommand]
    private async Task PreviewCuts()
    {
        string key = "";
        var res = await RunCalc<(List<List<Mesh>> Parts, List<double> Volumes)>("cutpreview", Loc.T("Aperçu des parties"), Step.Decoupe, () =>
        {
            key = CutKey();
            // Copies are taken so the calculation works on a fixed set of plans and bodies.
            var cuts = Project.Cuts.Where(c => c.Enabled).Select(c => c.Plane).ToList();
            var applied = Project.AppliedPlanes.ToList();
            var bodies = Project.Bodies.ToList();
            return (IProgress<(string, double)> p) =>
            {
                // Chaque corps est découpé par chaque plan.
                p.Report((Loc.T("Découpe des volumes"), 0.1));
                var parts = PartSplitter.Parts(bodies, cuts, applied);
                p.Report((Loc.T("Mesure de chaque partie"), 0.7));
                return (Parts: parts, Volumes: parts.Select(Builder.MeasureVolume).ToList());
            };
        });
        // Calcul annulé, ou plans changés entre-temps : le résultat est périmé.
        if (res.Parts is null || key != CutKey()) return;
        _cutVolumes = res.Volumes;
        _appliedCut = (key, res.Parts, res.Volumes);
        CutPreview = res.Parts;
        RefreshCutApplied();
    }

    /// <summary>Retire la partie choisie de la pièce, avec les éléments posés dessus.</summary>
    [RelayCommand]
    private Task RemovePart(CutPartRow row) => TakePart(row, false);

    /// <summary>Ouvre la partie choisie dans un nouvel onglet et la retire de la pièce.
    /// Retrait et isolement ne diffèrent que par l'onglet ouvert.</summary>
    [RelayCommand]
    private Task IsolatePart(CutPartRow row) => TakePart(row, true);

    private async Task TakePart(CutPartRow row, bool isolate)
    {
        var parts = CutPreview;
        // A lone part cannot be removed from itself. A stale row index or a running task also
        // stops here.
        if (row is null || parts is null || parts.Count < 2 || row.Index >= parts.Count || IsBusy) return;
        var p = Project;

        // Plans cochés et coupes déjà appliquées ; dispositifs dans l'ordre de leurs listes.
        var cuts = p.Cuts.Where(c => c.Enabled).Select(c => (c.Position, c.Normal))
            .Concat(p.AppliedCuts).ToList();
        var features = p.Vents.Cast<PlacedFeature>().Concat(p.Stones).Concat(p.Paves)
            .Concat(p.Holes).Concat(p.Sprues).ToList();
        var positions = features.Select(f => f.Position).ToList();
        var res = await RunBusyAsync(isolate ? Loc.T("Isolement de la partie") : Loc.T("Retrait de la partie"),
            _ => PartSplitter.Remove(parts, row.Index, cuts, positions));
        // Null : la partie n'a pas pu être séparée.
        if (res is null) return;

        // Snapshot taken before any change, with every list copied, so the undo restores the
        // previous piece.
        var undo = new PartUndo(p.Source, p.HollowData,
            [.. p.Cuts], [.. p.AppliedCuts], [.. p.Vents], [.. p.Stones], [.. p.Paves],
            [.. p.Holes], [.. p.Sprues], [.. p.Branches], row.Name, null) { Receiver = p.Receiver, Inserts = [.. p.Inserts] };

        // OnRemoved is indexed like positions, so features must keep the order used to build that
        // list.
        var moved = features.Where((_, i) => res.OnRemoved[i]).ToList();
        // Les branches suivent leur jet.
        moved.AddRange(p.Branches.Where(b => b.Sprue != null && moved.Contains(b.Sprue)));
        _bulk = true;
        try
        {
        // The checked plans are used up by the removal. Only the cuts kept on the remaining part
        // stay applied.
        foreach (var c in p.Cuts.Where(c => c.Enabled).ToList()) p.Cuts.Remove(c);
        foreach (var m in moved) RemoveFeature(p, m);
        }
        finally { _bulk = false; }
        p.AppliedCuts.Clear();
        p.AppliedCuts.AddRange(res.KeptCuts);
        p.Source = res.Kept;

        // Isolement : la partie enlevée et ses éléments s'ouvrent dans un nouvel onglet.
        MainViewModel? tab = null;
        if (isolate && Shell is not null)
        {
            var proj = new CastingProject
            {
                Source = res.Removed, SourcePath = p.SourcePath,
                Name = p.DisplayName + " · " + row.Name,
                Up = p.Up, HiddenSide = p.HiddenSide,
            };
            proj.Hollow.WallThickness = p.Hollow.WallThickness;
            proj.Hollow.MinCavityVolume = p.Hollow.MinCavityVolume;
            proj.Hollow.VoxelSize = p.Hollow.VoxelSize;
            proj.Hollow.Enabled = p.Hollow.Enabled;
            // Les coupes de la partie enlevée la suivent.
            proj.AppliedCuts.AddRange(res.RemovedCuts);
            foreach (var m in moved) AddFeature(proj, m);
            tab = Shell.Open(proj, SelectedAlloy, this, false);
            tab.LengthUnit = LengthUnit;
            tab.SimulateStones = SimulateStones;
        }

        // Tab is null unless a part was isolated in an open shell.
        _partUndo = undo with { Tab = tab };
        UndoPartText = isolate
            ? Loc.T("{0} isolée : elle est dans l'onglet « {1} ».", row.Name, tab?.Project.DisplayName)
            : Loc.T("{0} écartée de la pièce.", row.Name);
        AfterPartsChanged();
        NameAction(isolate ? Loc.T("{0} isolée dans un onglet", row.Name) : Loc.T("{0} retirée", row.Name));
        Commit();
        // L'état courant garde la trace de l'onglet ouvert.
        if (_state is not null)
        {
            // _state is read after Commit, so the opened tab is attached to the state just
            // recorded.
            _state.IsolatedTab = tab;
            _state.IsolatedProject = tab?.Project;
        }
        _partState = _state;
        ShowToast(isolate
            ? Loc.T("{0} s'ouvre dans un nouvel onglet, en haut.", row.Name)
            : Loc.T("{0} retirée. Les éléments posés dessus sont retirés aussi.", row.Name), 4500);
        // The remaining piece is split again to refresh the list of parts.
        await PreviewCuts();
    }
}
