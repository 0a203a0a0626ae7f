using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>
/// Mise en moule par simulation sur la grille de voxels : montée de niveau depuis les
/// faces de la grille, sortie possible de l'air, puis bilan du plâtre.
///
/// Dans chaque cavité connectée, le plâtre arrive à la façon d'un seau de niveau : une
/// case est atteinte au niveau le plus bas parmi les chemins qui la relient à l'extérieur.
/// L'air d'une case est emprisonné s'il doit redescendre pour sortir.
/// </summary>
public sealed class PlasterResult
{
    public required VoxelGrid Grid { get; init; }
    /// <summary>Hauteur de montée du plâtre de chaque voxel (jamais atteint = +∞).</summary>
    public required float[] Level { get; init; }
    /// <summary>Voxels de la cavité (pièce + carcasse + inclusion + trous + sprues).</summary>
    public required bool[] Internal { get; init; }
    /// <summary>Voxels de la cavité remplis par le plâtre (fond du volume).</summary>
    public required bool[] Filled { get; init; }
    /// <summary>Voxels de la cavité où l'air est emprisonné : l'air ne sort pas.</summary>
    public required bool[] Trapped { get; init; }
    /// <summary>Voxels de la cavité entièrement fermés : jamais atteints par le
    /// plâtre — cavités persistantes invisibles de l'extérieur.</summary>
    public required bool[] Closed { get; init; }
    public required double MinHeight { get; init; }
    public required double MaxHeight { get; init; }
    public required Vec3 Up { get; init; }
    public bool Vacuum { get; init; }
    public double InternalVolume { get; init; }
    public double FilledVolume { get; init; }
    /// <summary>Volume emprisonné (air non évacué).</summary>
    public double TrappedVolume { get; init; }
    /// <summary>Volume des cavités fermées, jamais atteintes par le plâtre.</summary>
    public double ClosedVolume { get; init; }
    /// <summary>Poches d'air emprisonné, triées par volume décroissant.</summary>
    public List<AirPocket> Pockets { get; } = [];
    /// <summary>Cavités fermées, triées par volume décroissant.</summary>
    public List<AirPocket> ClosedCavities { get; } = [];
    /// <summary>Orientations de l'arbre essayées, triées par volume emprisonné croissant.</summary>
    public List<OrientationTrial> Orientations { get; } = [];

    // Variantes de calcul et jugement, renseignés par la simulation.
    /// <summary>Évents de l'arbre qui atteignent la cavité.</summary>
    public int VentOpenings { get; set; }
    /// <summary>Trous percés qui ouvrent la cavité.</summary>
    public int HoleOpenings { get; set; }
    /// <summary>Tiges de l'arbre qui atteignent la cavité.</summary>
    public int SprueOpenings { get; set; }
    /// <summary>Volume des canaux des tiges creuses.</summary>
    public double ChannelVolume { get; set; }

    /// <summary>Pourcentage rempli du volume de la cavité.</summary>
    public double FillPercent => InternalVolume > 0 ? 100.0 * FilledVolume / InternalVolume : 100.0;

    /// <summary>Isosurface de la cavité remplie jusqu'à la hauteur donnée (le long de <see cref="Up"/>).</summary>
    public Mesh PlasterAt(double height)
    {
        float h = (float)height;
        var mask = new bool[Grid.Count];
        for (long i = 0; i < mask.Length; i++)
            mask[i] = Internal[i] && Filled[i] && Level[i] <= h;
        return SurfaceNets.FromMask(Grid, mask);
    }

    /// <summary>Isosurface des poches d'air emprisonné (à superposer sur la coupe).</summary>
    public Mesh TrappedMesh() => SurfaceNets.FromMask(Grid, Trapped);

    /// <summary>Isosurface des cavités totalement fermées.</summary>
    public Mesh ClosedMesh() => SurfaceNets.FromMask(Grid, Closed);
}

