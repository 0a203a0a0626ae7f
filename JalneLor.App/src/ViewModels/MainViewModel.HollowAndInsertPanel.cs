using System.IO;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.Input;
using MessageBox = System.Windows.MessageBox;

namespace JalneLor.App.ViewModels;

/// <summary>L'évidage de la pièce, les perçages et les pièces insérées.</summary>
public partial class MainViewModel
{
    /// <summary>Ce que vaut le forage courant à la sonde : la profondeur mesurée sur la pièce à l'emplacement
    /// posé, l'état du perçage, la direction et s'il débouche dans le creux de l'évidage.</summary>
    public string HoleInfo
    {
        get
        {
            var hole = SelectedHole;
            // Nothing is shown without a selected hole or a model.
            if (hole is null || !HasModel) return "";
            // The search radius is at least 0.5 mm, so a very thin or zero-diameter hole can still
            // find the surface.
            var surf = Probe.ClosestOuter(hole.Position, Math.Max(0.5, hole.Diameter));
            if (surf is null) return Loc.T("Le trou ne touche pas la pièce : glissez-le dessus.");
            var depth = ToolFactory.DrillDepth(hole, Probe);
            var dir = hole.Axis is "X" or "Y" or "Z"
                ? Loc.T("parallèle à l'axe {0}", hole.Axis)
                : Loc.T("perpendiculaire à la surface");
            var info = hole.Through
                ? (Math.Abs(depth - hole.Depth) < 1e-9
                    ? Loc.T("Le trou ne ressort pas de la pièce dans cette direction : il est percé sur {0} mm.", Fr.N(hole.Depth, 2))
                    : Loc.T("Traversant : {0} mm de matière percée, {1}.", Fr.N(depth - 0.3, 2), dir))
                : Loc.T("Trou borgne de {0} mm, {1}.", Fr.N(hole.Depth, 2), dir);
            // Opening into the cavity takes precedence. The solid-sleeve note appears only when
            // the hole does not open into it and hollowing is enabled.
            info += ToolFactory.DrillOpensVoid(hole, Probe)
                ? Loc.T(" Il débouche dans le creux : le plâtre entre par là (voir la simulation).")
                : hole.Sleeve && Hollow.Enabled
                    ? Loc.T(" Manchon de métal plein : il ne débouche pas dans le creux.")
                    : "";
            return info;
        }
    }

    /// <summary>Les réglages de l'évidage de la pièce.</summary>
    public HollowSettings Hollow => Project.Hollow;

    /// <summary>Un changement de réglage périme l'évidage : on l'efface tout de suite pour ne jamais montrer un
    /// aperçu qui ne correspond plus aux réglages, puis on planifie le recalcul.</summary>
    private void InvalidateHollow()
    {
        // With no cavity there is nothing stale to show, so this returns early and schedules no
        // recalculation either.
        if (Project.HollowData == null) return;
        Project.HollowData = null;
        ResetProbe();
        // Marked stale only while hollowing is enabled. A disabled hollow has nothing to
        // recompute.
        HollowStale = Hollow.Enabled;
        RefreshHollowInfo();
        Notify(SceneChange.Inner);
        ScheduleHollowUpdate();
    }

    /// <summary>Les sertis ou tiges ont changé : si la cavité déjà calculée est périmée, on la refait tout
    /// de suite à l'étape de l'évidage, en vue finale ou en coupe ; sinon on le signale seulement.</summary>
    private void HollowMayHaveChanged()
    {
        if (!Project.HollowOutdated) return;
        // À l'étape de l'évidage, en vue finale ou en coupe, la cavité périmée est effacée et recalculée.
        if (CurrentStep == Step.Evidage || FinalOn || SectionOn)
        {
            RefreshOutdatedHollow();
            return;
        }
        RefreshHollowInfo();
        RefreshSteps();
    }

    /// <summary>Efface l'évidage s'il est périmé.</summary>
    private void RefreshOutdatedHollow()
    {
        if (Project.HollowOutdated) InvalidateHollow();
    }

    /// <summary>Une mise à jour de l'évidage est prévue ou en cours.</summary>
    public bool HollowUpdating => _hollowPending || RunningCalc("hollow") != null;

