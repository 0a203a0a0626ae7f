using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>
/// Dimensions recommandées pour les tiges de coulée.
/// Une tige trop fine se bouche avant que la pièce soit remplie.
/// La règle de Chvorinov donne le temps de prise: pour faire durer l'alimentation
/// assez longtemps, la tige doit avoir une bonne partie de l'épaisseur maximale.
/// </summary>
public static class SpruePlanner
{
    public static List<Sprue> Propose(
        CastingProject p,
        IProgress<(string status, double frac)>? progress = null)
    {
        progress?.Report((I18n.Loc.T("Analyse des épaisseurs"), 0.1));
        VoxelModel model = VoxelModel.Build(p, includeSprues: true);
        VoxelGrid g = model.Grid;
        // dist holds half-thicknesses, so thicknesses below are doubled.
        float[] dist = g.DistanceTransform(model.Metal);

        var (labels, count) = g.Label(model.Metal);
        var size = new long[count + 1];
        foreach (int lab in labels) size[lab]++;
        long total = model.Metal.LongCount(x => x);

        var probe = Builder.Probe(p);
        Vec3 hidden = -p.Up.Normalized();
        var samples = SurfaceSamples.Get(p.Source, 15000);
        var sprues = new List<Sprue>();

        progress?.Report((I18n.Loc.T("Choix des points d'attache"), 0.4));
        for (int part = 1; part <= count; part++)
        {
            // Parts under max(30 cells, 1% of all metal) get no sprue. With 10000 metal cells the
            // floor is 100.
            if (size[part] < Math.Max(30, total * 0.01)) continue;

            float tmax = 0;
            for (int k = 0; k < labels.Length; k++)
                if (labels[k] == part && dist[k] > tmax) tmax = dist[k];

            // Full maximum thickness of this part. tmax stays the half value for the score ratio.
            double tMax = 2f * tmax;

            // Points de surface candidats, notés selon l'épaisseur sous le
            // point et leur accessibilité depuis l'arbre.
            var scored = new List<(Vec3 pos, Vec3 normal, Vec3 fromTree,
                double thickAt, double score, int start)>();
            foreach (var (pos, n) in samples)
            {
                // Le point doit être logé DANS la pièce, pas juste posé à sa
                // surface.
                (int I, int J, int K) = g.Cell(pos - n * g.Size);
                if (!g.InRange(I, J, K)) continue;
                int idx = g.Index(I, J, K);
                if (labels[idx] != part) continue;
                if (!SurfaceSamples.FarFromFeatures(p, pos, 0.8)) continue;
                // Plus grande épaisseur sous le point, tant qu'on reste
                // dans le métal.
                float thickAt = 0;
                int start = -1;
                // Walks inward at most 3.5 and stops on leaving the metal. The deepest cell
                // becomes start.
                for (double t = g.Size; t < 3.5; t += g.Size)
                {
                    (int J2, int J3, int J4) = g.Cell(pos - n * t);
                    if (!g.InRange(J2, J3, J4)) break;
                    int id = g.Index(J2, J3, J4);
                    if (!model.Metal[id]) break;
                    if (dist[id] > thickAt) { thickAt = dist[id]; start = id; }
                }
                if (start < 0) continue;
                double up = Vec3.Dot(n, hidden);
                // Faces turned more than slightly away from the hidden side are rejected.
                if (up < -0.2) continue; // l'intérieur d'une tulipe n'est pas
                                         // un point de coulée
                Vec3 outward = (n * 0.6 + hidden).Normalized();
                scored.Add((pos, n, outward,
                    2f * thickAt,
                    1.6 * thickAt / tmax + up + 0.5 * Vec3.Dot(outward, hidden),
                    start));
            }
            if (scored.Count == 0) continue;

            // Parmi les points les mieux notés, le premier dont la tige
            // a le champ libre.
            Sprue? chosen = null;
            int chosenStart = -1;
            // Only the 400 best candidates are tried, and the first with a clear path wins.
            foreach (var c in scored.OrderByDescending(c => c.score).Take(400))
            {
                double d = Diameter(c.thickAt, tMax);
                double d0 = d;
                // A diameter of 2.8 gives a length of round(8.36) = 8.
                double len0 = Math.Round(5 + d0 * 1.2);
                if (!Clear(probe, c.pos, c.fromTree, d0 / 2, len0)) continue;

                chosen = new Sprue
                {
                    Position = c.pos,
                    Normal = c.fromTree,
                    Diameter = d0,
                    Length = len0,
                    Name = I18n.Loc.T("Tige {0}", sprues.Count + 1),
                    Reason = I18n.Loc.T(
                        "Partie la plus épaisse accessible ({0:0.0} mm), orientée vers l'arbre.",
                        c.thickAt)
                };
                chosenStart = c.start;
                break;
            }
            if (chosen == null) continue;
            sprues.Add(chosen);

            progress?.Report((I18n.Loc.T("Contrôle de l'alimentation en métal"), 0.7));
            var (k0, k1, k2) = g.Cell(chosen.Position - chosen.Normal * g.Size);
            // An off-grid attachment means no second sprue for this part.
            if (!g.InRange(k0, k1, k2)) continue;
            // The route search starts where the part is as thick as the chosen candidate.
            float[] wide0 = Widest(g, model.Metal, dist, labels, part, chosenStart);

            int added = 0;
            // Une seconde tige n'est retenue que sur une zone assez épaisse
            // reliée à la première par un passage étroit.
            double willStay = Math.Max(1.4, p.Hollow.Enabled
                ? 1.6 * p.Hollow.WallThickness : 0);
            foreach (var c in scored.OrderByDescending(c => c.thickAt))
            {
                // At most one extra sprue per part.
                if (added >= 1) break;
                if (2 * dist[c.start] < willStay) continue;
                // A zone is kept only where the narrowest half-width on the route from the first
                // sprue is below half the zone's own half-thickness.
                if (wide0[c.start] >= 0.5f * dist[c.start]) continue;
                // Sprues of earlier parts count too.
                if (sprues.Any(s => (s.Position - c.pos).Length < 4)) continue;
                // The second sprue is 15% thinner.
                double d = Diameter(c.thickAt, tMax) * 0.85;
                double len = Math.Round(5 + d * 1.2);
                if (!Clear(probe, c.pos, c.fromTree, d / 2, len)) continue;
                sprues.Add(new Sprue
                {
                    Position = c.pos,
                    Normal = c.fromTree,
                    Diameter = Math.Round(d, 1),
                    Length = len,
                    Name = I18n.Loc.T("Tige {0}", sprues.Count + 1),
                    Reason = I18n.Loc.T(
                        "Zone épaisse ({0:0.0} mm) reliée par un passage de {1:0.0} mm : alimentation directe.",
                        2 * dist[c.start], 2 * wide0[c.start])
                });
                added++;
                (int t1, int t2, int t3) = g.Cell(c.pos - c.fromTree * g.Size);
                if (!g.InRange(t1, t2, t3)) continue;
                float[] wide0b = Widest(g, model.Metal, dist, labels, part, c.start);
                for (int k = 0; k < wide0.Length; k++)
                    wide0[k] = Math.Max(wide0[k], wide0b[k]);
            }
        }
        progress?.Report((I18n.Loc.T("Terminé"), 1));
        return sprues;
    }