public static class PlasterSimulator
{
    /// <summary>Simule la prise du plâtre. Le résultat porte le drapeau
    /// <see cref="PlasterResult.Vacuum"/> demandé.</summary>
    public static PlasterResult Run(CastingProject p, bool vacuum,
        IProgress<(string Step, double Ratio)>? progress = null)
    {
        progress?.Report((Loc.T("Préparation de la pièce (nids d'abeille, trous percés, tiges creuses)"), 0.05));
        var feeders = p.Sprues.Count > 0
            ? (Bounds?)VoxelModel.FeederBounds(p, 1.0 + p.Sprues.Max(s => s.Diameter))
            : null;
        var model = VoxelModel.Build(p, extend: feeders, hollowFeeders: true);
        // Analyze reports progress between 0.15 and 0.75; the orientation trials then cover 0.78
        // to 0.98.
        var r = Analyze(model, p.Up.Normalized(), vacuum, progress, 0.15, 0.75, model.Channels);
        r.SprueOpenings = model.ChannelOpenings;
        if (model.Channels != null)
            r.ChannelVolume = model.Channels.LongCount(c => c) * model.Grid.VoxelVolume;

        // Jugement des évents et des trous : ce qui n'atteint pas la cavité ne sert pas
        // à grand-chose.
        if (p.Vents.Count > 0)
            r.VentOpenings = VentNetwork.Layout(p, Builder.Probe(p))
                .Count(c => c.ReachesCavity);
        if (p.Holes.Count > 0)
        {
            var probe = Builder.Probe(p);
            r.HoleOpenings = p.Holes.Count(h => ToolFactory.DrillOpensVoid(h, probe));
        }

        // Orientations : s'il reste de l'air piégé, on essaie les 6 directions des
        // axes comme verticale de l'arbre.
        if (r.TrappedVolume > 0.3)
        {
            var dirs = new[] { Vec3.UnitZ, -Vec3.UnitZ, Vec3.UnitY,
                -Vec3.UnitY, Vec3.UnitX, -Vec3.UnitX };
            var trials = new List<OrientationTrial>();
            for (int i = 0; i < dirs.Length; i++)
            {
                progress?.Report((Loc.T("Essai des orientations de l'arbre ({0}/6)", i + 1),
                    0.78 + 0.20 * i / dirs.Length));
                trials.Add(new OrientationTrial(dirs[i], TrappedOnly(model, dirs[i])));
            }
            r.Orientations.AddRange(trials.OrderBy(t => t.TrappedVolume));
        }

        progress?.Report((Loc.T("Simulation terminée"), 1.0));
        return r;
    }

    /// <summary>
    /// Hauteur sur l'axe vertical de chaque voxel, quel que soit là où il se trouve
    /// (cavité, métal, plâtre ou charpente).
    /// </summary>
    private static float[] Heights(VoxelGrid g, Vec3 up,
        out double hmin, out double hmax)
    {
        var h = new float[g.Count];
        double lo = double.MaxValue, hi = double.MinValue;
        object gate = new();
        // Each k slice writes only its own indices; only the min/max merge needs the lock.
        Parallel.For(0, g.NZ, k =>
        {
            double a = double.MaxValue, b = double.MinValue;
            for (int j = 0; j < g.NY; j++)
                for (int i = 0; i < g.NX; i++)
                {
                    double v = Vec3.Dot(g.Center(i, j, k), up);
                    h[g.Index(i, j, k)] = (float)v;
                    if (v < a) a = v;
                    if (v > b) b = v;
                }
            lock (gate) { lo = Math.Min(lo, a); hi = Math.Max(hi, b); }
        });
        hmin = lo; hmax = hi;
        return h;
    }