    /// <summary>Planifie (ou repousse) la mise à jour de l'évidage une fois le réglage en cours terminé.</summary>
    private async void ScheduleHollowUpdate()
    {
        // Each call takes a new token, so an older pending call sees a different _hollowSchedule
        // at the check below and gives up. Only the latest schedule ever launches a calculation,
        // and repeated setting changes keep pushing it back.
        var token = ++_hollowSchedule;
        _hollowPending = true;
        // Le délai recommence tant qu'un geste est en cours : le calcul ne part qu'une fois le réglage fini.
        do { await Task.Delay(700); }
        while (token == _hollowSchedule && _gesture > 0);
        if (token != _hollowSchedule) return;
        _hollowPending = false;
        // A calculation already running is left alone. This pending flag is cleared first so
        // HollowUpdating does not stay true forever.
        if (RunningCalc("hollow") != null) return;
        if (!IsBusy && HasModel && Hollow.Enabled && Project.HollowData == null && !Project.LidOpened)
            await EnsureHollowAsync();
        else if (Hollow.Enabled && Project.HollowData == null)
            Notify(SceneChange.Inner);
    }

    /// <summary>Calcule la cavité intérieure pendant l'étape Évidement.</summary>
    [RelayCommand]
    private Task ComputeHollow()
    {
        if (!HasModel) return Task.CompletedTask;
        if (Project.LidOpened)
        {
            ShowToast(Loc.T("La pièce est déjà évidée (couvercle séparé à l'étape 3). Pour changer l'évidage, annulez d'abord la séparation."), 4500, false);
            return Task.CompletedTask;
        }
        return _hollowTask = ComputeHollowCore();
    }

    /// <summary>Le calcul de la cavité, rendu attendable. Renvoie vrai si la cavité a été calculée.</summary>
    private async Task<bool> ComputeHollowCore()
    {
        double voxel = 0;
        ModelSource? source = null;
        // Compares the model captured when the calculation starts with the current one. RunCalc
        // also receives it, and the result is checked against it again afterwards.
        bool Current() => Equals(source, ModelSource);
        var ran = await RunCalc<(HollowResult, SurfaceProbe)?>("hollow", Loc.T("Évidage"), Step.Evidage, () =>
        {
            // La résolution et le modèle tels qu'au lancement du calcul.
            voxel = Hollow.VoxelSize;
            source = ModelSource; // le modèle évidé, couvercle compris
            var snap = Project.Snapshot();
            snap.HollowData = null;
            return (IProgress<(string, double)> pr) => WithProbe(snap, Builder.EnsureHollow(snap, pr));
        }, true, Current);
        // The result is dropped when the calculation did not finish or the model was replaced
        // while it ran. Nothing below has been touched yet, so the previous state stays as it was.
        if (ran is not var (hollow, probe) || !Current()) return false;

        // Construction réussie seulement : un calcul qui n'aboutit pas laisse l'état précédent intact.
        NameAction(Loc.T("Évidage"));
        Hollow.Enabled = true;
        // Writes back the resolution read when the calculation started, so the setting always
        // matches the cavity shown, even if the user moved it during the run.
        Hollow.VoxelSize = voxel; // la résolution utilisée, si le réglage a changé depuis
        Project.HollowData = hollow;
        AdoptProbe(probe);
        HollowStale = false;
        Simulation = null;
        MetalSim = null;
        Result = null;
        if (CurrentStep == Step.Evidage) XRay = true; // à cette étape, le creux se voit tout seul
        RefreshHollowInfo();
        RefreshSteps();
        Notify(SceneChange.Inner | SceneChange.Features | SceneChange.Simulation | SceneChange.Result);
        ShowToast(hollow.CavityCount == 0
            ? Loc.T("La pièce est trop fine pour être évidée avec cette épaisseur de paroi.")
            : Loc.T("Évidage terminé : {0}.", HollowGain), 4500, true);
        // Les sertis ou tiges déposés pendant le calcul périment le creux venu d'être calculé.
        HollowMayHaveChanged();
        return true;
    }

    /// <summary>Supprime l'évidage : la pièce reste pleine, les sertis aussi.</summary>
    [RelayCommand]
    private void RemoveHollow()
    {
        // Un calcul d'évidage en cours est abandonné d'abord.
        DropCalc("hollow");
        NameAction(Loc.T("Retrait de l'évidage"));
        Hollow.Enabled = false;
        Project.HollowData = null;
        ResetProbe();
        HollowStale = false;
        Simulation = null;
        MetalSim = null;
        Result = null;
        RefreshHollowInfo();
        RefreshSteps();
        Notify(SceneChange.Inner | SceneChange.Features | SceneChange.Simulation | SceneChange.Result);
    }

