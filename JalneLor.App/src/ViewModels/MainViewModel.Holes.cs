using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using static JalneLor.Core.I18n.Loc;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Les valeurs qu'on restitue à l'annulation. Les gouttes en sont : elles ne sont pas une propriété mesurée, seulement les points d'ancrage de l'arbre.</summary>
    static object?[] Values(PlacedFeature f)
    {
        var props = Settable(f.GetType());
        var v = new object?[props.Length + 1];
        for (int i = 0; i < props.Length; i++) v[i] = props[i].GetValue(f);
        // The last slot is always reserved, and is null for anything but a Branch. ToArray gives
        // the snapshot its own array, so later waypoint edits on the branch do not alter it.
        v[^1] = (f as Branch)?.Waypoints.ToArray();
        return v;
    }
    static void Apply(PlacedFeature f, object?[] v)
    {
        var props = Settable(f.GetType());
        for (int i = 0; i < props.Length; i++)
            if (!Equals(props[i].GetValue(f), v[i])) props[i].SetValue(f, v[i]);
        // A null last slot, as on non-branches, leaves waypoints untouched.
        if (f is Branch b && v[^1] is Vec3[] w && !b.Waypoints.SequenceEqual(w)) b.SetWaypoints(w);
    }
    static bool SameValues(object?[] a, object?[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            // Arrays compare by reference under Equals, so waypoint slots need an element-wise
            // comparison.
            if (a[i] is Vec3[] wa && b[i] is Vec3[] wb) { if (!wa.SequenceEqual(wb)) return false; continue; }
            if (!Equals(a[i], b[i])) return false;
        }
        return true;
    }
    static bool Same(ProjectState a, ProjectState b)
        => ReferenceEquals(a.Source, b.Source)
        && a.Hollow == b.Hollow
        && a.Up.Equals(b.Up) && a.HiddenSide == b.HiddenSide && a.LidOpened == b.LidOpened
        && a.OriginalDiagonal == b.OriginalDiagonal && a.AppliedCuts.SequenceEqual(b.AppliedCuts)
        && ReferenceEquals(a.Receiver, b.Receiver) && a.Inserts.SequenceEqual(b.Inserts)
        && a.Features.SequenceEqual(b.Features, ReferenceEqualityComparer.Instance)
        && b.Values.All(kv => a.Values.TryGetValue(kv.Key, out var old) && SameValues(old, kv.Value));

    /// <summary>Ce qu'on note dans le menu pour le passage d'un état à l'autre.</summary>
    static string Describe(ProjectState a, ProjectState b)
    {
        // Insert changes win only while the receiver was just set or kept. Swapping the receiver
        // falls through to the source check.
        if (!a.Inserts.SequenceEqual(b.Inserts) && b.Receiver != null
            && (a.Receiver == null || ReferenceEquals(a.Receiver, b.Receiver)))
            return b.Inserts.Count > a.Inserts.Count ? T("Insertion d'une pièce")
                : b.Inserts.Count < a.Inserts.Count ? T("Suppression d'une pièce insérée")
                : T("Pièce insérée modifiée");
        if (!ReferenceEquals(a.Source, b.Source))
            return a.AppliedCuts.Count == b.AppliedCuts.Count ? T("Taille ou position du modèle") : T("Retrait d'une partie");
        var added = b.Features.Where(f => !a.Values.ContainsKey(f)).ToList();
        var removed = a.Features.Where(f => !b.Values.ContainsKey(f)).ToList();
        var changed = b.Features.Where(f => a.Values.TryGetValue(f, out var old) && !SameValues(old, b.Values[f])).ToList();
        if (added.Count > 0 && removed.Count == 0)
            return added.Count == 1 ? T("Ajout de « {0} »", added[0].Name) : T("Ajout de {0} éléments", added.Count);
        if (removed.Count > 0 && added.Count == 0)
            return removed.Count == 1 ? T("Suppression de « {0} »", removed[0].Name) : T("Suppression de {0} éléments", removed.Count);
        if (added.Count > 0) return T("{0} élément{1} remplacé{2}", added.Count, Loc.Pl(added.Count), Loc.Pl(added.Count));
        if (changed.Count == 1)
        {
            // Déplacer un élément bouge aussi sa position : on dit alors ce qu'on a fait, pas ce que ça touche.
            var f = changed[0];
            // Settable returns properties in the same order Values stored them, so index i reads
            // the Position slot of both snapshots.
            int i = System.Array.FindIndex(Settable(f.GetType()), pi => pi.Name == "Position");
            return i >= 0 && !Equals(a.Values[f][i], b.Values[f][i])
                ? T("Déplacement de « {0} »", f.Name) : T("Réglage de « {0} »", f.Name);
        }
        if (changed.Count > 1) return T("Réglage de {0} éléments", changed.Count);
        if (a.Hollow != b.Hollow)
            return a.Hollow.Item1 == b.Hollow.Item1 ? T("Réglages d'évidage") : !b.Hollow.Item1 ? T("Retrait de l'évidage") : T("Évidage");
        if (!a.Up.Equals(b.Up)) return T("Direction de l'arbre");
        if (a.HiddenSide != b.HiddenSide) return T("Côté caché des ouvertures");
        return T("Modification");
    }

    void Trim()
    {
        while (_undo.Count > HistoryDepth) _undo.RemoveAt(0);
        var keep = new HashSet<Mesh>(ReferenceEqualityComparer.Instance) { _state.Source };
        if (_state.Receiver != null) keep.Add(_state.Receiver);
        foreach (var r in _redo) { keep.Add(r.Source); if (r.Receiver != null) keep.Add(r.Receiver); }
        for (int i = _undo.Count - 1; i >= 0; i--)
        {
            keep.Add(_undo[i].Source);
            if (_undo[i].Receiver != null) keep.Add(_undo[i].Receiver!);
            // Once more than six distinct meshes are needed to reach back this far, this entry and
            // everything older are dropped. The current state and every redo state always keep
            // their meshes, even if that leaves fewer undo steps.
            if (keep.Count > 6) { _undo.RemoveRange(0, i + 1); break; }
        }
        // Only the three newest undo states keep their hollow cache. With ten entries, indices 0
        // to 6 lose it and are recomputed if restored.
        for (int i = _undo.Count - 1 - 3; i >= 0; i--) _undo[i].HollowData = null;
    }
    /// <summary>L'infobulle des boutons annuler/rétablir : ce qu'ils vont défaire ou refaire, pas un mot vide.</summary>
    void RefreshHistory()
    {
        UndoTip = _undo.Count > 0 && _state != null ? T("Annuler : {0} (Ctrl+Z)", _state.Label) : T("Rien à annuler");
        RedoTip = _redo.Count > 0 ? T("Rétablir : {0} (Ctrl+Y)", _redo.Peek().Label) : T("Rien à rétablir");
        UndoCommand.NotifyCanExecuteChanged(); RedoCommand.NotifyCanExecuteChanged();
    }
    bool CanUndo() => _undo.Count > 0 || _commitPending;
    bool CanRedo() => _redo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    void Undo()
    {
        if (IsBusy || _state == null) return;
        // Commit may push the pending change, which is why CanUndo is true with an empty stack.
        if (_commitPending) Commit(); // l'annulation part toujours de l'état enregistré
        // Committing can still leave nothing to undo.
        if (_undo.Count == 0) return;
        var current = _state;
        var prev = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        _redo.Push(current); _state = prev;
        Restore(prev);
        // The tab opened by the undone step is closed. Redo reopens it from IsolatedProject.
        if (current.IsolatedTab != null && Shell != null && Shell.Documents.Contains(current.IsolatedTab)) Shell.Close(current.IsolatedTab);
        RefreshHistory(); RaiseStateChanged();
        ShowToast(T("Annulé : {0}.", current.Label), 4500);
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    void Redo()
    {
        if (IsBusy || _state == null) return;
        if (_commitPending) Commit();
        if (_redo.Count == 0) return;
        var next = _redo.Pop(); _undo.Add(_state); _state = next;
        Restore(next);
        if (next.IsolatedProject != null && Shell != null
            && (next.IsolatedTab == null || !Shell.Documents.Contains(next.IsolatedTab)))
        {
            next.IsolatedTab = Shell.Open(next.IsolatedProject, SelectedAlloy, this, false);
            next.IsolatedTab.LengthUnit = LengthUnit;
        }
        RefreshHistory(); RaiseStateChanged();
        ShowToast(T("Rétabli : {0}.", next.Label), 4500);
    }

    /// <summary>
    /// Remet le projet dans l'état donné. Les collections sont remplies sur elles-mêmes, et la rafale
    /// de changements est signalée comme une restauration.
    /// </summary>
    void Restore(ProjectState s)
    {
        var p = Project; _restoring = true; _bulk = true;
        try
        {
            // The source is only replaced when the reference differs, so an unchanged model is not
            // rebuilt.
            if (!ReferenceEquals(p.Source, s.Source)) p.RestoreSource(s.Source, s.Bodies, s.HollowData);
            p.RestoreInserts(s.Receiver, s.Inserts, s.ComposedFor);
            p.AppliedCuts.Clear(); p.AppliedCuts.AddRange(s.AppliedCuts);
            p.OriginalDiagonal = s.OriginalDiagonal;
            p.Hollow.Enabled = s.Hollow.Item1; p.Hollow.WallThickness = s.Hollow.Item2;
            p.Hollow.VoxelSize = s.Hollow.Item3; p.Hollow.MinCavityVolume = s.Hollow.Item4; p.Up = s.Up;
            p.HiddenSide = s.HiddenSide;
            p.LidOpened = s.LidOpened;
            Sync(p.Vents, s.Vents!); Sync(p.Stones, s.Stones!); Sync(p.Paves, s.Paves!);
            Sync(p.Cuts, s.Cuts!); Sync(p.Holes, s.Holes!);
            Sync(p.Sprues, s.Sprues!); Sync(p.Branches, s.Branches!);
            foreach (var (f, v) in s.Values) Apply(f, v);
            if (p.HollowData != s.HollowData) p.HollowData = s.HollowData; // après le modèle : le cache d'intérieur appartient à la forme
        }
        finally { _bulk = false; _restoring = false; }
        AfterRestore();
    }

    /// <summary>
    /// Une fois l'assemblage composé, les états de l'historique qui portent les mêmes pièces attachées sur ce
    /// modèle reçu reprennent la forme composée au lieu de la recalculer.
    /// </summary>
    void AdoptFusion(Mesh receiver, IReadOnlyList<InsertedPiece> attached, Mesh composed)
    {
        // _state may be null before the first snapshot.
        foreach (var s in _undo.Concat(_redo).Append(_state))
            if (s != null && ReferenceEquals(s.Receiver, receiver) && !ReferenceEquals(s.Source, composed)
                && s.Inserts.Where(i => i.Attached).SequenceEqual(attached)
                && (s.ComposedFor == null || !s.ComposedFor.SequenceEqual(attached)))
            { s.Source = composed; s.Bodies = null; s.HollowData = null; s.ComposedFor = [.. attached]; }
    }

    static void Sync<T>(ObservableCollection<T> col, List<T> items)
    {
        // An identical collection raises no notification at all.
        if (col.SequenceEqual(items)) return;
        // Removing items one at a time raises a Remove notification per item instead of a single
        // Reset.
        foreach (var it in col.ToList()) col.Remove(it);
        foreach (var it in items) col.Add(it);
    }

    /// <summary>Remet en face ce qui se rebâtit : évents (et leurs zones), pierres (et leur liste), lecture, simulation, sélections.</summary>
    void AfterRestore()
    {
        // Bumping the versions makes vent and pavé derived data rebuild against the restored
        // features.
        _ventVersion++; _paveVersion++; ResetProbe(); _partUndo = null; UndoPartText = "";
        // The hollow is marked stale only when it is enabled and the restored state carries no
        // cache.
        HollowStale = Hollow.Enabled && Project.HollowData == null; Simulation = null; MetalSim = null; Result = null; CutPreview = null;
        RefreshCutApplied();
        if (SelectedVent != null && !Project.Vents.Contains(SelectedVent)) SelectedVent = null;
        if (SelectedStone != null && !Project.Stones.Contains(SelectedStone)) SelectedStone = null;
        if (SelectedPave != null && !Project.Paves.Contains(SelectedPave)) SelectedPave = null;
        if (SelectedCut != null && !Project.Cuts.Contains(SelectedCut)) SelectedCut = null;
        if (SelectedHole != null && !Project.Holes.Contains(SelectedHole)) SelectedHole = null;
        if (SelectedSprue != null && !Project.Sprues.Contains(SelectedSprue)) SelectedSprue = null;
        if (SelectedBranch != null && !Project.Branches.Contains(SelectedBranch)) SelectedBranch = null;
        OnPropertyChanged(nameof(TreeDirection)); OnPropertyChanged(nameof(HiddenSideLabel));
        RefreshVentInfo(); OnPropertyChanged(nameof(CutOffset));
        RefreshSprueAngles(); RefreshBranchPanel(); RefreshStoneItems();
        RefreshInfo(); RefreshHollowInfo(); ResetInsertState(); RefreshSteps(); ModelChanged();
        Notify(SceneChange.Model | SceneChange.Inner | SceneChange.Features | SceneChange.Simulation
            | SceneChange.Result | SceneChange.CutPreview);
        if (Project.ComposedStale && NeedsComposed) FuseSoon();
    }

    public DrillHole? EditedHole => SelectedHole ?? NewHole;

    public bool IsHoleSelected => SelectedHole != null;
    public bool PlacingCut { get => IsPlacing && !HoleMode; set { HoleMode = false; IsPlacing = value; } }
    /// <summary>
    /// Setting false leaves HoleMode as it was. Only PlacingCut clears it.
    /// </summary>
    public bool PlacingHole { get => IsPlacing && HoleMode; set { HoleMode = value || HoleMode; IsPlacing = value; } }
    void RefreshPlacingButtons() { OnPropertyChanged(nameof(PlacingCut)); OnPropertyChanged(nameof(PlacingHole)); OnPropertyChanged(nameof(PlacementHint)); }

    /// <summary>La hauteur ne se règle que sur un trou qui ne pointe pas à la verticale.</summary>
    public bool HoleHeightAvailable => SelectedHole is { } h && Math.Abs(h.Normal.Z) < 0.9;

    /// <summary>Jusqu'où monter le trou : <see cref="HoleHeight"/> ne dépasse pas la hauteur du modèle.</summary>
    public double HoleHeightMax => HasModel ? Math.Max(0.1, Math.Round(Project.Source.GetBounds().Size.Z, 2)) : 1;

    /// <summary>
    /// La hauteur du trou, mesurée depuis le bas du modèle. Bouger le champ remonte et redescend le centre le long
    /// de la face : c'est là qu'il faut percer, pas à la main. Comme un curseur du plan de coupe.
    /// </summary>
    public double HoleHeight
    {
        get => SelectedHole is { } h && HasModel ? Math.Round(h.Position.Z - Project.Source.GetBounds().Min.Z, 3) : 0;
        set
        {
            if (SelectedHole is not { } h || !HasModel) return;
            var box = Project.Source.GetBounds();
            // With Min.Z = 2 and Max.Z = 12, a value of 15 gives z = 12.
            double z = Math.Clamp(box.Min.Z + value, box.Min.Z, box.Max.Z);
            if (Math.Abs(z - h.Position.Z) < 1e-4) return;
            var slid = SlideToHeight(h, z);
            // Raising the change without moving makes the field snap back to the actual height.
            if (slid is null) { ShowToast(T("Le trou ne peut pas glisser jusque-là sur cette face."), 4500); OnPropertyChanged(nameof(HoleHeight)); return; }
            NameAction(T("Hauteur du trou"));
            MoveFeature(h, slid.Value.Point, slid.Value.Normal);
            // A gap over 0.05 means the walk stopped short of the requested height.
            if (Math.Abs(slid.Value.Point.Z - z) > 0.05)
                ShowToast(T("La face s'arrête là : trou posé à {0} mm de haut.",
                    Fr.N(slid.Value.Point.Z - box.Min.Z, 2)), 4500);
            OnPropertyChanged(nameof(HoleHeight));
        }
    }

    /// <summary>
    /// Le trou posé à cette hauteur sur la même face, la normale reprise de l'endroit : la marche est courte, le
    /// curseur ne va jamais très loin d'une pose lisible. <c>null</c> si la face n'offre rien à cette hauteur.
    /// </summary>
    SurfacePoint? SlideToHeight(DrillHole h, double z)
    {
        var start = Probe.ClosestOuter(h.Position, Math.Max(1.0, h.Diameter));
        if (start is null) return null;
        var sp = new SurfacePoint(start.Value.Point, start.Value.Normal, Vec3.UnitZ);
        for (int i = 0; i < 60; i++)
        {
            double dz = z - sp.Point.Z;
            if (Math.Abs(dz) < 0.005) break;
            // Le déplacement respecte la pente de la face : on suit ce qu'on voit, le curseur remonte et le trou avec.
            var along = Vec3.UnitZ - sp.Normal * Vec3.Dot(Vec3.UnitZ, sp.Normal);
            double len = along.Length;
            if (len < 0.15) break; // face presque horizontale : elle ne mène plus ni plus haut ni plus bas
            var next = Probe.Walk(new SurfacePoint(sp.Point, sp.Normal, along / len),
                                  Math.Clamp(dz / len, -1, 1), 0, 32);
            if (next is null || (next.Value.Point - sp.Point).Length < 0.0001) break;
            sp = next.Value;
        }
        // This returns wherever the walk stopped, even short of z. It is null only when no outer
        // point was found, so the caller compares heights itself.
        return sp;
    }
    /// <summary>
    /// L'axe effectif du foret : une direction fixe verrouillée sur X, Y ou Z, la normale de la surface sinon.
    /// </summary>
    static Vec3 HoleDirection(string axis, Vec3 surfaceNormal)
    {
        bool fixedAxis = axis is "X" or "Y" or "Z";
        if (!fixedAxis) return surfaceNormal;
        var a = Axis(axis);
        // When the dot product is exactly zero, the positive axis is kept.
        return Vec3.Dot(a, surfaceNormal) < 0 ? -a : a; // dans le demi-espace de la surface : on perce la pièce, on ne traverse pas l'air
    }
    /// <summary>Le trou créé au point cliqué : dans l'arbre, il devient sélectionné comme le ferait un clic sur lui.</summary>
    void AddHoleAt(Vec3 p, Vec3 n)
    {
        var m = NewHole;
        var h = new DrillHole { Position = p, Diameter = m.Diameter, Depth = m.Depth, Through = m.Through, Axis = m.Axis,
                                Name = T("Trou {0} · Ø {1} mm", Project.Holes.Count + 1, Fr.N(m.Diameter, 2)) };
        // The smoothing radius is 0.6 × diameter with a floor of 0.3. Ø 1 mm gives 0.6, and Ø 0.4
        // mm gives 0.3.
        h.Normal = HoleDirection(h.Axis, Probe.SmoothNormal(p, Math.Max(0.3, h.Diameter * 0.6), n));
        Project.Holes.Add(h);
        SelectedHole = h;
    }
    /// <summary>
    /// L'axe de perçage : X, Y ou Z, ou « S » pour suivre la surface. Change aussi le trou sélectionné,
    /// sans déplacer son centre.
    /// </summary>
    public string HoleAxis
    {
        // Any stored value other than X, Y or Z, including the empty string set below, shows as
        // "S".
        get => EditedHole.Axis is "X" or "Y" or "Z" ? EditedHole.Axis : "S";
        set
        {
            var h = EditedHole;
            string a = value is "X" or "Y" or "Z" ? value : "";
            if (h.Axis == a) return;
            h.Axis = a;
            // The template NewHole only stores the axis. It has no surface to reorient on.
            if (SelectedHole != null) ReorientHole(h);
            OnPropertyChanged(nameof(HoleAxis));
        }
    }
    /// <summary>L'axe libre reprend la normale de la surface au point du trou, axe fixe l'axe cardinal sur cette même surface.</summary>
    void ReorientHole(DrillHole h)
    {
        var start = Probe.ClosestOuter(h.Position, Math.Max(1.0, h.Diameter));
        // Without an outer point near the hole, the current normal is kept and only the axis rule
        // is reapplied. The position never moves.
        var n = start is { } s ? Probe.SmoothNormal(s.Point, Math.Max(0.3, h.Diameter * 0.6), s.Normal) : h.Normal;
        h.Normal = HoleDirection(h.Axis, n);
    }
    /// <summary>Retourner un trou qui part de l'intérieur de la pièce le remet dans la bonne direction.</summary>
    [RelayCommand]
    void FlipHole()
    {
        if (SelectedHole is not { } h) return;
        // Only the normal is reversed. Changing the axis later recomputes the direction from the
        // surface and discards the flip.
        h.Normal = -h.Normal;
    }
}
