using System;
using JalneLor.Core.Casting;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalneLor.App.ViewModels;

// ─────────────────────────────────────────────────────────────────────────────
//  MainViewModel
//
//  The application state. MVVM via CommunityToolkit.Mvvm: [ObservableProperty]
//  generates the public property + change notification from a private field,
//  and partial methods (OnXxxChanged) react to the changes.
// ─────────────────────────────────────────────────────────────────────────────
public partial class MainViewModel : ObservableObject
{
    // ---- undo / redo (the Undo registry) -------------------------------------
    [ObservableProperty] private string _undoTip = "Undo (Ctrl+Z)";
    [ObservableProperty] private string _redoTip = "Redo (Ctrl+Y)";

    // ---- the drill tool -------------------------------------------------------
    [ObservableProperty] private bool _holeMode;
    [ObservableProperty] private DrillHole? _selectedHole;

    // ---- the hollowing tool ---------------------------------------------------
    [ObservableProperty] private int    _hollowQuality;
    [ObservableProperty] private string _hollowSummary = "";
    [ObservableProperty] private string _hollowGain    = "";
    [ObservableProperty] private string _hollowDetail  = "";
    [ObservableProperty] private bool   _hollowStale;

    // ---- the insert tool ------------------------------------------------------
    [ObservableProperty] private Guid?      _selectedInsertId;
    [ObservableProperty] private InsertTool _insertTool = InsertTool.None;
    [ObservableProperty] private bool       _magnetActive;
    [ObservableProperty] private string _insertHint = "";

    // ---- the preview simulator ------------------------------------------------
    [ObservableProperty] private bool   _spin;
    /// <summary>
    /// Raises change notification for VideoLabel as well, so anything bound to it updates whenever
    /// VideoProgress changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoLabel))] private string _videoProgress = "";
    [ObservableProperty] private string _simAdviceTitle = "";
    [ObservableProperty] private string _betterTreeDirection = "";
    [ObservableProperty] private bool   _canVentPockets;

    [ObservableProperty] private PlasterResult? _simulation;
    [ObservableProperty] private bool   _vacuum;
    [ObservableProperty] private double _plasterLevel;
    [ObservableProperty] private string _simFill = "";
    [ObservableProperty] private string _simVerdict = "";
    [ObservableProperty] private string _simDetail = "";
    [ObservableProperty] private bool   _simOk;

    [ObservableProperty] private bool _isAnimating;

    // ---- casting-designer controls --------------------------------------------
    [ObservableProperty] private string _lengthUnit = "mm";
    [ObservableProperty] private bool   _keepProportions;
    [ObservableProperty] private Sprue? _selectedSprue;

    // ---- the stone tool ---------------------------------------------------------
    [ObservableProperty] private bool      _paveMode;
    [ObservableProperty] private StoneSeat? _selectedStone;
    [ObservableProperty] private PaveZone? _selectedPave;

    // ---- the busy overlay -------------------------------------------------------
    [ObservableProperty] private string _busyTitle = "";
    [ObservableProperty] private string _busyTime = "";
    [ObservableProperty] private bool   _busyCancelling;

    // ─────────────────────────────────────────────────────────────────────────
    partial void OnHoleModeChanged(bool value) { OnChanged(); if (value) _paveMode = false; }
    /// <summary>
    /// Generated setters skip these handlers when the assigned value equals the current one, so
    /// reassigning the same value never refreshes.
    /// </summary>
    partial void OnSelectedHoleChanged(DrillHole? value) => OnChanged();
    /// <summary>
    /// The selected insert and the active insert tool both feed showInsert, which runs before the
    /// general refresh.
    /// </summary>
    partial void OnSelectedInsertIdChanged(Guid? value) { showInsert(); OnChanged(); }
    partial void OnInsertToolChanged(InsertTool value)  { showInsert(); OnChanged(); }
    partial void OnHollowStaleChanged(bool value) => OnChanged();

    partial void OnSimulationChanged(PlasterResult? value) { }
    /// <summary>
    /// The toolkit declares both overloads. The one-argument form is left empty and the refresh
    /// lives here, so a new Simulation reaction belongs here rather than in both.
    /// </summary>
    partial void OnSimulationChanged(PlasterResult? oldValue, PlasterResult? newValue) => OnChanged();
    partial void OnVacuumChanged(bool value)   => OnChanged();
    partial void OnPlasterLevelChanged(double value) => OnChanged();
    partial void OnLengthUnitChanged (string value)  => OnChanged();
    partial void OnSelectedSprueChanged (Sprue? value)    => OnChanged();

    partial void OnPaveModeChanged(bool value)
    {
        OnChanged();
        // Writing the field instead of HoleMode turns hole mode off without a change notification
        // and without calling OnHoleModeChanged, so the two mode handlers cannot trigger each
        // other. Hole and pave mode stay mutually exclusive.
        if (value) _holeMode = false;
        // hollow() runs only when pave mode is switched off while a stone is still selected.
        if (!value && _selectedStone is not null) hollow();
    }
    partial void OnSelectedStoneChanged (StoneSeat? value) => OnChanged();
    partial void OnSelectedPaveChanged  (PaveZone? value)  => OnChanged();
}