    /// <summary>S'assure que l'évidage demandé est calculé : on attend le calcul déjà en cours, ou on en lance
    /// un. Faux si le calcul n'a pas abouti : l'appelant renonce.</summary>
    public async Task<bool> EnsureHollowAsync()
    {
        // Outdated data is cleared first. Otherwise the HollowData check in the loop would accept
        // a cavity computed for older settings or inserts.
        RefreshOutdatedHollow(); // le calcul utilise la pièce à jour
        Task<bool>? pending;
        do
        {
            if (!Hollow.Enabled || Project.HollowData != null || !HasModel) return true;
            var previous = _hollowTask;
            // An unfinished calculation is joined rather than duplicated. Only when none is
            // running is a new UpdateHollowCore started and stored as the shared task.
            var task = previous is { IsCompleted: false } ? previous : _hollowTask = UpdateHollowCore();
            await task;
            if (!Hollow.Enabled || Project.HollowData != null) return true;
            // If _hollowTask is still the task just awaited, nothing newer replaced it and that
            // calculation failed, so stop and report false. If another task took its place
            // meanwhile, for example a ComputeHollow started during the wait, the loop awaits that
            // one instead.
            if (_hollowTask == task) break; // le calcul n'a pas abouti
            pending = _hollowTask;
        }
        while (pending is { IsCompleted: false });
        return false;
    }

    private ModelSource ModelSource => new(Project.Source);

    /// <summary>La précision choisie règle la taille des voxels de l'évidage.</summary>
    partial void OnHollowQualityChanged(int value) => Hollow.VoxelSize = value switch { 0 => 0.1, 2 => 0.04, _ => 0.06 };

    /// <summary>La cavité avec la sonde de la pièce : HollowData et la sonde ne vont jamais l'un sans l'autre.</summary>
    private static (HollowResult, SurfaceProbe)? WithProbe(CastingProject snap, HollowResult hollow)
        => (hollow, Builder.Probe(snap));

    /// <summary>Met la cavité à jour avec les réglages en cours. Rend vrai si la cavité existe.</summary>
    private async Task<bool> UpdateHollowCore()
    {
        ModelSource? source = null;
        bool Current() => Equals(source, ModelSource);
        var ran = await RunCalc<(HollowResult, SurfaceProbe)?>("hollow", Loc.T("Mise à jour de l'évidage"), Step.Evidage, () =>
        {
            source = ModelSource;
            var snap = Project.Snapshot();
            return (IProgress<(string, double)> pr) => WithProbe(snap, Builder.EnsureHollow(snap, pr));
        }, true, Current);
        if (ran is not var (hollow, probe) || !Current())
        {
            // Pas de repli sur une cavité précédente : elle a pu être creusée pour des sertis
            // qui ont changé ou disparu.
            if (Project.HollowData == null) Notify(SceneChange.Inner);
            // On failure this reports only whether some cavity exists. The scene is refreshed only
            // when there is none, so the cleared interior is redrawn.
            return Project.HollowData != null;
        }
        Project.HollowData = hollow;
        AdoptProbe(probe);
        HollowStale = false;
        RefreshHollowInfo();
        RefreshSteps();
        Notify(SceneChange.Inner | SceneChange.Features);
        // Si les changements ont repris pendant le calcul, on recommence avec eux.
        HollowMayHaveChanged();
        return true;
    }

    /// <summary>Le couvercle a été séparé du creux (étape 3) : le modèle n'a plus rien à évider.</summary>
    public bool IsLidOpened => Project.LidOpened;

