/*
 * Proposes vent patches in two passes. Propose reads the hollowing result and places vents on each
 * cavity: it gathers surface samples whose inward march reaches that cavity, ranks them, and keeps
 * spaced ones whose vent network reaches the cavity. ForPockets runs after the plaster simulation
 * and places one small vent above each air pocket not marked as in a channel. Both passes build
 * their own surface probe through Builder.Probe.
 */
using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>Proposition automatique des évents.</summary>
public static class VentPlanner
{
    /// <summary>
    /// Trouve les bulles d'air de la coquille et met un évent sur chacune.
    /// </summary>
    public static List<VentPatch> Propose(CastingProject p, double cellSize = 1.2, double bar = 0.45)
    {
        HollowResult? hr = p.HollowData;
        var proposed = new List<VentPatch>();
        // Returns an empty list when there is no hollow data or no cavity.
        if (hr == null || hr.CavityCount == 0) return proposed;
        VoxelGrid g = hr.Grid;
        SurfaceProbe probe = Builder.Probe(p);
        // Volume de chaque bulle.
        var volume = new long[hr.CavityCount + 1];
        // The array has one slot per label plus slot 0, so labels run from 1 to CavityCount and
        // slot 0 is never read by the loop.
        foreach (int lab in hr.CavityLabels) volume[lab]++;
        var samples = SurfaceSamples.Get(p.Source, 12000);
        double shell = hr.WallThickness;
        for (int k = 1; k <= hr.CavityCount; k++)
        {
            // Voxel count times voxel volume gives mm³; cavities under 1.5 are skipped.
            double volMm3 = volume[k] * g.VoxelVolume;
            if (volMm3 < 1.5) continue;
            // Choisit la meilleure porte de sortie de cette bulle.
            var candidates =
                new List<(Vec3 pos, Vec3 normal, double score, double thick)>();
            foreach (var (pos, n) in samples)
            {
                double thick = 0; bool found = false;
                // The march starts one cell beyond the shell and covers about four cells: with
                // shell 1.0 and cell 1.2, t takes 2.2, 3.4, 4.6 and 5.8, then stops because 7.0 is
                // above the 6.1 limit.
                for (double t = shell + g.Size; t <= shell + 4 * g.Size + 0.3;
                     t += g.Size)
                {
                    var (I, J, K) = g.Cell(pos - n * t);
                    if (!g.InRange(I, J, K)) break;
                    int id = g.Index(I, J, K);
                    if (hr.CavityLabels[id] == k)
                    {
                        found = true;
                        thick = hr.Distance[id];
                        break;
                    }
                }
                if (!found) continue;
                if (!SurfaceSamples.FarFromFeatures(p, pos, 0.6)) continue; // pas trop près d'un jet
                // Favorise les parties hautes pour que l'air parte en l'air.
                double up = Vec3.Dot(n, p.HiddenDirection(pos));
                // Thickness is capped at 2 in the score, so depth adds at most 1.2 while height
                // can add up to 2.
                candidates.Add((pos, n, up * 2.0 + Math.Min(thick, 2.0) * 0.6, thick));
            }
            if (candidates.Count == 0) continue;
            // For 300 mm³ this gives want 3 (ceil of 2.5) and rad 3.0 (cbrt 6.69 × 0.45); for 1000
            // mm³, want is clamped to 4 and rad to 3.2.
            int want = Math.Clamp((int)Math.Ceiling(volMm3 / 120), 1, 4);
            double rad = Math.Clamp(Math.Cbrt(volMm3) * 0.45, 1.3, 3.2);
            var got = new List<VentPatch>();
            foreach (var cand in candidates.OrderByDescending(x => x.score))
            {
                if (got.Any(o => (o.Position - cand.pos).Length < rad * 2.6)) continue;
                // Vents of the same cavity stay 2.6 radii apart, and a new one may not overlap
                // vents already kept for earlier cavities.
                if (proposed.Any(o => (o.Position - cand.pos).Length < o.Radius + rad))
                    continue;
                Vec3 n = probe.SmoothNormal(cand.pos, rad * 0.6, cand.normal);
                var ph = new VentPatch
                {
                    Position = cand.pos, Normal = n, Radius = Math.Round(rad, 1),
                    CellSize = cellSize, BarWidth = bar,
                    Name = I18n.Loc.T("Nid d'abeille {0}",
                        proposed.Count + got.Count + 1)
                };
                // Il ne sert à rien si son réseau n'atteint pas la cavité.
                if (!VentNetwork.Layout(ph, probe, p.Hollow.WallThickness)
                        .Any(x => x.ReachesCavity)) continue;
                got.Add(ph);
                if (got.Count >= want) break;
            }
            proposed.AddRange(got);
        }
        return proposed;
    }

    /// <summary>
    /// Après la simulation: met un évent sur les bulles qui restent enfermées
    /// (car inaccessibles depuis le haut, typique d'un coquille avec couvercle).
    /// </summary>
    public static List<VentPatch> ForPockets(CastingProject p, PlasterResult sim)
    {
        SurfaceProbe probe = Builder.Probe(p);
        var added = new List<VentPatch>();
        // Open pockets and closed cavities are handled alike; pockets flagged InChannel are left
        // out.
        var pockets = sim.Pockets.Concat(sim.ClosedCavities)
            .Where(x => !x.InChannel);
        foreach (var pk in pockets)
        {
            Vec3? spot = null;
            Vec3 n = sim.Up;
            // Keeps the first outer, upward-facing hit within 30 along the up direction.
            foreach (var h in probe.RayAll(pk.Top, sim.Up, 30))
            {
                if (probe.IsInner(h.Triangle)) continue;
                if (Vec3.Dot(h.Normal, sim.Up) <= 0) continue;
                spot = h.Point; n = h.Normal; break;
            }
            // Without such a hit, it falls back to the closest surface point within 10, or skips
            // the pocket when there is none.
            if (spot == null)
            {
                var near = probe.Bvh.Closest(pk.Top, 10);
                if (near == null) continue;
                spot = near.Value.Point;
                n = near.Value.Normal;
            }
            // A spot within 2 of an already added vent is dropped, so neighbouring pockets share
            // one vent.
            if (added.Any(v => (v.Position - spot.Value).Length < 2)) continue;
            added.Add(new VentPatch
            {
                Position = spot.Value, Normal = probe.SmoothNormal(spot.Value, 0.6, n),
                Radius = 1.2, CellSize = 0.9, BarWidth = 0.4,
                Name = I18n.Loc.T("Évent (bulle d'air)")
            });
        }
        return added;
    }
}
