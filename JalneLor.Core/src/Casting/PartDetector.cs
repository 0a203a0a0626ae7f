/*
 * Voxelizes the source model, collects the centres of filled voxels, and proposes up to `max` cut
 * planes for separating the model before casting. Candidates come from two places: pairs of
 * overlapping bodies in the file, and section-area profiles along the world axes plus any distinct
 * principal axes, where narrow necks or sudden changes of section score high. The best raw
 * candidates are then re-evaluated by removing a thin slab around each plane and counting the
 * sizable connected volumes that remain, rescored, and filtered against one another and against
 * planes already applied. `PartRemoval` is a plain holder for two meshes, their cut lists and a
 * flag array.
 */
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>Find where a model can be separated before casting.</summary>
public static class PartDetector
{
    /// <summary>Reason shared by candidates based on the file's own volumes.</summary>
    static string TwoBodies => Loc.T(
        "Deux volumes distincts du fichier se rejoignent ici (chaton et anneau, par exemple) : la coupe les sépare là où la section est la plus fine.");

    /// <summary>
    /// Returns planes in descending final score, with at most `max` entries and only the first one
    /// enabled; the list is empty when the model fills fewer than 50 voxels. Progress runs from 0.1
    /// to 1.0.
    /// </summary>
    public static List<CutPlane> Detect(CastingProject p, int max = 4, IProgress<(string, double)>? progress = null)
    {
        progress?.Report((Loc.T("Analyse des volumes"), 0.1));
        var b = p.Source.GetBounds();
        const int target = 140;
        // The grid edge `g.Size` (called h below) is the unit behind every bin, slab and area
        // computed later.
        var g = VoxelGrid.Around(b, VoxelGrid.SuggestSize(b, target), 0.3);
        var inside = g.Voxelize(p.Source);
        var pts = new List<Vec3>();
        for (int z = 0; z < g.NZ; z++)
        {
            for (int y = 0; y < g.NY; y++)
            {
                for (int x = 0; x < g.NX; x++)
                {
                    if (inside[g.Index(x, y, z)])
                    {
                        pts.Add(g.Center(x, y, z));
                    }
                }
            }
        }
        // Too few filled voxels for meaningful profiles, so no suggestion is made.
        if (pts.Count < 50)
        {
            return new List<CutPlane>();
        }
        // Model volume estimated from filled voxels; every fractional threshold below is relative
        // to this value.
        double total = pts.Count * g.VoxelVolume;
        var axes = new List<Vec3> { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ };
        foreach (var pa in PrincipalAxes(pts))
        {
            // A principal axis is added only if it lies more than about 16° from every axis
            // already listed (|cos| < 0.96).
            if (axes.All(x => Math.Abs(Vec3.Dot(x, pa)) < 0.96))
            {
                axes.Add(pa);
            }
        }
        var candidates = new List<(Vec3 a, double pos, double score, string reason)>();
        candidates.AddRange(BodyCandidates(p, total, pts, g.Size));
        int k = 0;
        foreach (var axis in axes)
        {
            progress?.Report((Loc.T("Recherche des séparations"), 0.2 + 0.5 * k++ / axes.Count));
            candidates.AddRange(Scan(pts, axis, g.Size, total));
        }
        progress?.Report((Loc.T("Évaluation des séparations"), 0.75));

        // Evaluation based on what would actually remain of the model.
        var origin = b.Center;
        var evaluated = new List<(Vec3 a, double pos, double score, string reason, Vec3 p, int pieces)>();
        // Only the 24 highest raw scores go through the costlier connected-component evaluation.
        foreach (var c in candidates.OrderByDescending(f => f.score).Take(24))
        {
            // Candidate positions are signed distances along the normal, so this projects the
            // bounds centre onto the plane dot(x, a) = pos. Example: origin (10,0,0), a = UnitX,
            // pos 4 gives the point (4,0,0).
            var cut = origin + c.a * (c.pos - Vec3.Dot(origin, c.a));
            var (pieces, secondary) = Pieces(g, inside, Plane.FromPointNormal(cut, c.a));
            // Kept only if at least two sizable pieces remain and the second largest holds at
            // least 8% of the volume.
            if (pieces < 2 || secondary < 0.08 * total)
            {
                continue;
            }
            // secondary^(2/3) is an area scale for the smaller piece, so `balance` compares cut
            // area to that piece's size. Example: secondary 1000 and section 50 give 50/100 = 0.5.
            double balance = SectionArea(pts, c.a, c.pos, g.Size) / Math.Pow(secondary, 2.0 / 3.0);
            // Body candidates are penalised gently, with a factor in [0.5, 1]. Other candidates
            // get 1.2 − balance in [0.3, 1], times a further factor that drops below 1 when the
            // second piece is under 20% of the total. Example: balance 0.5, secondary 10%, raw 0.9
            // gives 0.9 × 0.7 × 0.5 = 0.315.
            var score = c.reason == TwoBodies
                ? c.score * Math.Clamp(1.2 - 0.4 * balance, 0.5, 1)
                : c.score * Math.Clamp(1.2 - balance, 0.3, 1) * Math.Clamp(secondary / (0.2 * total), 0.4, 1);
            evaluated.Add((c.a, c.pos, score, c.reason, cut, pieces));
        }
        var best = new List<(Vec3 a, double pos, double score, string reason, Vec3 p, int pieces)>();
        foreach (var c in evaluated.OrderByDescending(f => f.score))
        {
            // The list is sorted descending, so the first score under 0.2 ends the selection.
            if (c.score < 0.2)
            {
                break;
            }
            // Skips a near-parallel duplicate (|cos| > 0.94) within 2 units, negating the earlier
            // position when the normals point opposite ways. Also skips a cut whose point lies
            // within 1 unit of an applied plane that is near-parallel to it.
            if (best.Any(o => Math.Abs(Vec3.Dot(o.a, c.a)) > 0.94
                     && Math.Abs(o.pos * Math.Sign(Vec3.Dot(o.a, c.a)) - c.pos) < 2)
                 || p.AppliedPlanes.Any(a => Math.Abs(Vec3.Dot(a.N, c.a)) > 0.94 && Math.Abs(a.Distance(c.p)) < 1))
            {
                continue;
            }
            best.Add(c);
            if (best.Count >= max)
            {
                break;
            }
        }
        var planes = new List<CutPlane>();
        int n = 1;
        foreach (var c in best)
        {
            planes.Add(new CutPlane
            {
                Name = Loc.T("Séparation {0} · {1}", n++, Direction(c.a)),
                Position = c.p, Normal = c.a,
                Reason = c.reason + (c.pieces > 2 ? Loc.T(" Donne {0} morceaux.", c.pieces) : ""),
                Score = Math.Round(c.score * 100),
                Enabled = false
            });
        }
        if (planes.Count > 0)
        {
            planes[0].Enabled = true;
        }
        progress?.Report((Loc.T("Analyse terminée"), 1.0));
        return planes;
    }

