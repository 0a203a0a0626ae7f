namespace JalneLor.Core.Casting;

using System.Globalization;
using System.Runtime.CompilerServices;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Core.Voxels;

/// <summary>
/// Évidage creux à épaisseur minimale constante. La paroi intérieure est l'isosurface
/// de distance au bord = épaisseur demandée : l'épaisseur de matière vaut donc
/// au moins l'épaisseur demandée.
/// </summary>
public sealed class HollowResult
{
    /// <summary>clé du masque de protections associé</summary>
    public string? ProtectionKey { get; internal set; }
    public required VoxelGrid Grid { get; init; }

    /// <summary>cellules intérieures à au moins un des corps</summary>
    public required bool[] Solid { get; init; }

    /// <summary>distance au bord du corps plein (intérieur seulement)</summary>
    public required float[] Distance { get; init; }

    /// <summary>vides intérieurs assez grands pour être gardés</summary>
    public required bool[] Cavity { get; init; }

    /// <summary>composante de chaque cellule de <see cref="Cavity"/> ; 0 si la cellule n'est pas un vide intérieur</summary>
    public required int[] CavityLabels { get; init; }

    public required int CavityCount { get; init; }

    /// <summary>parois intérieures approchées de toutes les cavités</summary>
    public required Mesh InnerShell { get; init; }

    /// <summary>parois intérieures séparées, une par corps</summary>
    public required List<Mesh> BodyShells { get; init; }

    public double SolidVolume { get; init; }
    public double CavityVolume { get; init; }
    public double WallThickness { get; init; }
    /// <summary>épaisseur maximale trouvée dans le corps plein, mm</summary>
    public double MaxThickness { get; init; }
}

