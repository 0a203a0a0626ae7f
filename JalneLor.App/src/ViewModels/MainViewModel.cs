/*
 * Holds the main view model's constants and private state, plus read-only properties that choose
 * which editor panel is visible and build the status text for the selected branch. The properties
 * read selection state (SelectedBranch, SelectedSprue, BranchMode, NewBranch) and are recomputed
 * on every read, so they cache nothing. BranchInfo combines localized text with the branch's
 * length, waypoint count and child count. It also runs a geometric test of whether the branch
 * passes through the piece.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneLor.App;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>
/// Contrôleur principal de l'application JalneLor.
/// Gère l'état de la modélisation, l'orchestration des calculs et les commandes UI.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Constantes de manipulation pour les points de contrôle des branches (Gizmos).
    /// </summary>
    public const int HandleNone = -10, HandleStart = -1, HandleEnd = -2, HandleTip = -3;

    #region Fields & Properties

    /// <summary>
    /// Profondeur maximale de l'historique des modifications pour l'annulation/rétablissement.
    /// </summary>
    const int HistoryDepth = 40;

    /// <summary>
    /// Nombre maximum de points de passage sur une branche.
    /// </summary>
    const int MaxBranchPoints = 8;

    private const int KeptFinished = 5;
    private const int KeptSources = 6;
    private const int KeptHollows = 3;

    public const string UnfedColor = "#EF4444";
    public const string ShrinkColor = "#F97316";
    public const string MisrunColor = "#8B5CF6";

    private ProjectState? _state;
    private DispatcherTimer? _commitTimer;
    private bool _commitPending;
    private bool _restoring;
    private int _gesture;

    private string? _actionLabel;
    private ProjectState? _partState;

    private DispatcherTimer _calcTimer;

    private CalcJob? _justFinished;
    private int _finishedShow;

    /// <summary>
    /// The CommunityToolkit source generator turns this field into a public CurrentStep property
    /// that raises change notifications, which is why the class is declared partial.
    /// </summary>
    [ObservableProperty] private Step _currentStep;

    private bool _bulk;
    private Action? _toastAction;
    private PartUndo? _partUndo;
    private List<double>? _cutVolumes;

    private (string Key, List<List<Mesh>> Parts, List<double> Volumes)? _appliedCut;
    private double _cutTilt;
    private double _cutPivot;
    private bool _tilting;

    private double _gemHue;
    private bool _fromSliders;

    private int _hollowSchedule;
    private bool _hollowPending;
    private Task<bool>? _hollowTask;

    private InsertedPiece? _live;
    private InsertedPiece? _gestureFrom;
    private InsertedPiece? _freeBase;
    private Vec3 _grabOffset;
    private Vec3 _surfaceOffset;
    private Vec3 _ringCenter;
    private double _ringPrev;
    private double _ringTotal;
    private DispatcherTimer? _wheelTimer;

    private bool _fusing;
    private bool _fuseWanted;

    private ProjectState? _exportedState;

    private double _sprueTilt;
    private double _sprueAzimuth;
    private bool _aiming;

    private int _paveVersion;
    private PaveLayout? _paveLayout;
    private (SurfaceProbe, int) _paveKey;
    private bool _syncingPaves;

    private CancellationTokenSource? _busyCts;
    private DispatcherTimer? _busyTimer;

    private int _backgroundShow;
    private int _probeToken;
    private (Mesh, Mesh)? _warmFor;

    private bool _simStale;
    private bool _metalStale;
    private bool _resultStale;

    private bool _uiQueued;
    private bool _uiRefreshing;

    private object[]? _carryFrom;

    private int _ventVersion;

    private System.Collections.Generic.List<JalneLor.Core.Casting.VentCell> _ventCells = new();
    private (JalneLor.Core.Casting.SurfaceProbe p, int n, double dist) _ventKey = default;

    private bool _syncingVents;

    private System.Collections.Generic.List<JalneLor.Core.Casting.LidCut> _lidCuts = new();
    private (JalneLor.Core.Casting.SurfaceProbe p, int n, double dist) _lidKey = default;

    private int _modelVersion;
    private int _previewRequest;
    private bool _previewRunning;

    /// <summary>
    /// With no selection, edits fall back to NewBranch, so a branch editor can bind here without
    /// checking which branch is selected.
    /// </summary>
    public Branch EditedBranch => SelectedBranch ?? NewBranch;

    public bool IsBranchSelected => SelectedBranch is not null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as "a branch is selected, or no sprue is
    /// selected while BranchMode is on"; with a sprue selected and no branch selected it is false
    /// even in BranchMode.
    /// </summary>
    public bool ShowBranchEditor => SelectedBranch is not null || SelectedSprue is null && BranchMode;

    /// <summary>
    /// Exact complement of ShowBranchEditor, so at any moment one editor and only one is shown.
    /// </summary>
    public bool ShowSprueEditor => !ShowBranchEditor;

    public string BranchInfo
    {
        get
        {
            // Read once into a local so every part of the text describes the same branch instance.
            var b = SelectedBranch;
            // With nothing selected, the text is an instruction for the user instead of a
            // description.
            if (b is null)
                return Loc.T("Choisissez une tige, ou une branche pour une ramification (dans la liste ou dans la vue), puis cliquez sur la pièce là où la branche doit arriver.");

            int points = b.Waypoints.Count;
            // A branch with a parent is described as a ramification of that parent; otherwise its
            // sprue's name is used, and "?" stands in when the sprue is null.
            string origin = b.Parent is not null
                ? Loc.T("Ramification de {0}", b.Parent.Name)
                : Loc.T("Depuis {0}", b.Sprue?.Name ?? "?");
            string info = Loc.T("{0} · {1} mm · ", origin, Fr.N(BranchGeometry.Length(b), 1))
                        + Loc.T("{0} point{1} de passage", points, Loc.Pl(points));

            // Counts only direct children, matched by reference; grandchildren are not included,
            // so a branch with two children that each have one child shows " · 2 ramifications".
            int children = Project.Branches.Count(x => ReferenceEquals(x.Parent, b));
            // Zero children adds nothing; exactly one uses the fixed singular wording.
            if (children > 0)
                info += children > 1 ? Loc.T(" · {0} ramifications", children) : Loc.T(" · 1 ramification");

            bool crosses = false;
            // Any exception from the crossing test is logged and the warning is left out, so
            // reading this property does not throw from this check.
            try
            {
                crosses = BranchGeometry.CrossesPiece(b, Probe.Bvh);
            }
            catch (Exception ex)
            {
                App.Log(ex);
            }

            // The warning is appended after a line break, below the summary.
            return crosses
                ? info + Loc.T("\nAttention : elle traverse la pièce. Tirez ses points pour qu'elle passe à l'extérieur.")
                : info;
        }
    }

    #endregion
}