    /// <summary>Met à jour le résumé de l'évidage : masse avant et après, part du métal économisée et détails
    /// de la cavité.</summary>
    private void RefreshHollowInfo()
    {
        RefreshVentInfo();
        OnPropertyChanged(nameof(IsLidOpened));
        var result = Project.HollowData;
        if (!Hollow.Enabled && Project.LidOpened)
        {
            HollowSummary = Loc.T("Déjà évidée");
            HollowGain = "";
            HollowDetail = Loc.T("Le couvercle a été séparé (étape 3) : le modèle est la pièce évidée, ouverte sur son creux. Elle n'est plus à évider.");
        }
        else if (!Hollow.Enabled)
        {
            HollowSummary = Loc.T("Pièce pleine");
            HollowGain = "";
            HollowDetail = "";
        }
        else if (result is null)
        {
            HollowSummary = Loc.T("À recalculer");
            HollowGain = "";
            HollowDetail = Loc.T("L'évidage sera mis à jour au prochain calcul (les sertis et les tiges sont protégés).");
        }
        else
        {
            var stale = Project.HollowOutdated ? Loc.T("Sertis, tiges ou paroi modifiés depuis ce calcul : l'évidage sera refait en quittant l'étape. ") : "";
            var kept = result.SolidVolume - result.CavityVolume;
            // A zero solid volume gives 0 % instead of dividing by zero. For example, 1000 mm³
            // solid with a 250 mm³ cavity keeps 750 mm³ and shows "−25 %".
            var pct = result.SolidVolume > 0 ? 100.0 * result.CavityVolume / result.SolidVolume : 0;
            HollowSummary = Loc.T("{0} g au lieu de {1} g", Fr.N(SelectedAlloy.Grams(kept), 2), Fr.N(SelectedAlloy.Grams(result.SolidVolume), 2));
            HollowGain = result.CavityCount == 0 ? Loc.T("Aucune cavité possible") : Loc.T("−{0} % de métal", Fr.N(pct, 0));
            HollowDetail = stale + (result.CavityCount == 0
                ? Loc.T("Épaisseur maximale de la pièce : {0} mm. Réduisez la paroi pour évider.", Fr.N(result.MaxThickness, 2))
                : Loc.T("{0} · {1} mm³ retirés · épaisseur maxi d'origine {2} mm · résolution {3} mm",
                    result.CavityCount > 1 ? Loc.T("{0} cavités", result.CavityCount) : Loc.T("1 cavité"),
                    Fr.N(result.CavityVolume, 1), Fr.N(result.MaxThickness, 1), Fr.N(result.Grid.Size, 3)));
        }
    }

    /// <summary>Distance de l'aimant, en mm, de 0,1 à 20 mm. Valeur hors plage ramenée dedans ; non finie,
    /// 1,5 mm ; modifier notifie.</summary>
    public double AttractionDistance
    {
        get => _attraction;
        set
        {
            // Non-finite input becomes 1.5 mm before clamping. For example, 0 gives 0.1 and 35
            // gives 20.
            var clamped = Math.Clamp(double.IsFinite(value) ? value : 1.5, 0.1, 20);
            // An unchanged value still raises PropertyChanged, so a field that held an
            // out-of-range entry shows the clamped value again. No state change is raised.
            if (Math.Abs(clamped - _attraction) < 1e-9) { OnPropertyChanged(nameof(AttractionDistance)); return; }
            _attraction = clamped;
            OnPropertyChanged(nameof(AttractionDistance));
            RaiseStateChanged();
        }
    }

    public event Action? InsertsMoved;
    public event Action? InsertsChanged;

    /// <summary>Les pièces déposées sur le modèle, dans l'ordre d'ajout.</summary>
    public IReadOnlyList<InsertedPiece> Inserts => Project.Inserts;

    /// <summary>La pièce telle qu'il faut l'afficher en ce moment : sa version du geste en cours, sinon la validée.</summary>
    public InsertedPiece Displayed(InsertedPiece p) => _live is not null && _live.Id == p.Id ? _live : p;

    /// <summary>La pièce du geste en cours, s'il y en a un.</summary>
    public InsertedPiece? LiveInsert => _live;

    /// <summary>Un geste sur une pièce est-il en cours ?</summary>
    public bool InsertGestureActive => _gestureFrom is not null;

    /// <summary>La pièce sélectionnée suit-elle le curseur ?</summary>
    public bool InsertDragFree => _freeBase is not null;

    public bool IsScaleTool
    {
        get => InsertTool == InsertTool.Scale;
        // A refused or unchanged toggle re-raises the property so the toggle button returns to the
        // actual tool.
        set { if (value != IsScaleTool && CanEditInsert()) InsertTool = value ? InsertTool.Scale : InsertTool.None; else OnPropertyChanged(nameof(IsScaleTool)); }
    }

