/*
 * Manages the pieces inserted onto the base model, from gesture previews through to undoable
 * changes and their union with the model mesh. Each gesture builds a preview piece in _live while
 * _gestureFrom keeps the piece as it was when the gesture began; ending the gesture hands the
 * preview to ReplaceInsert, which builds the new list for ApplyInserts with an undo label.
 * ApplyInserts moves nearby features along with the piece, stores the list and leaves the fused
 * mesh stale. FuseInserts later builds that mesh in the background and adopts it only if nothing
 * changed while it ran. Wheel scaling is debounced by _wheelTimer and committed before any other
 * action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel
{
    // ================= Inserted pieces =================
    private async Task<bool> ReplaceInsert(InsertedPiece to, string label)
    {
        // Pieces are matched by Id; the list keeps its order and only the matching entry is
        // swapped.
        var from = Inserts.FirstOrDefault(i => i.Id == to.Id);
        // An unknown id or an unchanged piece records no action; the panel is refreshed and false
        // is returned.
        if (from is null || from.Equals(to)) { RefreshInsertPanel(); return false; }
        _live = null;
        return await ApplyInserts(Inserts.Select(i => i.Id == to.Id ? to : i).ToList(), label);
    }
    private async Task<bool> ApplyInserts(IReadOnlyList<InsertedPiece> next, string label)
    {
        var p = Project;
        var receiver = p.BaseModel;
        var down = p.Source;
        // A change still waiting to be committed is closed before NameAction labels this one, but
        // only when no gesture is open (_gesture == 0).
        if (_commitPending && _gesture == 0) Commit();
        NameAction(label);
        // Features follow a piece only when it was attached before and after; a piece that has
        // just been stuck on or pulled off carries none.
        foreach (var to in next.Where(i => i.Attached))
        {
            var from = p.Inserts.FirstOrDefault(i => i.Id == to.Id);
            if (from is not null && from.Attached && !from.Equals(to)) CarryFeatures(from, to);
        }
        // With any attached piece the union is deferred; otherwise the receiver itself serves as
        // the composed mesh, since there is nothing to fuse.
        if (next.Any(i => i.Attached)) p.DeferInserts(receiver, next);
        else p.SetInserts(receiver, next, receiver);
        // Source is compared by reference to the value captured before the change, to decide
        // whether derived results must be dropped.
        AfterInsertsChanged(!ReferenceEquals(down, p.Source));
        if (_gesture == 0) Commit();
        // The union is awaited here only when a later step, the section view or the final view
        // needs the composed mesh.
        if (p.ComposedStale && NeedsComposed) await FuseInserts();
        return true;
    }
    private bool NeedsComposed => CurrentStep != Step.Modele || SectionOn || FinalOn;
    /// <summary>
    /// Repeated calls collapse into one fusion: each sets _fuseWanted, and FuseInserts clears it on
    /// entry, so callbacks queued earlier do nothing.
    /// </summary>
    private void FuseSoon()
    {
        _fuseWanted = true;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF dispatcher the fusion starts at once, without awaiting.
        if (dispatcher is null) { _ = FuseInserts(); return; }
        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (_fuseWanted) _ = FuseInserts();
        }));
    }
    private async Task<bool> FuseInserts()
    {
        // Cleared first so that any callback queued by FuseSoon skips.
        _fuseWanted = false;
        var p = Project;
        if (!p.ComposedStale) return true;
        // Re-entry guard: a fusion already running makes this call return false.
        if (_fusing) return false;
        // While busy the request stays flagged and false is returned.
        if (IsBusy) { _fuseWanted = true; return false; }
        if (_commitPending && _gesture == 0) Commit();
        var receiver = p.Receiver;
        // Snapshots taken before the await, so the result can be checked against the state after
        // it.
        var inserts = p.Inserts.ToList();
        var attached = inserts.Where(i => i.Attached).ToList();
        var report = new FusionReport();
        Mesh fused;
        _fusing = true;
        try
        {
            // The progress label is singular or plural depending on how many attached pieces there
            // are.
            fused = await RunBusyAsync(attached.Count > 1 ? Loc.T("Réunion des pièces insérées avec le modèle") : Loc.T("Réunion de la pièce insérée avec le modèle"),
                pr => InsertFusion.Compose(receiver, inserts, report,
                        new InlineProgress<double>(v => pr.Report((Loc.T("Union des volumes (un seul modèle)"), v)))));
        }
        finally { _fusing = false; }
        // If the project was replaced during the await, the result is dropped.
        if (!ReferenceEquals(p, Project)) return false;
        // A null mesh means no union: if nothing is stale any more that counts as success;
        // otherwise the views that need the mesh are turned off and the step returns to Modele.
        if (fused is null)
        {
            if (!p.ComposedStale) return true;
            SectionOn = false; FinalOn = false;
            if (CurrentStep != Step.Modele) CurrentStep = Step.Modele;
            ShowToast(Loc.T("Pièce insérée pas encore réunie au modèle : retour à l'étape Modèle. La réunion sera refaite au prochain changement d'étape."), 4500, false);
            return false;
        }
        // If the receiver or the attached pieces changed while fusing, this mesh is stale and is
        // discarded; a new fusion is queued if one is still needed.
        if (!ReferenceEquals(receiver, p.Receiver)
            || !p.Inserts.Where(i => i.Attached).SequenceEqual(attached)) { if (p.ComposedStale && NeedsComposed) FuseSoon(); return false; }
        if (_commitPending && _gesture == 0) Commit();
        var down = p.Source;
        AdoptFusion(receiver, attached, fused);
        // The fused mesh becomes the composed mesh for the current list of inserts.
        p.SetInserts(receiver, p.Inserts, fused);
        AfterInsertsChanged(!ReferenceEquals(down, fused));
        // An inexact union still keeps the mesh; only a warning is shown.
        if (!report.Exact) ShowToast(Loc.T("La fusion exacte n'a pas abouti à cet endroit : la pièce reste un volume qui chevauche le modèle (comme un modèle fait de plusieurs volumes), fusionné par l'imprimante. Déplacez-la légèrement ou changez son enfoncement pour réessayer."), 4500, false);
        return true;
    }

    private void CarryFeatures(InsertedPiece from, InsertedPiece to)
    {
        // The search box around the old piece is inflated by 1.0 for draped pieces and 0.1
        // otherwise; cut planes never move.
        var box = from.WorldBounds.Inflate(from.Draped ? 1.0 : 0.1);
        var features = Project.AllFeatures().Where(f => f is not CutPlane && box.Contains(f.Position)).ToList();
        if (features.Count == 0) return;
        // The base model tree is built only when a draped shape is needed on either side.
        var tree = from.Draped || to.Draped ? Magnet.Tree(Project.BaseModel) : null;
        var from3 = new Bvh(tree is not null ? Magnet.Shaped(from, tree) : from.World());
        var to3 = tree is not null && to.Draped ? new Bvh(Magnet.Shaped(to, tree)) : null;
        // Maps positions from the old pose to the new one.
        var move = to.Pose * from.Pose.Inverted();
        foreach (var f in features)
        {
            // Only features lying within 0.06 of the old piece's surface move; the rest of the box
            // is left alone.
            if (from3.Nearest(f.Position, 0.06) is null) continue;
            f.Position = move.Apply(f.Position);
            f.Normal = move.ApplyDirection(f.Normal).Normalized();
            // On a draped target, the moved point snaps to the nearest surface point within 1.0.
            if (to3?.Nearest(f.Position, 1.0) is var e && e.HasValue) f.Position = e.Value.Point;
        }
    }

    private void AfterInsertsChanged(bool sourceChanged)
    {
        // A changed source invalidates the part undo, simulations, results and cut preview;
        // hollowing is marked stale only if it is enabled.
        if (sourceChanged)
        {
            _partUndo = null; UndoPartText = ""; Simulation = null; MetalSim = null; Result = null; CutPreview = null;
            HollowStale = Hollow.Enabled;
            RefreshCutApplied(); RefreshHollowInfo();
        }
        RefreshInfo();
        RefreshInsertPanel();
        RefreshSteps();
        Notify(sourceChanged ? SceneChange.All : SceneChange.Inserts);
        InsertsChanged?.Invoke();
    }

    // ================= Gestures =================
    public void BeginInsertDrag(Guid id, Vec3 grab, Vec3 origin, Vec3 dir, bool free)
    {
        // A pending wheel scale is committed before the drag starts, so the drag begins from the
        // stored size.
        FlushWheel();
        if (Inserts.FirstOrDefault(i => i.Id == id) is not { } from || IsBusy) return;
        if (SelectedInsertId != id) SelectedInsertId = id;
        if (InsertTool == InsertTool.Carry) CancelInsertTool();
        _gestureFrom = from;
        _live = from;
        _surfaceOffset = Vec3.Zero;
        // Free mode works from a detached copy, and _grabOffset keeps the grabbed point at the
        // same offset from the piece centre.
        if (free || !from.Attached)
        {
            _freeBase = from.Attached ? Magnet.Detach(from, 0) : from;
            _grabOffset = _freeBase.Center - grab;
        }
        else
        {
            _freeBase = null;
            // For a surface drag, the offset from the ray hit to the anchor is kept only if the
            // hit lies within one bounds diagonal of the anchor, so the piece does not jump to the
            // cursor.
            if (ReadyTree()?.RayFirst(origin, dir) is { } first && (first.Point - from.Anchor).Length < from.WorldBounds.Size.Length)
                _surfaceOffset = from.Anchor - first.Point;
        }
    }
    public void DragInsertFree(Vec3 planePoint, bool magnet)
    {
        if (_freeBase is null) return;
        var free = Magnet.MoveFree(_freeBase, planePoint + _grabOffset);
        // With the magnet on, the piece snaps to the surface if Attract finds one; otherwise it
        // stays free.
        _live = magnet ? Attract(free) ?? free : free;
        MagnetActive = _live.Attached;
        InsertsMoved?.Invoke();
    }
    public void DragInsertOnSurface(Vec3 origin, Vec3 dir)
    {
        if (_live is not { Attached: true }) return;
        var tree = ReadyTree();
        if (tree?.RayFirst(origin, dir) is not { } first) return;
        var grab = first.Point + _surfaceOffset;
        // With an offset, the grab point is projected back to the surface within offset length +
        // 1.0; without one, the ray hit is used directly.
        var np = _surfaceOffset.LengthSquared > 0 && tree.Nearest(grab, _surfaceOffset.Length + 1.0) is var n && n.HasValue
            ? (n.Value.Point, n.Value.Normal) : (first.Point, first.Normal);
        _live = Magnet.Slide(_live, np.Item1, Magnet.SurfaceNormal(tree, np.Item1, np.Item2, Magnet.ContactRadius(_live)));
        MagnetActive = true;
        InsertsMoved?.Invoke();
    }
    private InsertedPiece Attract(InsertedPiece free)
    {
        var tree = ReadyTree();
        // Null means no surface within AttractionDistance or no tree ready; callers then keep the
        // free piece.
        if (tree is null) return null;
        var hit = Magnet.Nearest(free, tree, AttractionDistance);
        return hit is null ? null : Magnet.Attach(free, hit.Value.point,
            Magnet.SurfaceNormal(tree, hit.Value.point, hit.Value.normal, Magnet.ContactRadius(free)));
    }
    public async Task EndInsertDrag()
    {
        var orig = _gestureFrom;
        var live = _live;
        _gestureFrom = null; _freeBase = null; MagnetActive = false;
        // An unchanged or missing result records nothing; the preview is cleared and the scene
        // redrawn.
        if (orig is null || live is null || live.Equals(orig)) { _live = null; InsertsMoved?.Invoke(); return; }
        await ReplaceInsert(live, MoveLabel(orig, live));
    }
    /// <summary>
    /// One label for a plain move, another when the piece was pulled off, another when it was stuck
    /// on.
    /// </summary>
    private static string MoveLabel(InsertedPiece from, InsertedPiece to)
        => from.Attached == to.Attached ? Loc.T("Déplacement de « {0} »", to.Name) : Loc.T(from.Attached ? "« {0} » décollée" : "« {0} » collée au modèle", to.Name);

    private bool CanEditInsert() => SelectedInsert is not null && !IsBusy && CurrentStep == Step.Modele;
    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private async Task MoveInsert()
    {
        // Any pending wheel scale is committed first, so the carry starts from the stored piece.
        await Settled();
        StartCarry();
    }

    private void StartCarry()
    {
        if (SelectedInsert is not { } p) return;
        _gestureFrom = p; _live = p; _freeBase = null;
        InsertTool = InsertTool.Carry;
    }
    public void CarryTo(Vec3 origin, Vec3 dir, Vec3 planePoint)
    {
        if (InsertTool != InsertTool.Carry || _live is null) return;
        var tree = ReadyTree();
        // A ray hit slides an attached piece or attaches a free one; a miss detaches it onto the
        // plane point, where Attract may still catch it.
        if (tree?.RayFirst(origin, dir) is { } hit)
        {
            var n = Magnet.SurfaceNormal(tree, hit.Point, hit.Normal, Magnet.ContactRadius(_live));
            _live = _live.Attached ? Magnet.Slide(_live, hit.Point, n) : Magnet.Attach(_live, hit.Point, n);
        }
        else
        {
            var free = Magnet.MoveFree(_live.Attached ? Magnet.Detach(_live, 0) : _live, planePoint);
            _live = Attract(free) ?? free;
        }
        MagnetActive = _live.Attached;
        InsertsMoved?.Invoke();
    }
    public async Task DropCarried()
    {
        if (InsertTool != InsertTool.Carry) return;
        var orig = _gestureFrom;
        var live = _live;
        _gestureFrom = null; InsertTool = InsertTool.None; MagnetActive = false;
        if (orig is null || live is null || live.Equals(orig)) { _live = null; InsertsMoved?.Invoke(); return; }
        await ReplaceInsert(live, MoveLabel(orig, live));
    }

    public void CancelInsertTool()
    {
        _wheelTimer?.Stop();
        // A preview with no gesture can only be an uncommitted wheel scale; it is discarded, and
        // the panel refreshed to show the stored size.
        bool wheel = _live is not null && _gestureFrom is null;
        _live = null; _gestureFrom = null; _freeBase = null; _ringAxis = -1; MagnetActive = false;
        InsertTool = InsertTool.None;
        if (wheel) RefreshInsertPanel();
        InsertsMoved?.Invoke(); InsertsChanged?.Invoke();
    }
    public void EscapeInsert()
    {
        // During a gesture Escape cancels it, but a pending wheel scale is committed rather than
        // lost.
        if (_gestureFrom is not null) { CancelInsertTool(); return; }
        if (_wheelTimer is { IsEnabled: true }) _ = CommitWheel();
        InsertTool = InsertTool.None;
    }

    // true si Échap (ou un geste de la molette) a une action à conclure dans la scène
    public bool InsertToolActive => InsertTool != InsertTool.None || _gestureFrom is not null || _wheelTimer?.IsEnabled == true;

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private void ScaleInsertTool() => InsertTool = InsertTool == InsertTool.Scale ? InsertTool.None : InsertTool.Scale;
    // Molette en direct, enregistrement au repos, un état pour toute une avance
    public void WheelScaleInsert(int delta)
    {
        // During any gesture other than carry the wheel is ignored; while carrying it scales the
        // carried preview.
        if (IsBusy || delta == 0 || (_gestureFrom is not null && InsertTool != InsertTool.Carry)) return;
        if (_live is not null && _live.Id != SelectedInsertId) return;
        var p = _live ?? SelectedInsert;
        if (p is null) return;
        // A notch of delta 120 gives 1.05 and −120 gives about 0.952; 240 gives 1.05² = 1.1025; 60
        // still gives 1.05, because integer division yields 0 and Math.Max raises it to 1.
        var r = Math.Pow(1.05, Math.Sign(delta) * Math.Max(1, Math.Abs(delta) / 120));
        _live = Magnet.ScaleTo(p, p.Pose.Scale * r);
        InsertsMoved?.Invoke();
        OnPropertyChanged(nameof(InsertScalePercent));
        // The timer is created once and restarted on each notch, so the commit happens 450 ms
        // after the last one, giving one undo state for the whole burst.
        _wheelTimer ??= new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(450), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => _ = CommitWheel(), Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _wheelTimer.Stop();
        _wheelTimer.Start();
    }
    /// <summary>
    /// Skipped during a gesture, so a scale made while carrying is recorded with the drop.
    /// </summary>
    private void FlushWheel() { if (_wheelTimer is { IsEnabled: true } && _gestureFrom is null) _ = CommitWheel(); }
    // La taille à la molette est conclue avant toute autre action
    private async Task<InsertedPiece> Settled()
    {
        if (_wheelTimer is { IsEnabled: true } && _gestureFrom is null) await CommitWheel();
        return SelectedInsert;
    }

    private async Task CommitWheel()
    {
        _wheelTimer?.Stop();
        if (_live is not { } to || _gestureFrom is not null) return;
        // If the piece has been removed in the meantime, the preview is simply dropped.
        if (Inserts.FirstOrDefault(i => i.Id == to.Id) is null) { _live = null; return; }
        await ReplaceInsert(to, Loc.T("Taille de « {0} » ({1} %)", to.Name, Fr.N(to.Pose.Scale * 100, 0)));
    }

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private async Task ScaleInsertBy(string factor)
    {
        // The factor is parsed with the invariant culture; unparsable, zero or negative values do
        // nothing, and "0.5" halves the current scale.
        if (await Settled() is not { } p
            || !double.TryParse(factor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) || r <= 0) return;
        if (await ReplaceInsert(Magnet.ScaleTo(p, p.Pose.Scale * r), Loc.T("Taille de « {0} »", p.Name)))
            ShowToast($"« {p.Name} » : {InsertSizeText}.", 4500, false);
    }

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private void RotateInsertTool() => InsertTool = InsertTool == InsertTool.Rotate ? InsertTool.None : InsertTool.Rotate;

    public bool BeginRing(int axis, Vec3 origin, Vec3 dir)
    {
        FlushWheel();
        if (SelectedInsert is not { } orig || axis is < 0 or > 2 || IsBusy) return false;
        _ringCenter = orig.Center;
        // If no angle can be measured for this ray, no rotation starts.
        if (Magnet.RingAngle(_ringCenter, RingAxes[axis], origin, dir) is not { } a) return false;
        _ringAxis = axis; _ringPrev = a; _ringTotal = 0;
        _gestureFrom = orig; _live = orig;
        InsertsChanged?.Invoke();
        return true;
    }
    public void DragRing(Vec3 origin, Vec3 dir, bool snap)
    {
        if (_ringAxis < 0 || _gestureFrom is null) return;
        if (Magnet.RingAngle(_ringCenter, RingAxes[_ringAxis], origin, dir) is not { } a) return;
        // IEEERemainder wraps each step into [−π, π], so moving from 3.1 to −3.1 adds about +0.083
        // rather than −6.2, while the total can exceed a full turn.
        _ringTotal += Math.IEEERemainder(a - _ringPrev, Math.Tau);
        _ringPrev = a;
        var step = snap ? Math.Tau / 24 : Math.Tau / 360;
        // Snapping rounds to 15° steps, otherwise to 1°: a total of 0.3 rad with snap gives
        // round(1.146) = 1 step, which is 15°.
        var angle = Math.Round(_ringTotal / step) * step;
        // The rotation is always applied to the piece as it was when the gesture began, so
        // rounding does not build up between moves.
        _live = Magnet.Rotate(_gestureFrom, RingAxes[_ringAxis], angle);
        InsertHint = Loc.T("Rotation autour de {0} : {1}°", "XYZ"[_ringAxis], Fr.N(angle * 180 / Math.PI, 0));
        InsertsMoved?.Invoke();
    }
    public async Task EndRing()
    {
        if (_ringAxis < 0) return;
        var axis = _ringAxis;
        _ringAxis = -1;
        var orig = _gestureFrom;
        var live = _live;
        _gestureFrom = null;
        OnInsertToolChanged(InsertTool);
        if (orig is null || live is null || live.Equals(orig)) { _live = null; InsertsChanged?.Invoke(); return; }
        await ReplaceInsert(live, Loc.T("Rotation de « {0} » autour de {1}", live.Name, "XYZ"[axis]));
    }

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private async Task FlipInsert()
    {
        if (await Settled() is not { } p) return;
        // A flip is recorded only if ReplaceInsert finds that the piece actually changed.
        await ReplaceInsert(Magnet.Flip(p), Loc.T("« {0} » retournée", p.Name));
    }
}
