/*
 * Keeps derived state in step when the view model's generated observable properties change. Each
 * hook raises PropertyChanged for computed properties that read the changed value, refreshes the
 * matching panels or texts, and calls Notify with SceneChange flags that name what must be
 * redrawn. Several hooks keep two selections exclusive by clearing the other one, which runs that
 * property's own hook in turn. Turning on the section view or the final view follows one pattern:
 * it leaves placement mode, refreshes the hollow and starts a fuse when the composed project is
 * stale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnSelectedInsertIdChanged(Guid? value)
    {
        // With no id, or with an id that matches no insert, no insert tool can act, so the active
        // tool is dropped.
        if (!value.HasValue || SelectedInsert == null) InsertTool = InsertTool.None;
        RefreshInsertPanel();
        InsertsChanged?.Invoke();
    }
    partial void OnInsertToolChanged(InsertTool value)
    {
        InsertHint = value switch
        {
            InsertTool.Carry =>
                Loc.T("Déplacez la souris : la pièce suit. Sur le modèle ou tout près, elle s'y colle · Clic pour la poser · Échap pour annuler"),
            InsertTool.Scale =>
                Loc.T("Molette : agrandir ou réduire la pièce (Ctrl + molette marche aussi sans ce mode) · Échap pour terminer"),
            InsertTool.Rotate =>
                Loc.T("Tirez un anneau (X rouge, Y vert, Z bleu) pour incliner ou faire pivoter la pièce · Maj : pas de 15° · Échap pour terminer"),
            _ => "",
        };
        // These flags are computed from InsertTool, so bindings must be told that they changed.
        OnPropertyChanged(nameof(IsScaleTool));
        OnPropertyChanged(nameof(IsRotateTool));
        OnPropertyChanged(nameof(IsCarryTool));
        InsertsChanged?.Invoke();
    }

    partial void OnSimulationChanged(PlasterResult value)
    {
        RefreshSimInfo();
        RefreshSteps();
        Notify(SceneChange.Simulation);
    }

    
    partial void OnSimulationChanged(PlasterResult? oldValue, PlasterResult? newValue)
    {
        // Stale marks only a result that was discarded. A change from null to null keeps the flag
        // as it is, and any new result clears it.
        if (newValue != null) _simStale = false;
        else if (oldValue != null) _simStale = true;
        RefreshStepStates();
    }

    partial void OnVacuumChanged(bool value)
    {
        // A toggle reruns the simulation only when a result is already shown. Otherwise the
        // setting waits for the next run.
        if (Simulation != null) RunSimulation();
    }

    /// <summary>Le plâtre monte : le liquide est redessiné.</summary>
    partial void OnPlasterLevelChanged(double value) => Notify(SceneChange.Simulation);
    partial void OnLengthUnitChanged(string value)
    {
        OnPropertyChanged(nameof(SizeDecimals));
        OnPropertyChanged(nameof(SizeStep));
        RefreshInfo();
        RefreshSteps();
    }

    partial void OnSelectedSprueChanged(Sprue? value)
    {
        // A sprue and a branch can't both be selected.
        if (value != null) SelectedBranch = null;
        OnPropertyChanged(nameof(EditedSprue));
        OnPropertyChanged(nameof(IsSprueSelected));
        RefreshSprueAngles();
        RefreshBranchPanel();
        Notify(SceneChange.Selection);
    }
    partial void OnPaveModeChanged(bool value)
    {
        // Pave mode and hole mode can't both be on.
        if (value) _holeMode = false;
        StoneSelectionChanged(); OnPropertyChanged(nameof(PlacementHint));
    }
    /// <summary>
    /// Stone and pave selections are exclusive, and clearing the other one also runs its hook.
    /// </summary>
    partial void OnSelectedStoneChanged(StoneSeat? value) { if (value != null && SelectedPave != null) SelectedPave = null; StoneSelectionChanged(); }
    partial void OnSelectedPaveChanged(PaveZone? value) { if (value != null && SelectedStone != null) SelectedStone = null; StoneSelectionChanged(); }
    partial void OnBackgroundTextChanged(string value) => RefreshPill();
    partial void OnHasBackgroundChanged(bool value) => RefreshPill();
    partial void OnSelectedVentChanged(VentPatch? value) { OnPropertyChanged(nameof(EditedVent)); OnPropertyChanged(nameof(IsVentSelected)); RefreshVentInfo(); Notify(SceneChange.Selection); }
    partial void OnSectionOnChanged(bool value)
    {
        // The section view hides the X-ray and leaves placement mode.
        if (value) { XRay = false; IsPlacing = false; RefreshOutdatedHollow(); }
        Notify(SceneChange.Inner | SceneChange.Features | SceneChange.View);
        // Turning the section on while the composed project is stale starts a fuse.
        if (value && Project.ComposedStale) FuseSoon();
    }
    partial void OnSectionAxisChanged(string value)
    {
        // The valid range depends on the axis, so the offset returns to 0 rather than keeping a
        // value from the old axis.
        SectionOffset = 0;
        OnPropertyChanged(nameof(SectionRange));
        OnPropertyChanged(nameof(SectionRangeMin));
        Notify(SceneChange.View);
    }
    partial void OnSectionOffsetChanged(double value)
    {
        OnPropertyChanged(nameof(SectionOffsetText));
        Notify(SceneChange.View);
    }
    partial void OnSectionFlipChanged(bool value) => Notify(SceneChange.View);

    partial void OnFinalOnChanged(bool value)
    {
        // The final view starts a preview as soon as it opens. Leaving it clears the view status
        // text.
        if (value) { IsPlacing = false; RefreshOutdatedHollow(); SchedulePreview(0); }
        else ViewStatus = "";
        Notify(SceneChange.Inner | SceneChange.Features | SceneChange.View);
        if (value && Project.ComposedStale) FuseSoon();
    }
}