    public bool IsRotateTool
    {
        get => InsertTool == InsertTool.Rotate;
        set { if (value != IsRotateTool && CanEditInsert()) InsertTool = value ? InsertTool.Rotate : InsertTool.None; else OnPropertyChanged(nameof(IsRotateTool)); }
    }

    public bool IsCarryTool => InsertTool == InsertTool.Carry;

    public int ActiveRing => _ringAxis;

    public InsertedPiece? SelectedInsert
    {
        get
        {
            if (SelectedInsertId is not { } sel) return null;
            return Inserts.FirstOrDefault(i => i.Id == sel);
        }
    }

    public bool HasInserts => Inserts.Count > 0;
    public bool IsInsertSelected => SelectedInsert is not null;
    public bool IsInsertAttached => SelectedInsert?.Attached == true;
    public bool IsInsertFree => SelectedInsert is { Attached: false };

    /// <summary>Les pièces de la liste de l'étape 1.</summary>
    public IReadOnlyList<InsertRow> InsertRows =>
        Inserts.Select(i => new InsertRow(i.Id, i.Name, i.Attached ? Loc.T("collée") : Loc.T("libre"), i.Attached)).ToList();

    /// <summary>La ligne de la pièce sélectionnée dans la liste, pour la mettre en évidence.</summary>
    public InsertRow? SelectedInsertRow
    {
        get => InsertRows.FirstOrDefault(r => r.Id == SelectedInsertId);
        set { if (value is not null) SelectedInsertId = value.Id; }
    }

    public string InsertStatus
    {
        get
        {
            var piece = SelectedInsert;
            if (piece is null) return "";
            return piece.Attached
                ? (Project.ComposedStale
                    ? Loc.T("Collée au modèle (enfoncée de {0} mm{1}){2}. Elle sera réunie au modèle en un seul volume au passage à l'étape suivante.",
                        Fr.N(piece.Sink, 2), Tilted(piece), Shape(piece))
                    : Loc.T("Collée au modèle : elle fait partie de la pièce (enfoncée de {0} mm{1}){2}.",
                        Fr.N(piece.Sink, 2), Tilted(piece), Shape(piece)))
                : Loc.T("Libre : elle n'entre pas dans la pièce tant qu'elle n'est pas collée. Approchez-la du modèle.");
        }
    }

    /// <summary>
    /// Written as not-greater so that a NaN tilt also prints nothing. Tilts of 0.05° or less are
    /// not mentioned.
    /// </summary>
    private static string Tilted(InsertedPiece p) => !(Magnet.Tilt(p) > 0.05)
        ? "" : Loc.T(", inclinée de {0}°", Fr.N(Magnet.Tilt(p), 1));

    private static string Shape(InsertedPiece p) => p.Conform
        ? Loc.T(", elle épouse la forme du modèle sous elle") : Loc.T(", rigide");

    /// <summary>Épouser le modèle ou rester une pièce rigide, pour une pièce déjà collée aussi.</summary>
    public bool InsertConform
    {
        get => SelectedInsert?.Conform ?? true;
        set
        {
            var piece = SelectedInsert;
            // Changing the shape setting is only allowed at the hollowing step and while not busy.
            // Otherwise the control is refreshed back to the current value.
            if (piece is null || piece.Conform == value || IsBusy || CurrentStep != Step.Evidage) { OnPropertyChanged(nameof(InsertConform)); return; }
            ReplaceInsert(piece with { Conform = value }, value
                ? Loc.T("« {0} » épouse le modèle", piece.Name)
                : Loc.T("« {0} » rigide", piece.Name));
        }
    }

    public string InsertSizeText
    {
        get
        {
            var piece = SelectedInsert;
            if (piece is null) return "";
            var s = piece.WorldBounds.Size;
            return FormatSize(s);
        }
    }

    /// <summary>La taille de la pièce, en pourcent de l'import. Une valeur non finie ou sous 1 % annule la frappe
    /// sans écraser le réglage.</summary>
    public double InsertScalePercent
    {
        get => (SelectedInsert?.Pose.Scale ?? 1) * 100;
        set
        {
            var piece = SelectedInsert;
            // Below 1 %, non-finite, or within 0.05 points of the current size, the entry is
            // ignored. For example, typing 150 sets scale 1.5.
            if (piece is null || !double.IsFinite(value) || value < 1 || Math.Abs(value - piece.Pose.Scale * 100) < 0.05)
            { OnPropertyChanged(nameof(InsertScalePercent)); return; }
            ReplaceInsert(Magnet.ScaleTo(piece, value / 100), Loc.T("Taille de « {0} »", piece.Name));
        }
    }

