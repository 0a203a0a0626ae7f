using CommunityToolkit.Mvvm.ComponentModel;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.App;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public string HiddenSideLabel
    {
        // Every HiddenSide value the project can hold must be listed in HiddenSides, otherwise
        // First throws.
        get => HiddenSides.First(h => h.Side == Project.HiddenSide).Label;
        set
        {
            var h = HiddenSides.FirstOrDefault(h => h.Label == value);
            // An unknown label yields the default element, whose Label is null, so the side falls
            // back to Dessous.
            Project.HiddenSide = h.Label == null ? Core.Casting.HiddenSide.Dessous : h.Side;
            OnPropertyChanged();
            ScheduleCommit();
        }
    }
    public IEnumerable<string> HiddenSideLabels => HiddenSides.Select(h => h.Label);

    public List<VentCell> VentCells
    {
        get
        {
            // Rétapper un nid ne bouge rien : le calcul coûteux (des milliers
            // de rayons) saute dès que le probe, le tablier des nids et
            // l'épaisseur de paroi sont inchangés.
            var key = (Probe!, _ventVersion, Hollow.WallThickness);
            if (_ventCells == null || _ventKey.Item1 != key.Item1 || _ventKey.Item2 != key.Item2
                || _ventKey.Item3 != key.Item3)
            {
                _ventCells = VentNetwork.Layout(Project!, Probe!);
                _ventKey = key;
            }
            return _ventCells;
        }
    }

    /// <summary>Nids posés sur une même surface qui se touchent : un seul
    /// réseau de cavités. Le réglage du nid sélectionné s'applique à tout le
    /// groupe ; le couvercle, partagé lui aussi, se cède à qui en veut, le
    /// paramètre du nid désigné tranchant entre plusieurs.</summary>
    private void SyncVentGroup(VentPatch v, string property)
    {
        // The flag stops the writes below from starting another group sync while this one runs.
        // With fewer than two vents there is nothing to share.
        if (_syncingVents || Project!.Vents.Count < 2) return;
        var group = VentNetwork.Groups(Project.Vents.ToList(), Probe!)
            .FirstOrDefault(g => g.Contains(v));
        if (group == null || group.Count < 2) return;
        // Geometry is copied from the changed vent only when a geometry setting changed; otherwise
        // the group is aligned on its first member. For example, a lid change does not carry the
        // clicked vent's cell size to the others.
        var geom = property is "CellSize" or "BarWidth" or "Rotation" ? v : group[0];
        // When the lid setting changed, it comes from the changed vent. Otherwise it comes from
        // the first member with a lid, or from the first member if none has one, so a lid set on
        // any member survives a geometry change.
        var lid = property is "Lid" or "LidRim" or "LidElsewhere" ? v : group.FirstOrDefault(m => m.Lid) ?? group[0];
        _syncingVents = true;
        try
        {
            foreach (var m in group)
            {
                if (m != geom) { m.CellSize = geom.CellSize; m.BarWidth = geom.BarWidth; m.Rotation = geom.Rotation; }
                if (m != lid) { m.Lid = lid.Lid; m.LidRim = lid.LidRim; m.LidElsewhere = lid.LidElsewhere; }
            }
        }
        finally { _syncingVents = false; }
    }

    /// <summary>Épaisseur de paroi derrière le nid sélectionné, lue dans
    /// l'échantillonnage d'étude déjà fait : le plus fin et le plus épais
    /// des alvéoles bornées par la cavité, avec combien elles s'y ouvrent
    /// et combien sont coupées au bord.</summary>
    public string VentThickness
    {
        get
        {
            if (SelectedVent == null) return "";
            // While _probe is still null, the getter asks for it to be warmed and shows a
            // placeholder instead of computing cells.
            if (_probe == null)
            {
                WarmProbeSoon();
                return Loc.T("Préparation de la surface…");
            }
            var cells = VentCells.Where(c => c.Owner == SelectedVent).ToList();
            if (cells.Count == 0) return Loc.T("Aucune alvéole ne tient à cet endroit : rapprochez le nid du milieu de la face.");
            var bounded = cells.Where(c => c.ReachesCavity).ToList();
            int partial = cells.Count(c => c.Partial);
            string size = Loc.T("{0} alvéole{1}", cells.Count, Loc.Pl(cells.Count))
                + (partial > 0 ? Loc.T(" dont {0} coupée{1} au bord", partial, Loc.Pl(partial)) : "");
            var net = VentNetwork.Groups(Project!.Vents.ToList(), Probe)
                .FirstOrDefault(g => g.Contains(SelectedVent));
            string net_ = net is { Count: > 1 }
                ? Loc.T(" Fusionné avec {0} : un seul réseau.", string.Join(", ", net.Where(g => g != SelectedVent).Select(g => g.Name)))
                : "";
            // The cell list is not empty here, since the earlier return handles that case, so Max
            // is defined. It reports the deepest blind cell.
            if (bounded.Count == 0)
                return Loc.T("{0}, borgne{1}, profonde{2} de {3} mm (épaisseur de paroi) : pas de cavité derrière.{4}",
                    size, Loc.Pl(cells.Count), Loc.Pl(cells.Count),
                    Fr.N(cells.Max(c => c.Wall), 2), net_);
            double lo = bounded.Min(c => c.Wall), hi = bounded.Max(c => c.Wall);
            // A spread under 0.05 mm is shown as one mean value. For example, 1.98 and 2.02 mm
            // display as 2.00 mm.
            string th = hi - lo < 0.05 ? Loc.T("{0} mm", Fr.N((lo + hi) / 2, 2)) : Loc.T("{0} à {1} mm", Fr.N(lo, 2), Fr.N(hi, 2));
            // Blind cells are the owned cells that do not reach the cavity.
            string blind = bounded.Count < cells.Count
                ? (cells.Count - bounded.Count > 1
                    ? Loc.T(", {0} borgnes", cells.Count - bounded.Count)
                    : Loc.T(", 1 borgne"))
                : "";
            return (bounded.Count > 1
                    ? Loc.T("{0}{1}. Elles traversent toute la paroi : {2}, jusqu'au vide intérieur.", size, blind, th)
                    : Loc.T("{0}{1}. Elle traverse toute la paroi : {2}, jusqu'au vide intérieur.", size, blind, th))
                + net_;
        }
    }

    private void AddVentAt(Vec3 p, Vec3 n)
    {
        // The cap is checked before anything is created, so a refused click changes nothing.
        if (!AllowedCap("vent.max", Project.Vents.Count, Loc.T("Nids d'abeille sur cette pièce"))) return;
        var v = new VentPatch
        {
            Position = p,
            // Normale "douce" : un creux juste au point cliqué tilte le nid
            // au lieu de l'aplatir (Probe.SmoothNormal).
            Normal = Probe!.SmoothNormal(p, Math.Max(0.4, NewVent.Radius * 0.6), n),
            Radius = NewVent.Radius,
            CellSize = NewVent.CellSize,
            BarWidth = NewVent.BarWidth,
            Rotation = NewVent.Rotation,
            Name = Loc.T("Nid d'abeille {0}", Project.Vents.Count + 1),
        };
        Project.Vents.Add(v);
        SelectedVent = v;

        // Nid posé à côté de l'ouverture : pas d'alvéole derrière, le résultat
        // serait identique au plein — on le dit au lieu d'ajouter en silence.
        if (Hollow.Enabled && Project.HollowData != null
            && !VentNetwork.Layout(v, Probe!, Hollow.WallThickness).Any(c => c.ReachesCavity))
            ShowToast(Loc.T("Pas de cavité sous ce nid : les alvéoles seront borgnes (allègement)."));
    }

    [RelayCommand]
    private async Task ProposeVents()
    {
        if (!Hollow.Enabled)
        {
            ShowToast(Loc.T("Évidez d'abord la pièce (étape 2) : les nids d'abeille ouvrent la cavité au plâtre."));
            return;
        }
        var found = await RunCalcAsync("vents", Loc.T("Recherche des emplacements"), Step.Nids, PrepareVentProposalAsync);
        if (found == null) return;
        NameAction(Loc.T("Nids d'abeille proposés"));
        // Le remplacement ne touche que les nids au nom automatique : ceux
        // renommés à la main restent, et les nouveaux s'ajoutent à côté.
        // Les variantes de chaque langue : un nid « Nid d'abeille » posé dans une
        // autre langue n'est pas reconnu, et les nids proposés par le calcul
        // s'ajoutent à côté au lieu de le remplacer.
        var auto = Loc.Variants("Nid d'abeille").ToList();
        // Auto-named vents are removed before the cap is measured, so their slots count as free
        // room.
        foreach (var r in Project.Vents.Where(v => IsAutoVentName(v.Name, auto)).ToList()) Project.Vents.Remove(r);
        int proposed = found.Count;
        // Recalage par retrait : la limite du pack ne dépend que du nombre de
        // nids restants, pas de combien le calcul a pu en avoir trouvé — le
        // plafond s'applique donc APRÈS le retrait des auto-remplacés.
        if (CapRoom("vent.max", Project.Vents.Count) is { } vRoom && found.Count > vRoom)
            found = found.Take((int)vRoom).ToList();
        foreach (var v in found) Project.Vents.Add(v);
        int i = 1;
        // Auto-named vents, kept and new alike, are renumbered from 1 in list order.
        foreach (var v in Project.Vents)
            if (IsAutoVentName(v.Name, auto)) v.Name = Loc.T("Nid d'abeille {0}", i++);
        // No vents added while some were proposed can only mean the cap left no room.
        ShowToast(found.Count == 0
            ? (proposed > 0
                ? Loc.T("Limite de nids d'abeille de votre pack atteinte : le pack Full n'a pas de limite.")
                : Loc.T("Aucune cavité à ouvrir."))
            : Loc.T("{0} nid{1} d'abeille proposé{2}. Glissez-les pour les déplacer.", found.Count, Loc.Pl(found.Count), Loc.Pl(found.Count)) + (proposed > found.Count ? Loc.T(" ({0} de plus avec le pack Full.)", proposed - found.Count) : ""));
        // This is null when nothing was added, which clears the selection.
        SelectedVent = found.FirstOrDefault();
    }

    /// <summary>Nom automatique : une variante seule, ou suivie d'un espace et d'un numéro.</summary>
    private static bool IsAutoVentName(string? name, List<string> auto) =>
        name != null && auto.Any(a => name == a
            || (name.StartsWith(a + " ", StringComparison.Ordinal)
                && int.TryParse(name.Substring(a.Length + 1), out _)));

    /// <summary>Rafraîchit les explications qui dépendent d'un nid ou de la
    /// cavité. Pas d'Evaluate ici : le couvercle existe déjà dans la géométrie,
    /// refaire tout le calcul à chaque réglage ferait des pauses pour rien.</summary>
    private void RefreshVentInfo()
    {
        OnPropertyChanged(nameof(VentThickness));
        OnPropertyChanged(nameof(LidInfo));
    }

    /// <summary>Découpage des caches : un couvercle par réseau de nids,
    /// coupé au fond de la dernière alvéole. Recalculé seulement si la
    /// surface, les nids ou la paroi changent (Evaluate n'est pas touché).</summary>
    public List<LidCut> LidCuts
    {
        get
        {
            // This uses the same key as VentCells. The lid cuts are built from those cells, so
            // both caches go stale together.
            var key = (Probe!, _ventVersion, Hollow.WallThickness);
            if (_lidCuts == null || _lidKey.Item1 != key.Item1 || _lidKey.Item2 != key.Item2
                || _lidKey.Item3 != key.Item3)
            {
                _lidCuts = LidCutter.Layout(Project, Probe!, VentCells);
                _lidKey = key;
            }
            return _lidCuts;
        }
    }

    private LidCut? LidOfSelected => SelectedVent is { } v
        ? LidCuts.FirstOrDefault(l => l.Group.Contains(v)) : null;

    /// <summary>Explication du couvercle sous le nid sélectionné : hauteur de
    /// la coupe, épaisseur de paroi, biseau éventuel, et nids qui se
    /// partagent le même couvercle.</summary>
    public string LidInfo
    {
        get
        {
            // Only a vent with its lid enabled gets an explanation.
            if (SelectedVent is not { Lid: true }) return "";
            if (_probe == null)
            {
                WarmProbeSoon();
                return "";
            }
            var l = LidOfSelected;
            if (l == null) return Loc.T("Le couvercle ne trouve pas la surface du nid : rapprochez le nid du milieu de la face.");
            // The cut depth is the wall plus the rim. For example, a 1.5 mm wall and a 0.8 mm rim
            // put the cut 2.3 mm under the surface.
            string s = l.Tube is { } t && t.FlankBand > 0
                ? Loc.T("Le couvercle suit la paroi du trou{0}, d'une arête à l'autre. Sur les flancs, le trait de coupe est à {1} mm de l'arête ; ", t.FullTurn ? Loc.T(", sur tout le tour") : "", Fr.N(t.FlankBand, 2))
                  + Loc.T("il rejoint en biais le creux, où la coupe passe à {0} mm sous la surface (derrière la paroi de {1} mm).", Fr.N(l.Plate + l.Rim, 2), Fr.N(l.Plate, 2))
                : l.Tube is { } lt
                    ? Loc.T("Le couvercle suit la paroi du trou{0}, d'une arête à l'autre : coupe à {1} mm sous la surface, paroi de {2} mm et rebord de {3} mm pris sur les flancs.", lt.FullTurn ? Loc.T(", sur tout le tour") : "", Fr.N(l.Plate + l.Rim, 2), Fr.N(l.Plate, 2), Fr.N(l.Rim, 2))
                    : Loc.T("Coupe à {0} mm sous la surface : paroi de {1} mm et rebord de {2} mm.", Fr.N(l.Plate + l.Rim, 2), Fr.N(l.Plate, 2), Fr.N(l.Rim, 2));
            // When a flank band exists, the text above already describes where the cut runs, so
            // the rim note is left out.
            if (l.RimLimited && !(l.Tube is { FlankBand: > 0 }))
                s += Loc.T(" Rebord ramené à {0} mm : la coupe doit rester dans le creux.", Fr.N(l.Rim, 2));
            if (!Hollow.Enabled) s += Loc.T(" Pièce pleine : le couvercle sera une tranche de métal.");
            if (l.Group.Count > 1) s += Loc.T(" Il couvre les {0} nids fusionnés.", l.Group.Count);
            return s;
        }
    }
}