    /// <summary>Candidate separations along an axis, from the profile of its sections.</summary>
    static IEnumerable<(Vec3 a, double pos, double score, string reason)> Scan(List<Vec3> pts, Vec3 axis, double h, double total)
    {
        double smin = double.MaxValue, smax = double.MinValue;
        foreach (var pt in pts)
        {
            double s = Vec3.Dot(pt, axis);
            smin = Math.Min(smin, s);
            smax = Math.Max(smax, s);
        }
        // Bins of width h cover the projected range, and the +1 keeps the maximum projection in
        // range. With fewer than 8 bins the axis is too short to profile.
        int n = (int)Math.Ceiling((smax - smin) / h) + 1;
        if (n < 8)
        {
            yield break;
        }
        var count = new double[n];
        foreach (var pt in pts)
        {
            count[(int)((Vec3.Dot(pt, axis) - smin) / h)]++;
        }
        var sect = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = 0;
            int cnt = 0;
            for (int k = -1; k <= 1; k++)
            {
                if (i + k >= 0 && i + k < n)
                {
                    sum += count[i + k];
                    cnt++;
                }
            }
            // Section per bin is a 3-bin moving average of voxel counts times the face area h²;
            // the end bins average only two.
            sect[i] = sum / cnt * h * h;
        }
        var vol = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            // Prefix sums: vol[i] is the volume lying in bins below i.
            vol[i + 1] = vol[i] + count[i] * h * h * h;
        }
        // A neck is judged against sections within about 3 units on each side, and a jump compares
        // sections about 0.6 units apart. Example: h = 0.5 gives band 6 and step 1.
        int band = Math.Max(2, (int)Math.Round(3 / h));
        int step = Math.Max(1, (int)Math.Round(0.6 / h));
        var score = new double[n];
        var reason = new string[n];
        for (int i = 1; i < n - 1; i++)
        {
            double below = vol[i], above = total - vol[i];
            // Positions leaving less than 10% of the volume on either side are never proposed.
            if (Math.Min(below, above) < 0.1 * total)
            {
                continue;
            }
            double m0 = 0, m1 = 0;
            for (int k = Math.Max(0, i - band); k < i; k++)
            {
                m0 = Math.Max(m0, sect[k]);
            }
            for (int k = i + 1; k <= Math.Min(n - 1, i + band); k++)
            {
                m1 = Math.Max(m1, sect[k]);
            }
            // A neck needs wider sections on both sides, so the smaller of the two side maxima is
            // used. Because sect must be under 0.55·m, neck scores exceed 0.45; sect 20 and m 80
            // give 0.75.
            double m = Math.Min(m0, m1);
            if (sect[i] < 0.55 * m && sect[i] > 0)
            {
                score[i] = 1 - sect[i] / m;
                reason[i] = Loc.T("Étranglement : section de {0:0.0} mm² entre deux zones plus larges ({1:0} et {2:0} mm²).", sect[i], m0, m1);
            }
            if (i - step >= 0 && i + step < n && sect[i - step] > 0 && sect[i + step] > 0)
            {
                // Ratio of the larger to the smaller nearby section. A jump of 2.2 scores about
                // 0.46 and a jump of 4 scores 0.6375; the result replaces a neck score only if it
                // is higher.
                double jump = Math.Max(sect[i + step] / sect[i - step], sect[i - step] / sect[i + step]);
                double sc = (1 - 1 / jump) * 0.85;
                if (jump >= 2.2 && sc > score[i])
                {
                    score[i] = sc;
                    reason[i] = Loc.T("Changement de forme : la section passe de {0:0.0} à {1:0.0} mm².",
                        Math.Min(sect[i - step], sect[i + step]), Math.Max(sect[i - step], sect[i + step]));
                }
            }
        }
        // Non-maximum suppression over about ±0.8 units. Among equal scores only the lowest index
        // survives, and scores of 0.3 or less are dropped.
        int nms = Math.Max(1, (int)Math.Round(0.8 / h));
        for (int i = 0; i < n; i++)
        {
            if (score[i] <= 0.3)
            {
                continue;
            }
            bool max = true;
            for (int k = Math.Max(0, i - nms); k <= Math.Min(n - 1, i + nms) && max; k++)
            {
                if (score[k] > score[i] || (score[k] == score[i] && k < i))
                {
                    max = false;
                }
            }
            if (max)
            {
                // The position returned is the centre of the bin.
                yield return (axis, smin + (i + 0.5) * h, score[i], reason[i]);
            }
        }
    }

    /// <summary>
    /// Labels a normal by its dominant component above 0.96. Z is tested first, so a Z normal reads
    /// as a horizontal cut.
    /// </summary>
    static string Direction(Vec3 a)
    {
        double x = Math.Abs(a.X), y = Math.Abs(a.Y);
        if (Math.Abs(a.Z) > 0.96)
        {
            return Loc.T("horizontale");
        }
        if (x > 0.96)
        {
            return Loc.T("verticale X");
        }
        if (y > 0.96)
        {
            return Loc.T("verticale Y");
        }
        return Loc.T("oblique");
    }

    /// <summary>Separations suggested by volumes that already exist in the file.</summary>
    static IEnumerable<(Vec3 a, double pos, double score, string reason)> BodyCandidates(CastingProject p, double total, List<Vec3> pts, double h)
    {
        var bodies = p.Bodies;
        if (bodies.Count < 2)
        {
            yield break;
        }
        // Signed volume and bounds are computed once per body for the pair loop.
        var info = bodies.Select(m => (m, vol: m.SignedVolume(), box: m.GetBounds())).ToList();
        for (int i = 0; i < info.Count; i++)
        {
            for (int j = i + 1; j < info.Count; j++)
            {
                var (m1, v1, b1) = info[i];
                // Only pairs with overlapping boxes are considered; a pair is also skipped if the
                // smaller body is under 5% of the model or the box centres coincide.
                if (!b1.Intersects(info[j].box))
                {
                    continue;
                }
                var (m2, v2, b2) = info[j];
                if (Math.Min(v1, v2) < 0.05 * total)
                {
                    continue;
                }
                var d = b2.Center - b1.Center;
                if (d.LengthSquared < 1e-8)
                {
                    continue;
                }
                d = d.Normalized();
                // The centre-to-centre direction is snapped to a world axis when it lies within
                // about 26° of it (|cos| > 0.9).
                foreach (var ax in new[] { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ })
                {
                    if (Math.Abs(Vec3.Dot(d, ax)) > 0.9)
                    {
                        d = ax * Math.Sign(Vec3.Dot(d, ax));
                    }
                }
                // lo and hi bracket the overlap along d, from the near face of the second body to
                // the far face of the first, widened by 0.03. The end with the smaller section is
                // chosen.
                double lo = m2.Vertices.Min(v => Vec3.Dot(v, d)) - 0.03;
                double hi = m1.Vertices.Max(v => Vec3.Dot(v, d)) + 0.03;
                double a0 = SectionArea(pts, d, lo, h), a1 = SectionArea(pts, d, hi, h);
                double pos = a0 <= a1 ? lo : hi;
                var a = d;
                // The normal is flipped so its components sum to a non-negative value, and pos is
                // negated so it still describes the same plane.
                if (d.X + d.Y + d.Z < 0)
                {
                    a = -d;
                    pos = -pos;
                }
                yield return (a, pos, 0.95, TwoBodies);
            }
        }
    }

    /// <summary>Area of the model's section at a position along an axis.</summary>
    static double SectionArea(List<Vec3> pts, Vec3 axis, double s, double h)
    {
        int count = 0;
        foreach (var pt in pts)
        {
            // Counts voxel centres in a slab one voxel thick, [s − h/4, s + 3h/4), and multiplies
            // the count by h² to get an area.
            double t = Vec3.Dot(pt, axis) - s;
            if (t >= -h * 0.25 && t < h * 0.75)
            {
                count++;
            }
        }
        return count * h * h;
    }

    /// <summary>How many important volumes remain around a candidate separation.</summary>
    static (int pieces, double secondary) Pieces(VoxelGrid g, bool[] inside, Plane pl)
    {
        var kept = new bool[inside.Length];
        for (int z = 0; z < g.NZ; z++)
        {
            for (int y = 0; y < g.NY; y++)
            {
                for (int x = 0; x < g.NX; x++)
                {
                    int i = g.Index(x, y, z);
                    // Voxels within 0.6 voxel of the plane are dropped, so pieces joined only
                    // across the plane become separate components.
                    kept[i] = inside[i] && Math.Abs(pl.Distance(g.Center(x, y, z))) > g.Size * 0.6;
                }
            }
        }
        var (lab, count) = g.Label(kept);
        var sizes = new int[count + 1];
        foreach (int l in lab)
        {
            sizes[l]++;
        }
        int total = inside.Count(x => x);
        // Only components above 3% of the filled voxels count. `secondary` is the volume of the
        // second-largest one, or 0 when fewer than two remain.
        var important = Enumerable.Range(1, count).Select(c => sizes[c]).Where(sz => sz > total * 0.03)
            .OrderByDescending(x => x).ToList();
        return (important.Count, important.Count >= 2 ? important[1] * g.VoxelVolume : 0);
    }

    /// <summary>Main PCA axes of the model, by Jacobi diagonalisation.</summary>
    public static List<Vec3> PrincipalAxes(List<Vec3> pts)
    {
        var c = Vec3.Zero;
        foreach (var p in pts)
        {
            c += p;
        }
        // Centroid; Detect calls this only with at least 50 points.
        c /= pts.Count;
        // Unnormalised scatter matrix; scaling does not change its eigenvectors.
        var c3 = new double[3, 3];
        foreach (var p in pts)
        {
            var d = p - c;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    c3[i, j] += d[i] * d[j];
                }
            }
        }
        // Accumulates the rotations, so its columns converge to the eigenvectors.
        var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        // Thirty fixed sweeps over the pairs (0,1), (0,2) and (1,2).
        for (int it = 0; it < 30; it++)
        {
            for (int a = 0; a < 2; a++)
            {
                for (int b = a + 1; b < 3; b++)
                {
                    if (Math.Abs(c3[a, b]) < 1e-12)
                    {
                        continue;
                    }
                    // t = cot 2θ for the rotation that zeroes c3[a,b], and tg is the
                    // smaller-magnitude tan θ. When t is 0, Math.Sign gives 0, so tg is set to 1
                    // for a 45° rotation.
                    double t = (c3[b, b] - c3[a, a]) / (2 * c3[a, b]);
                    double tg = Math.Sign(t) / (Math.Abs(t) + Math.Sqrt(t * t + 1));
                    if (t == 0)
                    {
                        tg = 1;
                    }
                    double cs = 1 / Math.Sqrt(tg * tg + 1), sn = tg * cs;
                    // The rotation is applied to the columns, then the rows (Jᵀ·C·J), and to the
                    // accumulated v.
                    for (int i = 0; i < 3; i++)
                    {
                        double x = c3[i, a], y = c3[i, b];
                        c3[i, a] = cs * x - sn * y;
                        c3[i, b] = sn * x + cs * y;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        double x = c3[a, i], y = c3[b, i];
                        c3[a, i] = cs * x - sn * y;
                        c3[b, i] = sn * x + cs * y;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        double x = v[i, a], y = v[i, b];
                        v[i, a] = cs * x - sn * y;
                        v[i, b] = sn * x + cs * y;
                    }
                }
            }
        }
        // Eigenvector columns are returned in index order, not sorted by eigenvalue.
        return Enumerable.Range(0, 3).Select(i => new Vec3(v[0, i], v[1, i], v[2, i]).Normalized()).ToList();
    }
}

/// <summary>
/// Holds a kept mesh and a removed mesh, the cuts on each side as point/normal pairs, and a boolean
/// array.
/// </summary>
public sealed class PartRemoval
{
    public required Mesh Kept { get; init; }
    public required Mesh Removed { get; init; }
    public required List<(Vec3 P, Vec3 N)> KeptCuts { get; init; }
    public required List<(Vec3 P, Vec3 N)> RemovedCuts { get; init; }
    public required bool[] OnRemoved { get; init; }
}