    /// <summary>
    /// Propagation de priorité (ligne de partage des eaux) : une case est atteinte au
    /// niveau le plus bas parmi les chemins la reliant aux faces de la grille, le niveau
    /// ne pouvant que monter le long d'un chemin. C'est le « seau de remplissage »
    /// — eau montant au droit d'une coordonnée donnée, les réservoirs hauts masquant
    /// les bas — et l'invariant central de l'algorithme : le niveau d'une case n'est
    /// jamais inférieur à sa clé.
    /// </summary>
    private static float[] Flood(VoxelGrid g, bool[] metal, float[] key,
        double kmin, double kmax)
    {
        // The grid size must fit in an int for these arrays and index arithmetic.
        int n = g.Count, nx = g.NX, ny = g.NY, nz = g.NZ;
        int nxy = nx * ny;
        var level = new float[n];
        Array.Fill(level, float.PositiveInfinity);
        var done = new bool[n];
        double step = g.Size / 4;
        // Levels are sorted into quarter-voxel buckets; the +2 leaves room for the top value and
        // rounding. Example: kmin 0, kmax 10, Size 1 gives step 0.25 and 42 buckets. Order inside
        // a bucket is insertion order, so levels are only sorted to within a quarter voxel.
        int buckets = (int)Math.Ceiling((kmax - kmin) / step) + 2;
        var queue = new List<int>[buckets];
        void Push(int idx, float lv)
        {
            // Only a strictly lower level is recorded, so each cell's level only decreases until
            // it is marked done.
            if (lv >= level[idx]) return;
            level[idx] = lv;
            int b = Math.Clamp((int)((lv - kmin) / step), 0, buckets - 1);
            (queue[b] ??= []).Add(idx);
        }
        // Voisinage 6 (faces) : le plâtre ne peut pas glisser entre deux plaques se
        // touchant par un coin.
        void Visit(int nb, float lc)
        {
            if (metal[nb] || done[nb]) return;
            // Taking the max keeps the level from ever falling along a path: plaster reaching a
            // cell over a higher ridge arrives at the ridge height.
            Push(nb, Math.Max(lc, key[nb]));
        }
        // Départ sur les faces de la grille.
        for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    // Only cells on the outer faces of the grid are seeded; every inner cell is
                    // skipped.
                    if (i != 0 && j != 0 && k != 0 && i != nx - 1 && j != ny - 1 && k != nz - 1) continue;
                    int idx = g.Index(i, j, k);
                    if (!metal[idx]) Push(idx, key[idx]);
                }
        // Propagation par buckets : l'ordre de visite par niveau croissant est assuré
        // (un enfant ne descend jamais en dessous de son parent : max(l(n), k(c)) ≥ l(n)).
        for (int b = 0; b < buckets; b++)
        {
            var bucket = queue[b];
            if (bucket == null) continue;
            // Count is re-read on every pass, so cells pushed into this same bucket while it is
            // being processed are still visited in this pass.
            for (int b2 = 0; b2 < bucket.Count; b2++)
            {
                int idx = bucket[b2];
                // A cell may be pushed more than once as its level drops; only its first pop
                // counts and later entries are skipped.
                if (done[idx]) continue;
                done[idx] = true;
                float lc = level[idx];
                // These neighbour offsets assume the x-fastest layout, idx = i + nx·(j + ny·k).
                int ix = idx % nx, rest = idx / nx, j = rest % ny, k = rest / ny;
                if (ix > 0) Visit(idx - 1, lc);
                if (ix < nx - 1) Visit(idx + 1, lc);
                if (j > 0) Visit(idx - nx, lc);
                if (j < ny - 1) Visit(idx + nx, lc);
                if (k > 0) Visit(idx - nxy, lc);
                if (k < nz - 1) Visit(idx + nxy, lc);
            }
            // Each bucket is finished once the loop leaves it, because later pushes never go below
            // it, so its list is released.
            queue[b] = null!;
        }
        return level;
    }

    /// <summary>
    /// Niveau d'échappement de l'air : même propagation que <see cref="Flood"/>, sur la
    /// hauteur inversée. Pour chaque case, c'est le point le plus bas que l'air doit
    /// franchir, au mieux, pour rejoindre les faces de la grille (col topographique).
    /// </summary>
    private static float[] Escape(VoxelGrid g, bool[] metal, float[] height,
        double hmin, double hmax)
    {
        var key = new float[height.Length];
        for (int i = 0; i < key.Length; i++) key[i] = -height[i];
        // With the key being minus the height, the flood gives the lowest possible maximum of
        // minus the height, so negating it back gives the highest lowest point on the best path
        // out. Key bounds are swapped and negated to match.
        var e = Flood(g, metal, key, -hmax, -hmin);
        for (int i = 0; i < e.Length; i++) e[i] = -e[i];
        return e;
    }

    private static PlasterResult Analyze(VoxelModel vm, Vec3 up, bool vacuum,
        IProgress<(string, double)>? progress, double p0, double p1,
        bool[]? channels = null)
    {
        var g = vm.Grid;
        long n = g.Count;

        var height = Heights(g, up, out double hmin, out double hmax);

        // Montée du plâtre depuis les faces de la grille.
        progress?.Report((Loc.T("Montée du plâtre par les ouvertures"), p0 + (p1 - p0) * 0.2));
        var level = Flood(g, vm.Metal, height, hmin, hmax);

        // Hauteur de sortie de l'air. Trois états : cavité fermée (jamais atteinte),
        // air emprisonné (doit redescendre pour sortir) ; le plâtre remplit le reste.
        progress?.Report((Loc.T("Sortie de l'air"), p0 + (p1 - p0) * 0.55));
        var escape = Escape(g, vm.Metal, height, hmin, hmax);

        progress?.Report((Loc.T("Bilan"), p0 + (p1 - p0) * 0.85));
        var internalMask = new bool[n];
        var filled = new bool[n];
        var trapped = new bool[n];
        var closed = new bool[n];
        long nInt = 0, nFill = 0, nTrap = 0, nClosed = 0;
        // Sous vide, l'air emprisonné est aspiré : ses cases sont aussi comptées remplies.
        float tol = (float)(g.Size * 1.5);
        for (long i = 0; i < n; i++)
        {
            if (vm.Metal[i] || !vm.Envelope[i]) continue;
            internalMask[i] = true;
            nInt++;
            // A level of +∞ means no metal-free path connects the cell to the grid faces.
            if (float.IsPositiveInfinity(level[i]))
            { closed[i] = true; nClosed++; }          // fermée : invisible de l'extérieur
            else if (escape[i] < height[i] - tol)     // l'air doit redescendre pour sortir
            { trapped[i] = true; nTrap++; if (vacuum) { filled[i] = true; nFill++; } }
            else { filled[i] = true; nFill++; }       // coulée jusqu'à l'ouverture
        }

        double v = g.VoxelVolume;
        var r = new PlasterResult
        {
            Grid = g,
            Level = level,
            Internal = internalMask,
            Filled = filled,
            Trapped = trapped,
            Closed = closed,
            MinHeight = hmin, MaxHeight = hmax, Up = up, Vacuum = vacuum,
            InternalVolume = nInt * v, FilledVolume = nFill * v,
            TrappedVolume = nTrap * v, ClosedVolume = nClosed * v,
        };

        // Channels are left out of the box so pocket positions are given relative to the piece
        // alone.
        var piece = EnvelopeBounds(g, vm.Envelope, channels);
        r.Pockets.AddRange(Regions(g, trapped, height, 0.3, piece, up, channels)
            .OrderByDescending(x => x.Volume));
        r.ClosedCavities.AddRange(Regions(g, closed, height, 0.3, piece, up, channels)
            .OrderByDescending(x => x.Volume));
        return r;
    }

    /// <summary>Volume du seul air emprisonné (simulation spéculative d'une orientation d'arbre).</summary>
    private static double TrappedOnly(VoxelModel vm, Vec3 up)
    {
        var g = vm.Grid;
        var height = Heights(g, up, out double hmin, out double hmax);
        var escape = Escape(g, vm.Metal, height, hmin, hmax);
        float tol = (float)(g.Size * 1.5);
        long nTrap = 0;
        for (long i = 0; i < g.Count; i++)
            if (!vm.Metal[i] && vm.Envelope[i] && !float.IsInfinity(escape[i])
                && escape[i] < height[i] - tol)
                nTrap++;
        return nTrap * g.VoxelVolume;
    }

    /// <summary>Boîte englobante de l'enveloppe, hors canaux des tiges.</summary>
    private static Bounds EnvelopeBounds(VoxelGrid g, bool[] envelope, bool[]? channels = null)
    {
        var b = Bounds.Empty;
        for (int k = 0; k < g.NZ; k++)
            for (int j = 0; j < g.NY; j++)
                for (int i = 0; i < g.NX; i++)
                {
                    int idx = g.Index(i, j, k);
                    if (envelope[idx] && channels?[idx] != true) b.Include(g.Center(i, j, k));
                }
        return b;
    }

    /// <summary>
    /// Situe un point dans la pièce, en clair pour l'utilisateur : hauteur relative le
    /// long de <paramref name="up"/> (comme le critère de hauteur de la simulation),
    /// puis côté par rapport au centre.
    /// </summary>
    public static string Describe(Vec3 p, Bounds piece, Vec3 up)
    {
        if (piece.IsEmpty) return "";

        // hauteur relative dans la boîte de la pièce, le long de l'axe vertical
        double lo = double.MaxValue, hi = double.MinValue;
        // Projecting the eight box corners gives the box's true height range along any axis, not
        // only the coordinate axes.
        foreach (double x in new[] { piece.Min.X, piece.Max.X })
            foreach (double y in new[] { piece.Min.Y, piece.Max.Y })
                foreach (double z in new[] { piece.Min.Z, piece.Max.Z })
                {
                    double h = Vec3.Dot(new Vec3(x, y, z), up);
                    lo = Math.Min(lo, h);
                    hi = Math.Max(hi, h);
                }
        // A box that is flat along the axis falls back to mid-height.
        double fv = hi > lo ? (Vec3.Dot(p, up) - lo) / (hi - lo) : 0.5; // 0 en bas, 1 en haut

        string vertical = fv > 0.66 ? Loc.T("en haut de la pièce")
            : fv < 0.33 ? Loc.T("en bas de la pièce") : Loc.T("à mi-hauteur");

        // position transverse relative au centre, normalisée par l'étendue
        var d = p - piece.Center;
        // The vertical component is removed so the side reflects only the horizontal offset.
        d -= up * Vec3.Dot(d, up);
        var s = piece.Size;
        // The floor of 1e-6 avoids dividing by zero on a flat box axis.
        double nx = Math.Abs(d.X) / Math.Max(s.X, 1e-6);
        double ny = Math.Abs(d.Y) / Math.Max(s.Y, 1e-6);
        double nz = Math.Abs(d.Z) / Math.Max(s.Z, 1e-6);
        double max = Math.Max(nx, Math.Max(ny, nz));

        string side;
        if (max <= 0.18) side = Loc.T(", au centre");
        else if (max == nx) side = d.X > 0 ? Loc.T(", côté droit (+X)") : Loc.T(", côté gauche (−X)");
        else if (max == ny) side = d.Y > 0 ? Loc.T(", côté arrière (+Y)") : Loc.T(", côté avant (−Y)");
        else side = d.Z > 0 ? Loc.T(", côté dessus (+Z)") : Loc.T(", côté dessous (−Z)");

        return vertical + side;
    }

    /// <summary>Composantes connexes d'un masque, situées par leur voxel le plus haut ;
    /// <paramref name="minVolume"/> écarte les poussières.</summary>
    private static IEnumerable<AirPocket> Regions(VoxelGrid g, bool[] mask, float[] height,
        double minVolume, Bounds piece, Vec3 up, bool[]? channels = null)
    {
        var (label, count) = g.Label(mask);
        if (count == 0) yield break;
        // Labels run from 1 to count and 0 marks the background, hence count + 1 slots.
        var vol = new long[count + 1];
        var top = new int[count + 1];
        Array.Fill(top, -1);
        for (int i = 0; i < label.Length; i++)
        {
            int l = label[i];
            if (l == 0) continue;
            vol[l]++;
            if (top[l] < 0 || height[i] > height[top[l]]) top[l] = i;
        }
        for (int l = 1; l <= count; l++)
        {
            double v = vol[l] * g.VoxelVolume;
            if (v < minVolume) continue;
            var (i, j, k) = g.Coords(top[l]);
            var c = g.Center(i, j, k);
            // A pocket whose highest voxel lies in a sprue channel is flagged and described as
            // being in the channel instead of by its place in the piece.
            if (channels != null && channels[top[l]])
                yield return new AirPocket(c, v, Loc.T("dans le canal d'une tige ou d'une branche"), true);
            else yield return new AirPocket(c, v, Describe(c, piece, up), false);
        }
    }
}