public static class Hollower
{
    /// <summary>
    /// Using invariant culture with at most 5 decimals keeps the key identical across locales.
    /// Differences below 1e-5 leave it unchanged.
    /// </summary>
    private static string F(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
    private static string V(Vec3 v) => $"{F(v.X)},{F(v.Y)},{F(v.Z)}";

    /// <summary>
    /// empreinte des réglages d'évidage et des structures protégées :
    /// elle change dès que l'une d'elles change
    /// </summary>
    public static string ProtectionKey(CastingProject p)
    {
        var e = new List<string>();
        foreach (var s in p.Stones)
            e.Add($"s{V(s.Position)};{V(s.Normal)};{F(s.Diameter)};{F(s.ProngDiameter)};{F(s.SeatDepth)}");
        foreach (var g in p.Paves)
            e.Add($"p{V(g.Position)};{V(g.Normal)};{F(g.Radius)};{F(g.SeatDepth)};{F(g.StoneDiameter)}");
        foreach (var t in p.Sprues)
            e.Add($"t{V(t.Position)};{V(t.Normal)};{F(t.Diameter)};{F(t.Flare)}");
        foreach (var b in p.Branches)
            e.Add($"b{V(b.Position)};{V(b.Normal)};{F(b.Diameter)};{F(b.Flare)}");
        // Holes without a sleeve add no protection, so they are left out of the key.
        foreach (var h in p.Holes)
            if (h.Sleeve)
                e.Add($"h{V(h.Position)};{V(h.Normal)};{F(h.Diameter)};{F(h.Depth)};{h.Through}");
        // Sorting makes the key independent of list order. The s/p/t/b/h prefixes keep the entry
        // kinds apart.
        e.Sort(StringComparer.Ordinal);
        return F(p.Hollow.WallThickness) + "|" + F(p.Hollow.MinCavityVolume) + "|" + string.Join("|", e);
    }

    public static List<ConvexSolid> Protections(CastingProject p)
    {
        double w = p.Hollow.WallThickness;
        var list = new List<ConvexSolid>();
        foreach (var s in p.Stones)
        {
            // Example with Diameter 1.5, SeatDepth 0.2 and wall 0.8: depth is 0.2 + 0.645 + 0.8 =
            // 1.645. The lateral size is 0.75 + 0.5 + 0.8 = 2.05.
            double depth = s.SeatDepth + s.PavilionDepth + w;
            double diameter = s.Diameter / 2 + s.ProngDiameter + w;
            list.Add(ConvexSolid.Cylinder(s.Frame, diameter, -depth, 1, 24));
        }
        foreach (var g in p.Paves)
        {
            // This uses the same 0.43 pavilion ratio as a single stone seat.
            double depth = g.SeatDepth + g.StoneDiameter * 0.43 + w;
            list.Add(ConvexSolid.Cylinder(g.Frame, g.Radius + w, -depth, 1, 32));
        }
        foreach (var s in p.Sprues)
        {
            double depth = s.Diameter + w;
            // With the defaults this is 2.5 × 1.4 / 2 + w = 1.75 + w.
            double diameter = s.Diameter * s.Flare / 2 + w;
            list.Add(ConvexSolid.Cylinder(s.Frame, diameter, -depth, 1, 24));
        }
        foreach (var b in p.Branches)
            // même trajet que celui du tube : c'est son corps qui est protégé
            list.Add(BranchGeometry.Protection(b, w));

        // perçages à douille : protégés jusqu'à leur profondeur sondée,
        // avec la même marge
        if (p.Holes.Any(h => h.Sleeve))
        {
            // A surface probe is built only when a sleeve hole is through. Otherwise null is
            // passed.
            var probe1 = p.Holes.Any(h => h.Sleeve && h.Through)
                ? new SurfaceProbe(p.Source) : null;
            foreach (var h in p.Holes.Where(h => h.Sleeve))
                list.Add(ConvexSolid.Cylinder(h.Frame, h.Diameter / 2 + w,
                    -(ToolFactory.DrillDepth(h, probe1) + w), 1, 24));
        }
        return list;
    }

    /// <param name="bodies">un mesh par corps (les cellules communes à
    /// plusieurs corps ne sont pas évidées)</param>
    public static HollowResult Compute(IReadOnlyList<Mesh> bodies, HollowSettings settings, IReadOnlyList<ConvexSolid> protections, IProgress<(string Stage, double Fraction)>? progress = null)
    {
        // The bounds cover every body, so one grid serves them all and the per-cell arrays can be
        // combined.
        var bounds = Bounds.Empty;
        foreach (var body in bodies) bounds.Include(body.GetBounds());

        var grid = VoxelGrid.Around(bounds, settings.VoxelSize, settings.VoxelSize * 3);
        // The same offset is subtracted both in the cavity test and in the shell field, so the two
        // agree.
        float half = (float)(grid.Size / 2.0);
        float wall = (float)settings.WallThickness;

        var solid = new bool[grid.Count];
        var maxDist = new float[grid.Count];
        var cavity = new bool[grid.Count];
        var shells = new List<Mesh>();
        // This holds the largest depth d, which is half a thickness. The result reports it
        // doubled, so 1.2 becomes 2.4.
        float maxThickness = 0;
        // At least 8 cells are required. For example, 0.1 mm voxels (0.001 mm³) and a 1 mm³
        // minimum give 1000 cells.
        int minSize = Math.Max(8, (int)Math.Ceiling(settings.MinCavityVolume / grid.VoxelVolume));
        for (int bi = 0; bi < bodies.Count; bi++)
        {
            // Progress is split evenly per body. With 4 bodies, body 2 reports at 0.275, 0.375 and
            // 0.425.
            double baseP = (double)bi / bodies.Count;
            double span = 1.0 / bodies.Count;
            progress?.Report((bodies.Count > 1 ? Loc.T("Volume {0}/{1} : analyse", bi + 1, bodies.Count)
                                               : Loc.T("Analyse du volume"), baseP + 0.10 * span));
            bool[] inside = grid.Voxelize(bodies[bi]);
            float[] dist = grid.DistanceTransform(inside);
            var cav = new bool[grid.Count];
            for (long i = 0; i < cav.Length; i++)
            {
                if (!inside[i]) continue;
                solid[i] = true;
                float d = dist[i] - half;
                // Distance keeps, per cell, the largest value over all bodies.
                if (dist[i] > maxDist[i]) maxDist[i] = dist[i];
                if (d > maxThickness) maxThickness = d;
                // Only cells deeper than the wall become cavity candidates.
                cav[i] = d > wall;
            }

            // pas de cavité là où la tige d'un pivot, un logement, un perçage
            // ou le tube d'une branche doivent rester pleins
            foreach (var p in protections)
            {
                var b = p.Bounds;
                var (x0, y0, z0) = grid.Cell(b.Min);
                // Only the protection's bounding box is scanned, clamped to the grid because it
                // can extend past it.
                var (x1, y1, z1) = grid.Cell(b.Max);
                for (int z = Math.Max(0, z0); z <= Math.Min(grid.NZ - 1, z1); z++)
                    for (int y = Math.Max(0, y0); y <= Math.Min(grid.NY - 1, y1); y++)
                        for (int x = Math.Max(0, x0); x <= Math.Min(grid.NX - 1, x1); x++)
                        {
                            long k = grid.Index(x, y, z);
                            if (cav[k] && p.Contains(grid.Center(x, y, z))) cav[k] = false;
                        }
            }

            progress?.Report((bodies.Count > 1 ? Loc.T("Volume {0}/{1} : cavités", bi + 1, bodies.Count)
                                               : Loc.T("Repérage des cavités"), baseP + 0.50 * span));
            // les protections peuvent scinder un vide : chaque pièce
            // reste cavité seulement si elle est assez grande
            var (labels, labelCount) = grid.Label(cav);
            var counts = new int[labelCount + 1];
            for (long i = 0; i < labels.Length; i++) counts[labels[i]]++;
            bool any = false;
            for (long i = 0; i < cav.Length; i++)
            {
                cav[i] = labels[i] != 0 && counts[labels[i]] >= minSize;
                any |= cav[i];
            }
            // paroi intérieure de ce corps : isosurface à l'épaisseur de paroi
            Mesh shell = new();
            if (any)
            {
                progress?.Report((bodies.Count > 1 ? Loc.T("Volume {0}/{1} : paroi interne", bi + 1, bodies.Count)
                                                   : Loc.T("Création de la paroi interne"), baseP + 0.70 * span));
                shell = SurfaceNets.Extract(grid, idx =>
                {
                    // Outside the body the field is -wall, so no surface can form there.
                    if (!inside[idx]) return -wall;
                    float d = dist[idx] - half - wall;
                    // The ±1e-3 clamp forces kept cavity cells strictly positive and all others
                    // strictly negative. The surface then follows the filtered mask, even where a
                    // protection or the size filter removed a deep cell.
                    return cav[idx] ? Math.Max(d, 1e-3f) : Math.Min(d, -1e-3f);
                });
                MeshTools.TaubinSmooth(shell, 4);
                // Winding is normalised so that no shell keeps a positive signed volume.
                if (shell.SignedVolume() > 0) shell.FlipAll();   // sens sortant
            }
            for (long i = 0; i < cav.Length; i++) cavity[i] |= cav[i];
            // An empty shell is still added, so BodyShells keeps one entry per body, in body
            // order.
            shells.Add(shell);
        }
        progress?.Report((Loc.T("Bilan des cavités"), 0.95));
        // les cellules couvertes par plusieurs corps ne sont pas évidées
        if (bodies.Count > 1)
        {
            // The counter stops at 255 instead of wrapping. Only a count above 1 matters.
            var owner = new byte[grid.Count];
            foreach (var body in bodies)
            {
                var part = grid.Voxelize(body);
                for (long i = 0; i < part.Length; i++) if (part[i] && owner[i] < byte.MaxValue) owner[i]++;
            }
            for (long i = 0; i < cavity.Length; i++) if (cavity[i] && owner[i] > 1) cavity[i] = false;
        }

        // The union is relabelled after the bodies are merged and overlaps are removed, so the
        // labels describe the final cavity mask.
        var (cavityLabels, cavityCount) = grid.Label(cavity);
        long cavityCells = cavity.LongCount(b => b);
        long solidCells = solid.LongCount(b => b);
        progress?.Report((Loc.T("Évidage terminé"), 1));

        return new HollowResult
        {
            Grid = grid,
            Solid = solid,
            Distance = maxDist,
            Cavity = cavity,
            CavityLabels = cavityLabels,
            CavityCount = cavityCount,
            InnerShell = MeshTools.Merge(shells),
            BodyShells = shells,
            SolidVolume = solidCells * grid.VoxelVolume,
            CavityVolume = cavityCells * grid.VoxelVolume,
            WallThickness = settings.WallThickness,
            MaxThickness = 2 * maxThickness
        };
    }

}
