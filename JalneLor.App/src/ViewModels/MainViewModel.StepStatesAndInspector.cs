/*
 * Works out the status of a nine-step casting workflow from the project and its cached results,
 * and exposes short summary strings ("tiles") for each stage's panel plus a right-edge inspector
 * for the selected or next element. Property changes on the view model pass through OnSelfChanged,
 * which drops the names the refresh writes itself and queues one background-priority dispatcher
 * callback. That callback raises a change for every name in TileNames, rebuilds the inspector and
 * recomputes step states. Placing shares one IsPlacing switch, with PaveMode and BranchMode
 * choosing the element. Carrying snapshots an element's values before BeginGesture, and both
 * DropCarry and CancelCarry end that gesture.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel
{
    private void RefreshStepStates()
    {
        // SetState indexes Steps by the enum value, so with fewer than nine entries it would index
        // past the end; until the list is filled there is nothing to update.
        if (Steps.Count < 9) return;
        CastingProject p = Project;
        SetState(Step.Modele, HasModel ? "done" : "todo");
        // With hollowing on, "review" means it is enabled but HollowData is not yet computed; with
        // it off, the step counts as done only once a lid is opened.
        SetState(Step.Evidage, Hollow.Enabled ? (p.HollowData != null ? "done" : "review") : (p.LidOpened ? "done" : "todo"));
        SetState(Step.Nids, p.Vents.Count > 0 ? "done" : "todo");
        SetState(Step.Sertis, p.Stones.Count + p.Paves.Count > 0 ? "done" : "todo");
        // The cut step is done as soon as any enabled cut, any hole or any applied cut exists.
        SetState(Step.Decoupe, p.Cuts.Any(c => c.Enabled) || p.Holes.Count > 0 || p.AppliedCuts.Count > 0 ? "done" : "todo");
        SetState(Step.Tiges, p.Sprues.Count > 0 ? "done" : "todo");
        SetState(Step.Simulation, Simulation != null ? "done" : (_simStale ? "review" : "todo"));
        SetState(Step.Coulee, MetalSim != null ? "done" : (_metalStale ? "review" : "todo"));
        SetState(Step.Export, Result != null ? "done" : (_resultStale ? "review" : "todo"));

        // For example, six done steps give "6/9" and a progress of about 0.667.
        int done = Steps.Count(s => s.State == "done");
        JourneyText = $"{done}/9";
        JourneyProgress = done / 9.0;

        // A banner appears only for the current step and only in its "needs rerun" case; every
        // other case clears it to "".
        StepBanner = CurrentStep switch
        {
            Step.Evidage when HasModel && Hollow.Enabled && p.HollowData == null
                => Loc.T("Le modèle a changé : l'évidage se met à jour tout seul en arrière-plan."),
            Step.Simulation when Simulation == null && _simStale
                => Loc.T("Le projet a changé depuis la dernière simulation : relancez-la pour un résultat à jour."),
            Step.Coulee when MetalSim == null && _metalStale
                => Loc.T("Le projet a changé depuis la dernière simulation de la coulée : relancez-la pour un résultat à jour."),
            Step.Export when Result == null && _resultStale
                => Loc.T("Le projet a changé depuis la dernière construction : reconstruisez la pièce avant d'enregistrer les STL."),
            _ => "",
        };
    }

    /// <summary>
    /// Relies on Steps being ordered by the Step enum's integer values.
    /// </summary>
    private void SetState(Step s, string state) => Steps[(int)s].State = state;

    private void ForgetStale()
    {
        _simStale = _metalStale = _resultStale = false;
        RefreshStepStates();
    }

    // === The panel of the current stage =================================================================
    public string OpenTile
    {
        // Each step remembers its own open tile in _openTiles; a step never opened reads as "",
        // meaning no tile is open.
        get => _openTiles.TryGetValue(CurrentStep, out var k) ? k : "";
        set
        {
            // Null is treated as "", so assigning null while nothing is open raises no
            // notification.
            if (OpenTile == (value ?? "")) return;
            _openTiles[CurrentStep] = value ?? "";
            OnPropertyChanged(nameof(OpenTile));
        }
    }

    /// <summary>
    /// Clicking the open tile closes it; clicking another switches to it.
    /// </summary>
    [RelayCommand] private void ToggleTile(string key) => OpenTile = OpenTile == key ? "" : key;
    [RelayCommand] private void OpenTileKey(string key) => OpenTile = key;
    [RelayCommand] private void CloseTile() => OpenTile = "";

    public string TileInserts
    {
        get
        {
            var list = Inserts;
            if (list.Count == 0) return Loc.T("Aucune pièce");
            int attached = list.Count(i => i.Attached);
            int loose = list.Count - attached;
            // For example, 2 attached and 1 loose gives "2 collée{1} · 1 libre{3}", with S filling
            // each plural suffix from Loc.Pl.
            if (attached > 0 && loose > 0) return Loc.T("{0} collée{1} · {2} libre{3}", attached, S(attached), loose, S(loose));
            return attached > 0 ? Loc.T("{0} collée{1} au modèle", attached, S(attached)) : Loc.T("{0} libre{1}", loose, S(loose));
        }
    }

    public string TileSize => HasModel ? Dimensions : Loc.T("Pas de modèle");
    public string TileAlloy => SelectedAlloy.Label;
    public string TileWall => Loc.T("{0} mm", Fr.N(Hollow.WallThickness, 2));
    /// <summary>
    /// 0 reads fast and 2 fine; 1 and any other value read normal.
    /// </summary>
    public string TileQuality => HollowQuality switch { 0 => Loc.T("Rapide"), 2 => Loc.T("Fine"), _ => Loc.T("Normale") };

    public string TileHollow => HollowSummary.Length > 0 ? HollowSummary : Loc.T("Pièce pleine");
    public string TileVents => Counted(Project.Vents.Count, Loc.T("nid"), Loc.T("nids"), Loc.T("Aucun nid"));
    public string TileLid
    {
        get
        {
            var probe = ReadyProbe;
            // With a ready probe, vents linked by VentNetwork.Groups count once per group that
            // holds a lid vent, so two linked lid vents count as one; without a probe each lid
            // vent counts separately.
            int n = probe != null
                ? VentNetwork.Groups(Project.Vents.ToList(), probe).Count(g => g.Any(v => v.Lid))
                : Project.Vents.Count(v => v.Lid);
            return Counted(n, Loc.T("couvercle"), Loc.T("couvercles"), Loc.T("Aucun couvercle"));
        }
    }
    public string TileFinal => FinalOn ? Loc.T("Affichée") : Loc.T("Pièce finale");

    public string TileStones
    {
        get
        {
            // Only non-zero counts are joined: Counted returns "" for zero here and Where drops
            // it, so 3 stones and no paves give "3 pierres".
            if (Project.Stones.Count + Project.Paves.Count == 0) return Loc.T("Aucune pierre");
            return string.Join(" · ", new[]
            {
                Counted(Project.Stones.Count, Loc.T("pierre"), Loc.T("pierres"), ""),
                Counted(Project.Paves.Count, Loc.T("pavé"), Loc.T("pavés"), ""),
            }.Where(t => t.Length > 0));
        }
    }
    public string TileGem => !SimulateStones ? Loc.T("Non affichée") : GemName;
    /// <summary>
    /// Any style other than Grains or SansGriffe reads as prongs.
    /// </summary>
    public string TileSetting => EditedStone.Style switch
    {
        SettingStyle.Grains => Loc.T("Grains × {0}", EditedStone.ProngCount),
        SettingStyle.SansGriffe => Loc.T("Sans griffe"),
        _ => Loc.T("Griffes × {0}", EditedStone.ProngCount),
    };
    public string TileSeat => Loc.T("Jour {0} × pierre", Fr.N(EditedStone.HoleRatio, 2));
    public string TileCuts => Counted(Project.Cuts.Count, Loc.T("plan"), Loc.T("plans"), Loc.T("Aucun plan"));
    /// <summary>
    /// CutSummary wins when set; otherwise enabled cuts not yet applied read as pending.
    /// </summary>
    public string TileParts => CutSummary.Length > 0
        ? CutSummary
        : (Project.Cuts.Any(c => c.Enabled) ? Loc.T("À appliquer") : Loc.T("Une seule pièce"));
    public string TileHoles => Counted(Project.Holes.Count, Loc.T("trou"), Loc.T("trous"), Loc.T("Aucun trou"));

    public string TileTree => TreeDirection;
    public string TileSprues => Counted(Project.Sprues.Count, Loc.T("tige"), Loc.T("tiges"), Loc.T("Aucune tige"));
    public string TileBranches => Counted(Project.Branches.Count, Loc.T("branche"), Loc.T("branches"), Loc.T("Aucune branche"));
    public string TileSprueSettings => Loc.T("Ø {0} mm · {1} mm", Fr.N(NewSprue.Diameter, 2), Fr.N(NewSprue.Length, 2));

    public string TileVacuum => Vacuum ? Loc.T("Sous vide") : Loc.T("Sans vide");
    public string TileSim => Simulation == null ? Loc.T("Pas encore lancée") : (SimOk ? Loc.T("{0} rempli", SimFill) : Loc.T("À surveiller"));
    /// <summary>
    /// Warns only once a simulation exists.
    /// </summary>
    public bool TileSimWarn => Simulation != null && !SimOk;
    public string TileFixes
    {
        // Counts only the advices that are not problems, which are the proposals.
        get => Counted(SimAdvices.Count(a => !a.IsProblem), Loc.T("proposition"), Loc.T("propositions"), Loc.T("Aucune proposition"));
    }

    /// <summary>
    /// The level is a fraction shown as a percentage, e.g. 0.456 gives "46 %"; Math.Round rounds
    /// midpoints to even.
    /// </summary>
    public string TilePlaster => $"{System.Math.Round(PlasterLevel * 100)} %";

    public string TileMetalVacuum => MetalVacuum ? Loc.T("Sous vide") : Loc.T("Sans vide");
    public string TileMetal
    {
        get
        {
            if (MetalSim == null) return Loc.T("Pas encore lancée");
            // The empty "none" text is never shown here because the count is non-zero on this
            // branch.
            return MetalAdvices.Count == 0 ? Loc.T("Bien nourrie") : Counted(MetalAdvices.Count, Loc.T("zone à surveiller"), Loc.T("zones à surveiller"), "");
        }
    }
    public bool TileMetalWarn => MetalSim != null && MetalAdvices.Count > 0;
    public string TileGold => MetalSim != null ? GoldTotal : Loc.T("Après la simulation");

    public string TilePour => $"{System.Math.Round(MetalLevel * 100)} %";

    /// <summary>
    /// Shows only the text before the first " · " of ResultSummary.
    /// </summary>
    public string TileNeeded => Result != null ? ResultSummary.Split(" · ")[0] : Loc.T("Après la construction");
    public string TileBuilt => Result == null ? Loc.T("Pas encore construite") : (ShowResult ? Loc.T("Affichée") : Loc.T("Masquée"));
    public string TileFiles => Result != null ? Counted(Result.Parts.Count, Loc.T("partie"), Loc.T("parties"), "") : Loc.T("Après la construction");
    public string TileNotes => Result != null
        ? (ResultNotes.Length > 0 ? Loc.T("À lire") : Loc.T("Rien à signaler"))
        : Loc.T("Après la construction");

    private static string S(int n) => Loc.Pl(n);
    /// <summary>
    /// Zero gives the "none" text, 1 the singular and larger counts the plural, e.g. 3 gives "3
    /// nids".
    /// </summary>
    private static string Counted(int n, string one, string many, string none) => n == 0 ? none : $"{n} {(n > 1 ? many : one)}";

    // === One queued refresh of the tiles, the inspector and the step states ==============================
    private void QueueUiRefresh()
    {
        // Collapses a burst of changes into a single queued callback.
        if (_uiQueued) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;          // headless host: nothing to redraw
        _uiQueued = true;

        // Background priority lets pending input and rendering run before the tiles are re-raised.
        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Clearing the flag first lets a change made after this callback starts queue a fresh
            // refresh.
            _uiQueued = false;
            // While set, OnSelfChanged ignores the notifications the tile, inspector and
            // step-state setters raise; finally resets it even if the refresh throws.
            _uiRefreshing = true;
            try
            {
                foreach (string tile in TileNames) OnPropertyChanged(tile);
                RefreshInspector();
                RefreshStepStates();
            }
            finally { _uiRefreshing = false; }
        });
    }

    // === Every property change of this view model queues one refresh =====================
    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name, as sent for an all-properties change, becomes "" and so still queues a
        // refresh.
        string n = e.PropertyName ?? "";
        // Properties written by the refresh itself never queue another one.
        bool stage = n.StartsWith("Tile", System.StringComparison.Ordinal)
                  || n.StartsWith("Inspector", System.StringComparison.Ordinal)
                  || n.StartsWith("Pill", System.StringComparison.Ordinal);
        if (!stage)
        {
            // ViewHint must be in this list because this handler raises it itself below.
            stage = n is "BusyText" or "BusyProgress" or "BusyTime" or "ActionBar" or "Toast" or "ViewHint";
        }
        if (stage)
        {
            return;
        }
        if (_uiRefreshing)
        {
            return; // The refresh writes back into these -- re-entry is just work.
        }

        // ViewHint is computed from these four, so their change is forwarded to it.
        if (n is "InsertHint" or "PlacementHint" or "IsPlacing" or "Carried")
        {
            OnPropertyChanged(nameof(ViewHint));
        }

        // The four Placing flags are derived from these, so bound toggles update with them.
        if (n is "IsPlacing" or "PaveMode" or "BranchMode")
        {
            OnPropertyChanged(nameof(PlacingStone));
            OnPropertyChanged(nameof(PlacingPave));
            OnPropertyChanged(nameof(PlacingSprue));
            OnPropertyChanged(nameof(PlacingBranch));
        }

        QueueUiRefresh();
    }

    // === Placing: one mode, and which element the next click makes =======================
    public bool PlacingStone
    {
        // Stone and pave placing share IsPlacing; PaveMode decides which one the next click makes.
        get => IsPlacing && CurrentStep == Step.Sertis && !PaveMode;
        // Arming picks the mode first; disarming only clears IsPlacing and leaves PaveMode as it
        // was.
        set { if (value) PaveMode = false; IsPlacing = value; }
    }

    public bool PlacingPave
    {
        get => IsPlacing && CurrentStep == Step.Sertis && PaveMode;
        set { if (value) PaveMode = true; IsPlacing = value; }
    }

    public bool PlacingSprue
    {
        get => IsPlacing && CurrentStep == Step.Tiges && !BranchMode;
        set { if (value) BranchMode = false; IsPlacing = value; }
    }

    public bool PlacingBranch
    {
        get => IsPlacing && CurrentStep == Step.Tiges && BranchMode;
        set { if (value) BranchMode = true; IsPlacing = value; }
    }

    // === The right-edge inspector ========================================================
    private void RefreshInspector()
    {
        bool placing = IsPlacing;
        // Picks the inspector panel: on the setting step a selected pave, or pave placing with no
        // stone selected, shows "pave"; otherwise a selected stone or any placing shows "stone".
        string open = CurrentStep switch
        {
            Step.Modele when SelectedInsert != null => "insert",
            Step.Nids when SelectedVent != null || placing => "vent",
            Step.Sertis => SelectedPave != null || (placing && PaveMode && SelectedStone == null) ? "pave"
                         : SelectedStone != null || placing ? "stone" : "",
            Step.Decoupe => SelectedHole != null || PlacingHole ? "hole"
                          : SelectedCut != null ? "cut" : "",
            Step.Tiges => SelectedBranch != null || (placing && BranchMode && SelectedSprue == null) ? "branch"
                        : SelectedSprue != null || placing ? "sprue" : "",
            _ => "",
        };

        // The model step selects inserts; every other step goes through SelectedFeature.
        bool selected = CurrentStep == Step.Modele
            ? SelectedInsert != null
            : SelectedFeature != null;

        // When nothing is selected, the unguarded row of the same key shows the settings for the
        // next element to place.
        var (title, kicker, chip, icon) = open switch
        {
            "insert" when SelectedInsert is { } ins =>
                (Loc.T("PIÈCE INSÉRÉE"), ins.Name, ins.Attached ? Loc.T("collée") : Loc.T("libre"), "magnet"),
            "vent" when SelectedVent is { } vent =>
                (Loc.T("NID D'ABEILLE"), vent.Name, vent.Lid ? Loc.T("couvercle") : "", "hex"),
            "vent" => (Loc.T("PROCHAINS NIDS"), Loc.T("Réglages des nids à poser"), "", "hex"),
            "stone" when SelectedStone is { } stone =>
                (Loc.T("PIERRE"), stone.Name, StyleName(stone.Style), "gem"),
            "stone" => (Loc.T("PROCHAINES PIERRES"), Loc.T("Réglages des pierres à poser"), StyleName(NewStone.Style), "gem"),
            "pave" when SelectedPave is { } pave =>
                (Loc.T("PAVÉ"), pave.Name, "", "hex"),
            "pave" => (Loc.T("PROCHAINS PAVÉS"), Loc.T("Réglages des pavés à poser"), "", "hex"),
            "cut" when SelectedCut is { } cut =>
                (Loc.T("PLAN DE COUPE"), cut.Name, cut.Enabled ? Loc.T("coché") : Loc.T("non coché"), "scissors"),
            "hole" when SelectedHole is { } hole =>
                (Loc.T("TROU"), hole.Name, hole.Through ? Loc.T("traversant") : Loc.T("borgne"), "drill"),
            "hole" => (Loc.T("PROCHAINS TROUS"), Loc.T("Réglages des trous à percer"), NewHole.Through ? Loc.T("traversant") : Loc.T("borgne"), "drill"),
            "sprue" when SelectedSprue is { } sprue =>
                (Loc.T("TIGE DE COULÉE"), sprue.Name, Loc.T("Ø {0} mm", Fr.N(sprue.Diameter, 2)), "sprue"),
            "sprue" => (Loc.T("PROCHAINES TIGES"), Loc.T("Réglages des tiges à poser"), Loc.T("Ø {0} mm", Fr.N(NewSprue.Diameter, 2)), "sprue"),
            "branch" when SelectedBranch is { } branch =>
                (Loc.T("BRANCHE DE LIAISON"), branch.Name, Loc.T("Ø {0} mm", Fr.N(branch.Diameter, 2)), "branch"),
            "branch" => (Loc.T("PROCHAINES BRANCHES"), Loc.T("Réglages des branches"), "", "branch"),
            _ => ("", "", "", "cube"),
        };
        // The heading from the tuple goes into InspectorKicker and the element name into
        // InspectorTitle.
        Inspector = open;
        InspectorKicker = title;
        InspectorTitle = kicker;
        OnPropertyChanged(nameof(GemTargetText));
        InspectorChip = chip;
        InspectorIcon = icon;
        // The action bar shows only for a selected element, and not while a place tool is armed
        // (bar the branch tool on the sprue stage).
        ActionBar = selected && (!placing || ((open is "sprue" or "branch") && BranchMode)) ? open : "";
    }

    /// <summary>
    /// Lower-case labels for the inspector chip; unknown styles read as prongs.
    /// </summary>
    private static string StyleName(SettingStyle s) => s switch
    {
        SettingStyle.Grains => Loc.T("grains"),
        SettingStyle.SansGriffe => Loc.T("sans griffe"),
        _ => Loc.T("griffes")
    };

    [RelayCommand]
    private void CloseInspector()
    {
        // A first close only disarms the place tool; a second one clears the selection.
        if (IsPlacing)
        {
            IsPlacing = false;
            return;
        }

        if (CurrentStep == Step.Modele)
        {
            // The insert tool is left through EscapeInsert before the insert selection is cleared.
            if (InsertToolActive)
            {
                EscapeInsert();
            }

            SelectedInsertId = null;
        }
        else
        {
            ClearSelection();
        }
    }

    [RelayCommand]
    private void PivotSelected()
    {
        if (SelectedHole != null)
        {
            // A selected hole takes precedence over a cut; its axis cycles S, X, Y, Z and back to
            // S, and any other value restarts at S.
            string next = HoleAxis switch { "S" => "X", "X" => "Y", "Y" => "Z", _ => "S" };
            HoleAxis = next;
            return;
        }

        if (SelectedCut is { } cut)
        {
            // Cut axes cycle Z, X, Y and back to Z, going through SetCutAxisCommand instead of
            // assigning the axis directly.
            string next = cut.Axis switch { "Z" => "X", "X" => "Y", _ => "Z" };
            SetCutAxisCommand.Execute(next);
        }
    }

    [RelayCommand]
    private void CarrySelected()
    {
        // The same command toggles: pressing it while carrying drops the element where it is.
        if (Carried != null)
        {
            DropCarry();
            return;
        }

        var feature = SelectedFeature;
        // Branches cannot be carried.
        if (feature == null || feature is Branch) return;

        // Placing is disarmed and the values are snapshotted before the gesture starts, so Esc can
        // restore the exact pick-up state.
        IsPlacing = false;
        _carryFrom = Values(feature);
        BeginGesture();
        Carried = feature;
    }

    public void DropCarry()
    {
        // Returning early keeps EndGesture from running without a matching BeginGesture.
        if (Carried == null) return;

        Carried = null;
        _carryFrom = null;
        EndGesture();
    }

    // Esc gives the element back the values it was picked up with.
    public void CancelCarry()
    {
        var feature = Carried;
        if (feature == null) return;

        // Values are restored only when a snapshot was taken; the gesture ends either way.
        if (_carryFrom is { } from) Apply(feature, from);
        Carried = null;
        _carryFrom = null;
        EndGesture();
    }

    public string ViewHint
    {
        // Precedence: the carry hint, then the insert hint, then the placement hint with its Esc
        // suffix, which shows only while placing.
        get
        {
            if (Carried != null)
            {
                return Loc.T("Déplacez la souris : l'élément suit la surface · Clic pour le poser · Échap pour annuler");
            }
            if (InsertHint.Length > 0)
            {
                return InsertHint;
            }

            if (!IsPlacing || PlacementHint.Length <= 0)
            {
                return "";
            }

            return PlacementHint + Loc.T(" · Échap pour arrêter");
        }
    }

    // === Vents =============================================================================
    public VentPatch EditedVent => SelectedVent ?? NewVent;
    public bool IsVentSelected => SelectedVent != null;
}