    /// <summary>L'enfoncement de la pièce collée, en mm.</summary>
    public double InsertSink
    {
        get => SelectedInsert?.Sink ?? 0.15;
        set
        {
            var piece = SelectedInsert;
            // Sink depth only applies to an attached piece. MinSink and MaxSink bound the slider,
            // not this setter.
            if (piece is null || !piece.Attached || !double.IsFinite(value) || Math.Abs(value - piece.Sink) < 0.0001)
            { OnPropertyChanged(nameof(InsertSink)); return; }
            ReplaceInsert(Magnet.WithSink(piece, value), Loc.T("Enfoncement de « {0} »", piece.Name));
        }
    }

    /// <summary>Le rappel des façons de tenir la pièce, à l'étape 1.</summary>
    public string InsertMouseHelp => CurrentStep != Step.Evidage || !HasInserts || XRay ? "" : Loc.T(
        "Pièce insérée : glisser = la faire glisser sur le modèle · Maj + glisser = la décoller · Clic droit = ses actions · Ctrl + molette = sa taille");

    /// <summary>Les bornes de l'enfoncement, pour le curseur.</summary>
    public double MinSink => 0.02;
    public double MaxSink => 3;

    /// <summary>Réaffiche tout le panneau de la pièce sélectionnée.</summary>
    private void RefreshInsertPanel()
    {
        OnPropertyChanged(nameof(SelectedInsert));
        OnPropertyChanged(nameof(HasInserts));
        OnPropertyChanged(nameof(IsInsertSelected));
        OnPropertyChanged(nameof(IsInsertAttached));
        OnPropertyChanged(nameof(IsInsertFree));
        OnPropertyChanged(nameof(InsertRows));
        OnPropertyChanged(nameof(SelectedInsertRow));
        OnPropertyChanged(nameof(InsertStatus));
        OnPropertyChanged(nameof(InsertSizeText));
        OnPropertyChanged(nameof(InsertScalePercent));
        OnPropertyChanged(nameof(InsertSink));
        OnPropertyChanged(nameof(InsertConform));
        OnPropertyChanged(nameof(InsertMouseHelp));
        NotifyInsertCommands();
    }