    private static double Diameter(double thickAt, double tMax)
    {
        // Thickness 2.0 with tMax 4.0 gives max(2.2, 2.8) = 2.8. The result always lies in 1.5 to
        // 4.5.
        double d = thickAt * 1.1;
        d = Math.Max(d, tMax * 0.7);
        return Math.Round(Math.Clamp(d, 1.5, 4.5), 1);
    }

    /// <summary>Aucune géométrie sur le trajet de la tige.</summary>
    private static bool Clear(SurfaceProbe probe, Vec3 p, Vec3 d, double r, double len)
    {
        var frame = new Frame(p, d, 0);
        // Centre plus six points at 60° steps on a ring of 0.9 r.
        var pts = new List<(double, double)> { (0, 0) };
        for (int k = 0; k < 6; k++)
            pts.Add((r * 0.9 * Math.Cos(k * Math.PI / 3), r * 0.9 * Math.Sin(k * Math.PI / 3)));
        foreach (var (u, v) in pts)
        {
            // Rays start max(0.6, 1.2 r) out, so r = 1.4 gives 1.68. Any hit at any distance
            // blocks the sprue.
            Vec3 start = frame.ToWorld(u, v, Math.Max(0.6, r * 1.2));
            if (probe.Bvh.RayFirst(start, d, 0, 1_000_000) != null)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Pour chaque cellule de la pièce, largeur (en demi-épaisseur)
    /// du passage reliant la cellule au point d'attache de la tige.
    /// </summary>
    private static float[] Widest(VoxelGrid g, bool[] metal, float[] dist,
        int[] labels, int part, int start)
    {
        // Cells never reached, or outside the part, keep 0.
        var wide = new float[g.Count];
        // Widest-path search: each cell gets the largest achievable minimum dist along a path from
        // start inside the part. PriorityQueue pops the smallest priority, so priorities are
        // negated to take the widest first.
        var q = new System.Collections.Generic.PriorityQueue<int, float>();
        wide[start] = dist[start];
        q.Enqueue(start, -dist[start]);
        while (q.TryDequeue(out int idx, out float negBottleneck))
        {
            float bottleneck = -negBottleneck;
            // Stale entries whose cell has since been improved are skipped.
            if (bottleneck < wide[idx]) continue;
            (int I, int J, int K) = g.Coords(idx);
            foreach (int n in g.Neighbors6(I, J, K))
            {
                if (labels[n] != part) continue;
                float nb = Math.Min(bottleneck, dist[n]);
                if (nb > wide[n]) { wide[n] = nb; q.Enqueue(n, -nb); }
            }
        }
        return wide;
    }
}
