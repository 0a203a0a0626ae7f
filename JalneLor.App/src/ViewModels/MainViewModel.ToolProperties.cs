/*
 * Declares the main view model's bindable state as private fields, grouped by tool: drilling,
 * inserts, the preview simulator, casting controls, stones and a busy overlay. The
 * CommunityToolkit source generator turns each [ObservableProperty] field into a public property
 * whose setter raises PropertyChanged only when the new value differs, so state must be assigned
 * through the generated property, since writing the field directly skips the notification that
 * bound views rely on.
 */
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

    // ---- the drill tool -------------------------------------------------------
    [ObservableProperty] private bool _holeMode;
    [ObservableProperty] private DrillHole? _selectedHole;

    /// <summary>
    /// These text fields start as empty strings rather than null, so bound text controls receive
    /// empty text before the first real update.
    /// </summary>
    [ObservableProperty] private string _hollowSummary = "";
    [ObservableProperty] private string _hollowDetail  = "";
    [ObservableProperty] private bool   _hollowStale;

    // ---- the insert tool ------------------------------------------------------
    [ObservableProperty] private Guid?      _selectedInsertId;
    /// <summary>
    /// Starts as InsertTool.None until another tool is assigned through InsertTool.
    /// </summary>
    [ObservableProperty] private InsertTool _insertTool = InsertTool.None;
    [ObservableProperty] private bool       _magnetActive;
    [ObservableProperty] private string _insertHint = "";

    // ---- the preview simulator ------------------------------------------------
    [ObservableProperty] private bool   _spin;
    /// <summary>
    /// Assigning VideoProgress also raises PropertyChanged for VideoLabel, so anything bound to
    /// VideoLabel re-reads it whenever the progress text changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoLabel))] private string _videoProgress = "";
    [ObservableProperty] private string _simAdviceTitle = "";
    [ObservableProperty] private string _betterTreeDirection = "";
    [ObservableProperty] private bool   _canVentPockets;

    /// <summary>
    /// Nullable, so Simulation stays null until a result is assigned and readers must handle that
    /// case.
    /// </summary>
    [ObservableProperty] private PlasterResult? _simulation;
    [ObservableProperty] private string _simFill = "";
    [ObservableProperty] private string _simVerdict = "";
    [ObservableProperty] private string _simDetail = "";
    [ObservableProperty] private bool   _simOk;

    [ObservableProperty] private bool _isAnimating;

    // ---- casting-designer controls --------------------------------------------
    [ObservableProperty] private string _lengthUnit = "mm";
    [ObservableProperty] private Sprue? _selectedSprue;

    // ---- the stone tool ---------------------------------------------------------
    [ObservableProperty] private bool      _paveMode;
    [ObservableProperty] private StoneSeat? _selectedStone;
    [ObservableProperty] private PaveZone? _selectedPave;

    // ---- the busy overlay -------------------------------------------------------
    [ObservableProperty] private string _busyTitle = "";
    [ObservableProperty] private string _busyTime = "";
    [ObservableProperty] private bool   _busyCancelling;

}
