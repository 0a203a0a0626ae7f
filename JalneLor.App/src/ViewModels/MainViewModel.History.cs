using System.Reflection;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>The recording side of undo and redo: each settled change of the project becomes a state.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>The surface probe of the model, built on first use (<see cref="Probe"/>).</summary>
    private SurfaceProbe? _probe;

    /// <summary>The feature properties a state records: public, readable and writable, in a fixed order.</summary>
    static PropertyInfo[] Settable(Type t) => _settable.GetOrAdd(t, static type => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.GetSetMethod() is not null && p.GetIndexParameters().Length == 0)
        .OrderBy(p => p.Name, StringComparer.Ordinal).ToArray());

    /// <summary>The project as it stands: meshes by reference, lists and feature values copied.</summary>
    ProjectState Capture()
    {
        var p = Project;
        return new ProjectState
        {
            Source = p.Source, Bodies = p.CachedBodies, HollowData = p.HollowData,
            AppliedCuts = [.. p.AppliedCuts], OriginalDiagonal = p.OriginalDiagonal,
            Hollow = (p.Hollow.Enabled, p.Hollow.WallThickness, p.Hollow.VoxelSize, p.Hollow.MinCavityVolume),
            Up = p.Up, HiddenSide = p.HiddenSide, LidOpened = p.LidOpened,
            Vents = [.. p.Vents], Stones = [.. p.Stones], Paves = [.. p.Paves], Cuts = [.. p.Cuts],
            Holes = [.. p.Holes], Sprues = [.. p.Sprues], Branches = [.. p.Branches],
            Receiver = p.Receiver, Inserts = [.. p.Inserts], ComposedFor = p.ComposedFor?.ToList(),
            Values = p.AllFeatures().ToDictionary(f => f, f => Values(f)!),
        };
    }

    /// <summary>Names the change about to be made; the next recorded state carries this name.</summary>
    void NameAction(string label) => _actionLabel = label;

    /// <summary>Records the project as a new state when it differs from the last one.</summary>
    void Commit()
    {
        _commitTimer?.Stop();
        _commitPending = false;
        var now = Capture();
        if (_state is null) { _state = now; RefreshHistory(); return; }
        if (Same(_state, now)) { _actionLabel = null; RefreshHistory(); return; }
        now.Label = _actionLabel ?? Describe(_state, now);
        _actionLabel = null;
        _undo.Add(_state);
        _state = now;
        _redo.Clear();
        Trim();
        RefreshHistory();
        RaiseStateChanged();
    }

    /// <summary>Records the change once the edits settle (a drag, a typed number), outside gestures and calculations.</summary>
    void ScheduleCommit()
    {
        if (_restoring) return;
        _commitPending = true;
        if (_commitTimer is null)
        {
            if (System.Windows.Application.Current?.Dispatcher is not { } ui) { Commit(); return; }
            _commitTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background, (_, _) =>
            {
                if (_gesture > 0 || IsBusy) return;
                Commit();
            }, ui);
        }
        _commitTimer.Stop();
        _commitTimer.Start();
        UndoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>A new project starts a new history, whose first state is the project as loaded.</summary>
    void ResetHistory()
    {
        _commitTimer?.Stop();
        _commitPending = false;
        _actionLabel = null;
        _undo.Clear();
        _redo.Clear();
        _state = null;
        Commit();
    }

    /// <summary>A drag or a handle gesture: its intermediate moves are one change, recorded when it ends.</summary>
    public void BeginGesture() => _gesture++;

    public void EndGesture()
    {
        if (_gesture > 0) _gesture--;
        if (_gesture == 0 && _commitPending) Commit();
    }

    public bool InGesture => _gesture > 0;

    /// <summary>The project's collection for a feature's kind.</summary>
    static System.Collections.IList Collection(CastingProject p, PlacedFeature f) => f switch
    {
        VentPatch => p.Vents,
        StoneSeat => p.Stones,
        PaveZone => p.Paves,
        CutPlane => p.Cuts,
        DrillHole => p.Holes,
        Sprue => p.Sprues,
        _ => p.Branches,
    };

    static void AddFeature(CastingProject p, PlacedFeature f) => Collection(p, f).Add(f);

    static void RemoveFeature(CastingProject p, PlacedFeature f) => Collection(p, f).Remove(f);

    /// <summary>After a part or a lid left the piece: the same refresh as after an undo, but the part set aside keeps its undo.</summary>
    void AfterPartsChanged()
    {
        var (undo, text) = (_partUndo, UndoPartText);
        AfterRestore();
        (_partUndo, UndoPartText) = (undo, text);
    }

    /// <summary>Another tab closed: what pointed at it here lets go of it.</summary>
    public void OnTabClosed(MainViewModel closed)
    {
        if (_partUndo?.Tab == closed) _partUndo = _partUndo with { Tab = null! };
        foreach (var s in _undo.Concat(_redo).Append(_state))
            if (s?.IsolatedTab == closed) s.IsolatedTab = null;
    }

    /// <summary>Moves a sprue to a surface point; unless its direction is fixed, it turns toward the tree again.</summary>
    void PlaceSprue(Sprue sp, Vec3 p, Vec3 n)
    {
        sp.Position = p;
        if (!sp.FixedDirection) sp.Normal = SprueDirection(Probe.SmoothNormal(p, 0.6, n));
    }

    /// <summary>The gem colour being edited: the selected stone's or pavé's, else the next stones'.</summary>
    string EditedGemColor => SelectedStone?.GemColor ?? SelectedPave?.GemColor ?? (PaveMode ? NewPave.GemColor : NewStone.GemColor);

    public string GemName => Gems.NameOf(EditedGemColor);

    /// <summary>What the gem swatches apply to.</summary>
    public string GemTargetText => SelectedStone != null ? Loc.T("Pierre « {0} »", SelectedStone.Name)
        : SelectedPave != null ? Loc.T("Pavé « {0} »", SelectedPave.Name)
        : PaveMode ? Loc.T("Prochains pavés") : Loc.T("Prochaines pierres");

    void RefreshGemColor()
    {
        OnPropertyChanged(nameof(GemName));
        OnPropertyChanged(nameof(GemTargetText));
        OnPropertyChanged(nameof(TileGem));
        Notify(SceneChange.Features);
    }
}
