/*
 * Keeps the main view model consistent when one of its observable properties changes, using the
 * partial change hooks that the MVVM toolkit's generated setters call. Each hook refreshes derived
 * panels and texts, raises change notifications for computed properties, and tells the scene what
 * to redraw by passing SceneChange flags to Notify. The old/new hooks track staleness: a result
 * that goes from a value to null marks its stage as stale. Selection hooks keep cut and hole, and
 * branch and sprue, mutually exclusive. Step changes settle pending insert gestures and may start
 * a fuse of the composed piece.
 */
using JalneLor.App;
using System.Collections.Generic;
using System.Linq;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{

/// <summary>Vrai une fois une pièce ouverte (change l'en-tête).</summary>
[ObservableProperty] private bool _hasBackground;

[ObservableProperty] private double _journeyProgress;

[ObservableProperty] private string _stepBanner = "Tirez votre arbre, ou raclez une vieille cavité !";

/// <summary>Aide ouverte.</summary>
[ObservableProperty] private bool _helpOpen;

/// <summary>Kicker de section de l'inspecteur (au-dessus du titre).</summary>
[ObservableProperty] private string _inspectorKicker = "";

[ObservableProperty] private string _inspectorChip = "";

/// <summary>Icône en tête de l'inspecteur.</summary>
[ObservableProperty] private string _inspectorIcon = ">";

[ObservableProperty] private string _actionBar = "";

/// <summary>Pièce tenue à la main, pas encore posée. <c>null</c> hors insertion.</summary>
[ObservableProperty] private PlacedFeature? _carried;

/// <summary>Évent sélectionné dans la liste. <c>null</c> sans évent choisi.</summary>
[ObservableProperty] private VentPatch? _selectedVent;

/// <summary>
/// Turned off whenever placing starts or X-ray is switched on.
/// </summary>
[ObservableProperty] private bool _sectionOn;

[ObservableProperty] private double _sectionOffset;

[ObservableProperty] private bool _sectionFlip;

/// <summary>
/// Turned off whenever placing starts.
/// </summary>
[ObservableProperty] private bool _finalOn;

partial void OnBranchModeChanged(bool value)
{
    OnPropertyChanged(nameof(PlacementHint));
    RefreshBranchPanel();
}

partial void OnSelectedBranchChanged(Branch? value)
{
    // Selecting a branch clears the sprue selection. Clearing the branch leaves the sprue
    // selection as it is.
    if (value != null)
        SelectedSprue = null;
    // The handle index belongs to the previous branch, so it is reset before the panel is
    // refreshed.
    SelectedHandle = HandleNone;
    RefreshBranchPanel();
    Notify(SceneChange.Selection);
}

partial void OnSelectedHandleChanged(int value)
{
    // A handle change is reported as an edit of the selected branch. Nothing is raised when no
    // branch is selected.
    if (SelectedBranch != null)
        FeatureEdited?.Invoke(SelectedBranch);
}

partial void OnMetalSimChanged(MetalResult? value)
{
    RefreshMetalInfo();
    RefreshSteps();
    Notify(SceneChange.Simulation);
}

partial void OnMetalSimChanged(MetalResult? oldValue, MetalResult? newValue)
{
    // A new result clears the stale flag, and losing a result sets it. Going from null to null
    // leaves the flag unchanged. RefreshStepStates runs after the flag is updated.
    if (newValue != null)
        _metalStale = false;
    else if (oldValue != null)
        _metalStale = true;
    RefreshStepStates();
}

partial void OnMetalLevelChanged(double value)
{
    RefreshInjected();
    Notify(SceneChange.Simulation);
}

partial void OnMetalVacuumChanged(bool value)
{
    // Toggling vacuum reruns the simulation only when a result already exists.
    if (MetalSim != null)
        RunMetalSimulation();
}

partial void OnCurrentStepChanged(Step value)
{
    // Only items whose Step equals the new step stay selected.
    foreach (StepItem item in Steps)
        item.IsSelected = item.Step == value;
    // Placing mode and any carried piece are dropped so they do not carry over into the new step.
    IsPlacing = false;
    RefreshOutdatedHollow();
    CancelCarry();
    RefreshCalcs();
    RefreshStepView();
    OnPropertyChanged(nameof(PlacementHint));
    OnPropertyChanged(nameof(CanPlace));
    Notify(SceneChange.Features | SceneChange.View);
}

partial void OnCurrentStepChanged(Step oldValue, Step newValue)
{
    OnPropertyChanged(nameof(InsertMouseHelp));
    NotifyInsertCommands();
    // Entering Modele only raises InsertsChanged, and only when the project has a receiver. The
    // early return skips the fuse check below.
    if (newValue == Step.Modele)
    {
        if (Project.Receiver != null)
            InsertsChanged?.Invoke();
        return;
    }
    if (oldValue == Step.Modele)
    {
        // A pending wheel adjustment with no gesture origin is committed. Otherwise, a live insert
        // or an active insert tool is cancelled.
        if ((_wheelTimer?.IsEnabled ?? false) && _gestureFrom == null)
            CommitWheel();
        else if (_live != null || InsertTool != InsertTool.None)
            CancelInsertTool();
        // Unattached inserts are counted for the warning. For example, 3 free inserts show the
        // plural message with 3, while 1 shows the singular message.
        int free = Inserts.Count(i => !i.Attached);
        if (free > 0)
            ShowToast(free == 1
                ? Loc.T("Une pièce insérée est encore libre : elle ne fait pas partie de la pièce. Collez-la ou supprimez-la à l'étape Modèle.")
                : Loc.T("{0} pièces insérées sont encore libres : elles ne font pas partie de la pièce. Collez-les ou supprimez-les à l'étape Modèle.", free),
                4500, false, "", null);
        InsertsChanged?.Invoke();
    }
    // Any step change except entering Modele fuses when the composition is stale.
    if (Project.ComposedStale)
        FuseSoon();
}

partial void OnIsBusyChanged(bool oldValue, bool newValue)
{
    NotifyInsertCommands();
    // A fuse requested while busy is started once busy ends.
    if (!newValue && _fuseWanted)
        FuseSoon();
}

partial void OnIsPlacingChanged(bool value)
{
    if (value)
    {
        SectionOn = false;
        FinalOn = false;
    }
    OnPropertyChanged(nameof(PlacementHint));
}

partial void OnIsPlacingChanged(bool oldValue, bool newValue)
{
    RefreshPlacingButtons();
}

partial void OnXRayChanged(bool value)
{
    // X-ray and the section view exclude each other.
    if (value)
        SectionOn = false;
    Notify(SceneChange.View);
}

partial void OnXRayChanged(bool oldValue, bool newValue)
{
    OnPropertyChanged(nameof(InsertMouseHelp));
}

partial void OnShowFeaturesChanged(bool value)
{
    Notify(SceneChange.Features);
}

partial void OnHasModelChanged(bool oldValue, bool newValue)
{
    NotifyInsertCommands();
}

partial void OnSelectedAlloyChanged(Alloy value)
{
    RefreshInfo();
    RefreshHollowInfo();
    RefreshExportInfo();
    RefreshMetalInfo();
    RefreshSteps();
}

partial void OnSelectedCutChanged(CutPlane? value)
{
    if (value != null)
        SelectedHole = null;
    OnPropertyChanged(nameof(IsCutSelected));
    OnPropertyChanged(nameof(CutOffset));
    RefreshCutAngles();
    Notify(SceneChange.Selection);
}

partial void OnCutPreviewChanged(List<List<Mesh>>? value)
{
    RefreshCutApplied();
    // A preview of 3 part lists gives "3 parties", and a single list gives "1 partie". A null
    // preview gives an empty summary.
    CutSummary = value == null ? "" : value.Count > 1 ? Loc.T("{0} parties", value.Count) : Loc.T("1 partie");
    CutParts.Clear();
    if (value != null)
    {
        for (int i = 0; i < value.Count; i++)
        {
            // A cached volume is used when _cutVolumes has an entry at this index. Otherwise, the
            // signed volumes of the part's meshes are summed.
            double volume = _cutVolumes != null && i < _cutVolumes.Count
                ? _cutVolumes[i]
                : value[i].Sum(m => m.SignedVolume());
            CutParts.Add(new CutPartRow
            {
                Index = i,
                Name = value.Count == 1 ? Loc.T("Pièce entière") : Loc.T("Partie {0}", i + 1),
                Detail = Loc.T("{0} mm³ · {1} g en {2}", Fr.N(volume, 1), Fr.N(SelectedAlloy.Grams(volume), 2), SelectedAlloy.Label),
                ColorIndex = i,
                CanTake = value.Count > 1,
            });
        }
    }
    Notify(SceneChange.CutPreview);
}

partial void OnResultChanged(BuildResult? value)
{
    RefreshExportInfo();
    RefreshSteps();
    Notify(SceneChange.Result);
}

partial void OnResultChanged(BuildResult? oldValue, BuildResult? newValue)
{
    if (newValue != null)
        _resultStale = false;
    else if (oldValue != null)
        _resultStale = true;
    RefreshStepStates();
}

partial void OnShowResultChanged(bool value)
{
    Notify(SceneChange.Result);
}

partial void OnSimulateStonesChanged(bool value)
{
    // When the stone count exceeds what the license allows, the switch is set back to false and
    // the denial shows the count and limit. Setting it back re-enters this hook with false, which
    // only notifies features.
    if (value && !StoneSimulationAllowed(out long stones))
    {
        SimulateStones = false;
        long? limit = License.Limit("stone.simulate");
        Deny(new Decision(false,
            Loc.T("Cette pièce porte {0} pierres ; votre pack en simule {1} au plus. Le pack Full simule toutes les pierres.", stones, limit),
            null, "full"), null);
        return;
    }
    Notify(SceneChange.Features);
}

partial void OnHoleModeChanged(bool value)
{
    RefreshPlacingButtons();
}

partial void OnSelectedHoleChanged(DrillHole? value)
{
    // Selecting a hole clears the cut selection, mirroring OnSelectedCutChanged.
    if (value != null)
        SelectedCut = null;
    OnPropertyChanged(nameof(EditedHole));
    OnPropertyChanged(nameof(IsHoleSelected));
    OnPropertyChanged(nameof(HoleAxis));
    OnPropertyChanged(nameof(HoleInfo));
    OnPropertyChanged(nameof(HoleHeightMax));
    OnPropertyChanged(nameof(HoleHeight));
    OnPropertyChanged(nameof(HoleHeightAvailable));
    Notify(SceneChange.Selection);
}

partial void OnHollowStaleChanged(bool value)
{
    // Only the change to stale schedules an update. Clearing the flag does nothing here.
    if (value)
        ScheduleHollowUpdate();
}
}