    private void NotifyInsertCommands()
    {
        InsertStlCommand.NotifyCanExecuteChanged();
        MoveInsertCommand.NotifyCanExecuteChanged();
        ScaleInsertToolCommand.NotifyCanExecuteChanged();
        RotateInsertToolCommand.NotifyCanExecuteChanged();
        FlipInsertCommand.NotifyCanExecuteChanged();
        ResetInsertCommand.NotifyCanExecuteChanged();
        DetachInsertCommand.NotifyCanExecuteChanged();
        AttachInsertCommand.NotifyCanExecuteChanged();
        DeleteInsertCommand.NotifyCanExecuteChanged();
        ScaleInsertByCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Abandonne tout geste en cours sur les pièces et retire une sélection devenue orpheline.</summary>
    private void ResetInsertState()
    {
        _live = null;
        _gestureFrom = null;
        _freeBase = null;
        _ringAxis = -1;
        _wheelTimer?.Stop();
        MagnetActive = false;
        // A selection whose piece is no longer in the list is dropped, so SelectedInsert never
        // points to nothing.
        if (SelectedInsertId is not null && SelectedInsert is null) SelectedInsertId = null;
        InsertTool = InsertTool.None;
        RefreshInsertPanel();
        InsertsChanged?.Invoke();
    }

    private Bvh? ReadyTree()
    {
        var mesh = Project.BaseModel;
        if (mesh.TriangleCount == 0) return null;
        // A tree already built, or a model of at most 60 000 triangles, is used at once. A larger
        // model gets its tree built in the background and null is returned meanwhile, so callers
        // must handle the magnet being unavailable.
        if (Magnet.HasTree(mesh) || mesh.TriangleCount <= 60_000) return Magnet.Tree(mesh);
        WarmMagnet();
        return null;
    }

    private bool _warming;

    /// <summary>Prépare en arrière-plan l'arbre du modèle et la forme des pièces avant le premier mouvement.</summary>
    private async void WarmMagnet()
    {
        var receiver = Project.BaseModel;
        // The pieces' meshes are copied into a list before the background work, which then never
        // reads Project.Inserts.
        var pieces = Project.Inserts.Select(i => i.Local).ToList();
        // Nothing to do when warming is already running, the model is empty, or the tree exists
        // and there are no pieces to prepare.
        if (_warming || receiver.TriangleCount == 0 || (Magnet.HasTree(receiver) && pieces.Count == 0)) return;
        _warming = true;
        try
        {
            using (Background(Loc.T("Préparation de l'aimant")))
                await Work.Run(() =>
                {
                    Magnet.Tree(receiver);
                    foreach (var mesh in pieces) PieceShape.Of(mesh);
                });
        }
        catch (Exception ex) { App.Log(ex); }
        finally { _warming = false; }
    }

    private bool CanInsertStl() => HasModel && !IsBusy;

    /// <summary>Importe une STL et la dépose à côté du modèle, à la distance de l'aimant, puis la fait suivre
    /// le curseur pour la poser.</summary>
    [RelayCommand(CanExecute = nameof(CanInsertStl))]
    private async Task InsertStl()
    {
        // Le geste en cours finit avant qu'un autre commence.
        if (InsertToolActive) EscapeInsert();
        // The remaining import count is only checked here. It is consumed later, once the piece
        // has been read and the model is unchanged, so a cancelled pick, an empty file or a model
        // swap costs nothing.
        if (!HasRemaining("stl.import", Loc.T("Imports STL"))) return; // rien n'est pris ni posé
        var path = PickStl();
        if (path is null) return;

        // Le modèle au moment de l'import : s'il change pendant la lecture, la pièce n'est pas posée.
        var receiver = Project.BaseModel;
        var empty = false;
        var piece = await RunBusyAsync(Loc.T("Insertion d'une pièce"), pr =>
        {
            pr.Report((Loc.T("Lecture du fichier"), 0.05));
            // File reading fills the progress range from 5 % to 60 %. For example, half the file
            // read shows 0.05 + 0.5 × 0.55 = 32.5 %.
            var mesh = StlIO.Load(path, new InlineProgress<double>(v => pr.Report((Loc.T("Lecture du fichier"), 0.05 + v * 0.55))));
            if (mesh.TriangleCount == 0) { empty = true; return null; }
            pr.Report((Loc.T("Analyse de la pièce (faces plates)"), 0.65));
            var magnet = Magnet.FromMesh(mesh, Path.GetFileNameWithoutExtension(path), path);
            PieceShape.Of(magnet.Local); // la forme de la pièce, préparée d'avance
            pr.Report((Loc.T("Préparation de l'aimant sur le modèle"), 0.8));
            Magnet.Tree(receiver);
            return magnet;
        });
        if (piece is null)
        {
            if (empty) MessageBox.Show(Loc.T("Ce fichier ne contient aucun triangle."), "SolbeZa");
            return;
        }
        // Reference comparison: any replacement of BaseModel during the read, even with an equal
        // mesh, abandons the insert.
        if (!ReferenceEquals(receiver, Project.BaseModel)) return; // nouveau modèle pendant la lecture
        if (!await Consume("stl.import")) return;

        piece = Magnet.PlaceBeside(piece, Project.ModelBounds, AttractionDistance);
        // Duplicate names get a number starting at 2, always built on the imported name. For
        // example, "Ring", then "Ring 2", then "Ring 3".
        var j = 2;
        var name = piece.Name;
        while (Inserts.Any(i => i.Name == name)) name = $"{piece.Name} {j++}";
        piece = piece with { Name = name, Conform = true };
        // If the list cannot be applied, the piece is neither selected nor carried.
        if (!await ApplyInserts([.. Inserts, piece], Loc.T("Insertion de « {0} »", name))) return;
        SelectedInsertId = piece.Id;
        StartCarry();
        ShowToast(Loc.T("« {0} » est à côté du modèle. Approchez-la : elle s'y colle comme un aimant. Clic pour la poser, Échap pour la laisser là.", name), 4500, false);
    }
}

/// <summary>Le modèle qu'un calcul d'évidage a pris : un autre modèle rend son résultat périmé.</summary>
internal sealed record ModelSource(Mesh Model);
