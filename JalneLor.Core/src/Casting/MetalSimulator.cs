using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>L'écoulement de l'alliage dans le moule et la solidification de la fonte : chemin du métal depuis les tiges,
/// passages les plus étroits, retassures et manques de remplissage.</summary>
public static class MetalSimulator
{
  /// <summary>Une masse de métal retasse lorsque son épaisseur dépasse de plus d'un quart le passage qui l'alimente.</summary>
  public const double ShrinkRatio = 1.25;

  /// <summary>Passage juste au-dessous duquel un col se fige avant d'être alimenté (5 / 6,25 : un sixième plus mince).</summary>
  public const double ThinPassage = 0.8;

  /// <summary>Distance d'arrivée maximale, en fois le passage, pour un col mince sous vide : au-delà, le métal s'y fige
  /// avant d'avoir rempli.</summary>
  public const double ThinReach = 40;

  /// <summary>La même portée lorsque le vide de dégazage n'appuie pas sur le métal.</summary>
  public const double ThinReachOpen = 25;

  /// <summary>Coût relatif d'un pas selon le cosinus <paramref name="c"/> entre sa direction et l'axe de la coulée :
  /// plus cher à contre-sens, moins cher dans le sens, davantage sous vide.</summary>
  public static double Slope(double c, bool vacuum) => c < 0 ? 1 - (vacuum ? 1 : .6) * c : 1 - (vacuum ? .6 : .4) * c;

  /// <summary>Simule la coulée au voxèle, tiges et branches comprises, et relève les zones mal alimentées.</summary>
  public static MetalResult Run(CastingProject p, IProgress<(string, double)>? progress = null, bool vacuum = true)
  {
    if (p.Sprues.Count == 0) throw new InvalidOperationException(I18n.Loc.T("Aucune tige de coulée : le métal n'a pas d'entrée."));
    progress?.Report((I18n.Loc.T("Préparation de la pièce, des tiges et des branches"), .04));
    // Widest sprue radius, with the flare counted only when it widens the sprue; the feeder box is
    // padded by three of these plus one.
    var b = p.Sprues.Max(s => s.Diameter / 2 * Math.Max(1, s.Flare));
    // Les tiges sont bien plus longues que la pièce : « au-dessus » couvre jusqu'au bassin.
    var model = VoxelModel.Build(p, null, true, true, VoxelModel.FeederBounds(p, 3 * b + 1));
    var g = model.Grid;
    var n = g.Count;
    var metal = model.Metal;
    var dx = g.Size;
    var voxelVolume = g.VoxelVolume;
    // Le masque d'épaisseur prolonge chaque tige au-delà de son bout.
    var mould = (bool[])metal.Clone();
    foreach (var s in p.Sprues) VoxelModel.PaintCapsule(g, mould, s.Tip, s.Tip + s.Normal * (s.Diameter + 3 * dx), s.Diameter / 2, true);
    progress?.Report((I18n.Loc.T("Épaisseurs de la pièce"), .20));
    var radius = g.DistanceTransform(mould);
    var feeders = model.Feeders;
    bool Feeder(long i) => feeders != null && feeders[i] != 0;
    // L'épaisseur qui règle le refroidissement : celle de la pièce seule, sans les tiges ni les branches.
    var cool = radius;
    if (feeders != null)
    {
      var pieceOnly = new bool[n];
      for (long i = 0; i < n; i++) pieceOnly[i] = metal[i] && feeders[i] == 0;
      cool = g.DistanceTransform(pieceOnly);
    }
    var seeds = Seeds(g, metal, p.Sprues);
    progress?.Report((I18n.Loc.T("Chemin du métal depuis les tiges"), .35));
    // La chute : encore pour la distance, mais surtout pour la température. Le métal qui descend reste chaud, celui qui
    // traverse la rangée du haut et remonte s'y refroidit : arriver au bout d'un parcours raboteux ne suffit plus à sauver
    // un autre qu'un trajet horizontal fige dans l'œuvre.
    var down = p.Up.LengthSquared > 1e-12 ? p.Up.Normalized() : Vec3.UnitZ;
    var (arrival, from) = Paths(g, metal, seeds, down, vacuum);
    progress?.Report((I18n.Loc.T("Passages les plus étroits"), .55));
    // La section au long du trajet : le passage le plus large qui relie chaque point aux tiges.
    var wide = Widest(g, metal, radius, seeds);
    progress?.Report((I18n.Loc.T("Zones à mieux irriguer"), .72));
    var unfed = new bool[n];
    long body = 0, has = 0, vents = 0, stranded = 0;
    double reached = 0;
    for (long i = 0; i < n; i++)
      if (metal[i])
      {
        (feeders != null && feeders[i] == 1 ? ref has : ref (feeders != null && feeders[i] == 2 ? ref vents : ref body))++;
        // Infinite arrival means no path of metal voxels links the voxel to any seed.
        if (float.IsPositiveInfinity(arrival[i])) { unfed[i] = true; stranded++; }
        else if (arrival[i] > reached) reached = arrival[i];
      }
    // On part des points les plus épais de la pièce (maxima locaux de l'épaisseur) et on compare leur épaisseur au passage
    // le plus large qui les relie aux tiges.
    var shrinkSeeds = new List<int>();
    var misrunSeeds = new List<int>();
    var nx = g.NX;
    var ny = g.NY;
    var steps = Neighbours(g);
    // The outer layer is skipped, so `c + s.offset` below stays inside the grid without an
    // `Inside` check.
    for (int k = 1; k < g.NZ - 1; k++)
      for (int j = 1; j < ny - 1; j++)
        for (int i = 1; i < nx - 1; i++)
        {
          var c = g.Index(i, j, k);
          if (!metal[c] || unfed[c] || Feeder(c)) continue;
          // C'est un maximum local de l'épaisseur : aucun voisin n'est strictement plus épais.
          var thick = cool[c];
          var ok = true;
          foreach (var s in steps)
            if (cool[c + s.offset] > thick + 1e-4f) { ok = false; break; }
          if (!ok) continue;
          var wall = (double)wide[c];
          // With wall 2 and dx 0.2, the threshold is 1.25·2 + 0.1 = 2.6.
          if (thick > ShrinkRatio * wall + .5 * dx) shrinkSeeds.Add(c);
          // Passage diameter less one voxel, never below one voxel. With wall 0.3 and dx 0.1, thin
          // is 0.5; under vacuum that counts as a misrun once arrival exceeds 40·0.5 = 20.
          var thin = Math.Max(dx, 2 * wall - dx);
          if (thin < ThinPassage && arrival[c] > (vacuum ? ThinReach : ThinReachOpen) * thin) misrunSeeds.Add(c);
        }
    var shrinkage = Grow(g, metal, feeders, cool, shrinkSeeds);
    var misrun = Grow(g, metal, feeders, cool, misrunSeeds);
    // Un volume gris est un retrait : s'il touchait aussi un col trop fin (passage, hauteur au-dessus des tiges trop grande),
    // on retire ce coté, il reste l'enregistrement du grisage pour l'usinage.
    for (long i = 0; i < n; i++) if (shrinkage[i]) misrun[i] = false;
    var r = new MetalResult
    {
      Grid = g,
      Metal = metal,
      Arrival = arrival,
      MaxArrival = Math.Max(reached, dx),
      Unfed = unfed,
      Shrinkage = shrinkage,
      Misrun = misrun,
      PieceVolume = body * voxelVolume,
      SprueVolume = has * voxelVolume,
      BranchVolume = vents * voxelVolume,
      UnfedVolume = stranded * voxelVolume,
      SprueCount = p.Sprues.Count,
      BranchCount = p.LiveBranches().Count,
      Vacuum = vacuum,
      Down = down,
    };
    progress?.Report((I18n.Loc.T("Bilan"), .90));
    // Étiquettes de position : le volume du point dont l'arrivée est la plus tardive (borne du front de remplissage).
    // La boîte de la pièce seule, pas celle de la coulée : l'entonnoir des tiges sort de dessous et remplirait la carte
    // d'un « sous la pièce » sans objet.
    var piece = Bounds.Empty;
    for (int k = 0; k < g.NZ; k++)
      for (int j = 0; j < ny; j++)
        for (int i = 0; i < nx; i++)
        {
          var c = g.Index(i, j, k);
          if (metal[c] && !Feeder(c)) piece.Include(g.Center(i, j, k));
        }
    var trace = new PathTrace(g, from, down);
    var last = -1;
    // Latest-arriving reached piece voxel. On ties the lowest index is kept.
    for (int c = 0; c < n; c++)
      if (metal[c] && !Feeder(c) && !float.IsPositiveInfinity(arrival[c])
        && (last < 0 || arrival[c] > arrival[last]))
        last = c;
    if (last >= 0)
    {
      var (i, j, k) = g.Coords(last);
      r.LastDistance = trace.At(last).Item1;
      r.LastClimb = trace.At(last).Item2;
      r.LastWhere = PlasterSimulator.Describe(g.Center(i, j, k), piece, -down);
    }
    // Zones smaller than these volumes (0.05 for unfed, 0.1 for the rest, in the grid's volume
    // units) are dropped.
    r.Zones.AddRange(Zones(g, unfed, FeedIssue.Unfed, .05, cool, wide, arrival, piece, trace));
    r.Zones.AddRange(Zones(g, shrinkage, FeedIssue.Shrinkage, .1, cool, wide, arrival, piece, trace));
    r.Zones.AddRange(Zones(g, misrun, FeedIssue.Misrun, .1, cool, wide, arrival, piece, trace));
    progress?.Report((I18n.Loc.T("Simulation terminée"), 1));
    return r;
  }

  /// <summary>Voxèles de métal à moins d'un rayon de l'axe de chaque tige, près de son bout ; à défaut, le voxèle de métal
  /// le plus proche du bout.</summary>
  private static List<int> Seeds(VoxelGrid g, bool[] metal, IEnumerable<Sprue> sprues)
  {
    var s = new List<int>();
    foreach (var sp in sprues)
    {
      // Début de l'axe un voxèle et demi derrière le bout : la marche en étages le ferme pour un axe oblique, le même
      // tronçon en deux plateaux fait alors manquer les branches du milieu.
      var r = sp.Diameter / 2;
      // Back distance is at least 0.3 and at least 1.5 voxels.
      var back = Math.Max(.3, 1.5 * g.Size);
      var origin = sp.Tip - sp.Normal * back;
      var b = new Bounds(origin, origin);
      b.Include(sp.Tip);
      b = b.Inflate(r + g.Size);
      var (i0, j0, k0) = g.Cell(b.Min);
      var (i1, j1, k1) = g.Cell(b.Max);
      var n = 0;
      var nearest = -1;
      var best = double.MaxValue;
      for (int k = Math.Max(0, k0); k <= Math.Min(g.NZ - 1, k1); k++)
        for (int j = Math.Max(0, j0); j <= Math.Min(g.NY - 1, j1); j++)
          for (int i = Math.Max(0, i0); i <= Math.Min(g.NX - 1, i1); i++)
          {
            var c = g.Index(i, j, k);
            if (!metal[c]) continue;
            var to = g.Center(i, j, k) - sp.Position;
            var along = Vec3.Dot(to, sp.Normal);
            var off = (to - sp.Normal * along).Length;
            // Kept when it lies within radius r of the axis and its axial position, measured from
            // `Position`, is between `Length - back` and `Length + Size`.
            if (along >= sp.Length - back && along <= sp.Length + g.Size && off <= r) { s.Add(c); n++; }
            var d = (g.Center(i, j, k) - sp.Tip).Length;
            if (d < best) { best = d; nearest = c; }
          }
      // Pas de voxèle dans le cylindre : la buse est débouchée alors que son axe traverse un évidement ou un puits trop étroit
      // pour le masque. Sans graine, le bassin reste vide et toute la pièce serait déclarée non alimentée sans le moindre
      // écoulement simulé.
      if (n == 0 && nearest >= 0) s.Add(nearest);
    }
    return s;
  }

  private readonly record struct Step(int di, int dj, int dk, int offset, float length);

  /// <summary>
  /// The 26 neighbours, each with its flat-index offset and its world length (Size times 1, √2 or
  /// √3). An index of 0..25 fits in a byte, which leaves 255 free as the seed marker.
  /// </summary>
  private static Step[] Neighbours(VoxelGrid g)
  {
    var s = new List<Step>();
    for (int dk = -1; dk <= 1; dk++)
      for (int dj = -1; dj <= 1; dj++)
        for (int di = -1; di <= 1; di++)
          if (di != 0 || dj != 0 || dk != 0)
            s.Add(new Step(di, dj, dk, (dk * g.NY + dj) * g.NX + di, (float)(g.Size * Math.Sqrt(di * di + dj * dj + dk * dk))));
    return s.ToArray();
  }

  /// <summary>
  /// Decodes the voxel's coordinates so that a step cannot wrap across a row or layer edge, which
  /// the flat offset alone would allow.
  /// </summary>
  private static bool Inside(VoxelGrid g, int c, in Step s, out int nb)
  {
    var i = c % g.NX;
    var t = c / g.NX;
    var j = t % g.NY;
    var k = t / g.NY;
    nb = c + s.offset;
    return i + s.di >= 0 && i + s.di < g.NX && j + s.dj >= 0 && j + s.dj < g.NY && k + s.dk >= 0 && k + s.dk < g.NZ;
  }

  /// <summary>Retrace, par le parent au plus court, le chemin d'un point jusqu'au bassin.</summary>
  private sealed class PathTrace
  {
    private readonly VoxelGrid g;
    private readonly byte[] from;
    private readonly Vec3 down;
    private readonly Step[] _steps;

    public PathTrace(VoxelGrid g, byte[] from, Vec3 down)
    {
      this.g = g;
      this.from = from;
      this.down = down;
      _steps = MetalSimulator.Neighbours(g);
    }

    public Vec3 Down => down;

    /// <summary>Distance le long du chemin le plus court depuis le bassin et chute traversée (contre la pesanteur).</summary>
    public (double, double) At(int c)
    {
      double d = 0, up = 0;
      // The guard caps the walk at a million steps if the parent links ever form a loop.
      for (var guard = 0; guard < 1000000 && from[c] != 255; guard++)
      {
        var s = _steps[from[c]];
        d += s.length;
        var lift = Vec3.Dot(new Vec3(s.di, s.dj, s.dk), down) * g.Size;
        // Only steps with a negative component along `down` add to the climb, in world length.
        if (lift < 0) up -= lift;
        c -= s.offset;
      }
      return (d, up);
    }
  }

  /// <summary>
  /// Dijkstra over the 26-neighbour graph with direction-weighted steps. Unreached voxels keep +∞
  /// and parent 0.
  /// </summary>
  private static (float[] dist, byte[] from) Paths(VoxelGrid g, bool[] metal, List<int> seeds, Vec3 down, bool vacuum)
  {
    var dist = new float[g.Count];
    Array.Fill(dist, float.PositiveInfinity);
    // Parent : voisin 0..25 dans `steps`, 255 pour une graine. Sert à retracer le chemin jusqu'à la tige.
    var from = new byte[g.Count];
    var seen = new bool[g.Count];   // défilé
    var steps = Neighbours(g);
    // Le poids de chaque voisin selon la direction : un bond dans le sens vaut moins que sa longueur, un bond à contre-sens
    // vaut plus.
    var weights = steps.Select(s =>
    {
      var u = new Vec3(s.di, s.dj, s.dk);
      // Slope stays between 0.4 and 2, so every weight is positive. Under vacuum, an axis step
      // along `down` costs 0.4·Size.
      return (float)(s.length * Slope(Vec3.Dot(u, down) / u.Length, vacuum));
    }).ToArray();
    // Une file à seaux : un seau par tranche de `step` de la distance, défilés dans l'ordre. Un pas coûte au moins `min`,
    // plus que `step` : un voisin tombe toujours dans un seau plus loin.
    var min = weights.Min();
    // The bucket width is 0.6 of the cheapest step, so relaxing from a bucket always lands in a
    // later one and the result is exact. Stale duplicate entries are skipped by `seen`.
    var step = Math.Max(1e-6, min * .6);
    var queue = new List<List<int>>();
    void Add(int c, float d, byte k)
    {
      if (d >= dist[c]) return;
      dist[c] = d; from[c] = k;
      int idx = (int)(d / step);
      while (queue.Count <= idx) queue.Add(null!);
      (queue[idx] ??= new List<int>()).Add(c);
    }
    foreach (var c in seeds) Add(c, 0, 255);
    for (int bucket = 0; bucket < queue.Count; bucket++)
    {
      var q = queue[bucket];
      if (q == null) continue;
      for (int qi = 0; qi < q.Count; qi++)
      {
        int c = q[qi];
        if (seen[c]) continue;
        seen[c] = true;
        var cur = dist[c];
        for (int s = 0; s < steps.Length; s++)
          if (Inside(g, c, steps[s], out var nb) && metal[nb] && !seen[nb])
            Add(nb, cur + weights[s], (byte)s);
      }
      // Releases the bucket once it has been processed, to bound memory on long paths.
      queue[bucket] = null!;
    }
    return (dist, from);
  }

  /// <summary>Pour chaque voxèle de métal, le plus large des passages qui le relient aux tiges : le maximum, sur les
  /// chemins, du rayon le plus mince traversé.</summary>
  private static float[] Widest(VoxelGrid g, bool[] metal, float[] radius, List<int> seeds)
  {
    var wide = new float[g.Count];
    var seen = new bool[g.Count];
    var steps = Neighbours(g);
    float top = 0;
    // No path is wider than the widest seed, so `top` bounds every value. Buckets run downward
    // from it.
    foreach (var c in seeds) top = Math.Max(top, radius[c]);
    // Slices are Size/8 wide and values within a slice are unordered, so a voxel can settle up to
    // one slice below its best bottleneck.
    var step = g.Size / 8;
    var buckets = (int)(top / step) + 2;
    var queue = new List<int>[buckets];
    int Bucket(float v) => Math.Clamp((int)((top - v) / step), 0, buckets - 1);
    void Push(int q, float v)
    {
      // `wide` starts at 0, so voxels of zero radius are never queued and unreached voxels stay 0.
      if (v <= wide[q]) return;
      wide[q] = v;
      (queue[Bucket(v)] ??= new List<int>()).Add(q);
    }
    foreach (var c in seeds) Push(c, radius[c]);
    for (int bucket = 0; bucket < buckets; bucket++)
    {
      var q = queue[bucket];
      if (q is null) continue;
      for (int qi = 0; qi < q.Count; qi++)
      {
        int c = q[qi];
        if (seen[c]) continue;
        seen[c] = true;
        var cur = wide[c];
        foreach (var s in steps)
          if (Inside(g, c, s, out var nb) && metal[nb] && !seen[nb])
            Push(nb, Math.Min(cur, radius[nb]));
      }
      queue[bucket] = null!;
    }
    return wide;
  }

  /// <summary>Volume de métal à portée de chaque point-cœur : on s'en éloigne, hors tiges et branches, tant que la distance
  /// parcourue reste sous son épaisseur plus un demi-voxèle.</summary>
  private static bool[] Grow(VoxelGrid g, bool[] metal, byte[]? feeders, float[] radius, List<int> cores)
  {
    var grey = new bool[g.Count];
    if (cores.Count == 0) return grey;
    var rem = new float[g.Count];
    Array.Fill(rem, -1);
    var steps = Neighbours(g);
    var top = cores.Max(c => radius[c]) + (float)g.Size * .5f;
    var step = g.Size / 4;
    var buckets = (int)(top / step) + 2;
    var queue = new List<int>?[buckets];
    int Bucket(float v) => Math.Clamp((int)((top - v) / step), 0, buckets - 1);
    void Push(int q, float v)
    {
      if (v <= rem[q]) return;
      rem[q] = v;
      (queue[Bucket(v)] ??= new List<int>()).Add(q);
    }
    // Each core starts with its thickness plus half a voxel. With radius 1 and Size 0.2, the
    // budget is 1.1: five axis steps leave 0.1 and a sixth is refused.
    foreach (var c in cores) Push(c, radius[c] + (float)g.Size * .5f);
    for (int bucket = 0; bucket < buckets; bucket++)
    {
      var q = queue[bucket];
      if (q is null) continue;
      for (int qi = 0; qi < q.Count; qi++)
      {
        int c = q[qi];
        if (grey[c]) continue;
        grey[c] = true;
        var cur = rem[c];
        foreach (var s in steps)
          if (Inside(g, c, s, out var nb) && metal[nb] && !grey[nb])
            if (feeders is null || feeders[nb] == 0)
            {
              float v = cur - s.length;
              if (v >= 0) Push(nb, v);
            }
      }
      queue[bucket] = null!;
    }
    return grey;
  }

  /// <summary>Regroupe un masque en volumes, étiquette chacun par sa position dans la pièce, le classe par volume décroissant.</summary>
  private static IEnumerable<FeedZone> Zones(VoxelGrid g, bool[] mask, FeedIssue kind, double minVolume,
    float[] radius, float[] passage, float[] arrival, Bounds piece, PathTrace trace)
  {
    // Label 0 is background and zones are numbered 1..count. The body runs only when the caller
    // enumerates.
    var (label, count) = g.Label(mask);
    if (count == 0) yield break;
    var vol = new long[count + 1];
    var worst = new int[count + 1];
    var back = new int[count + 1];
    Array.Fill(worst, -1);
    Array.Fill(back, -1);
    for (int i = 0; i < label.Length; i++)
    {
      var c = label[i];
      if (c == 0) continue;
      vol[c]++;
      // le point le plus épais de la zone fixe le diamètre du foret
      if (worst[c] < 0 || radius[i] > radius[worst[c]]) worst[c] = i;
      // Un point grisé arrive plus tard que le reste : sur une zone qu'un col étroit isole du bassin, l'ascendance extrême
      // tombe juste devant le col, là où on ouvrira, pas en fond de cavité.
      if (back[c] < 0 || arrival[i] > arrival[back[c]]) back[c] = i;
    }
    var zones = new List<FeedZone>();
    for (int c = 1; c <= count; c++)
    {
      if (vol[c] * g.VoxelVolume < minVolume) continue;
      var w = worst[c];
      // Misruns are placed at their latest-arriving voxel. Other issues are placed at their
      // thickest voxel.
      var at = kind == FeedIssue.Misrun ? back[c] : w;
      var (i, j, k) = g.Coords(at);
      var p = g.Center(i, j, k);
      // Le foret au diamètre du point le plus épais, moins un voxèle, au moins un voxèle.
      var bore = Math.Max(g.Size, 2 * radius[w] - g.Size);
      var thin = Math.Max(g.Size, 2 * passage[w] - g.Size);
      // La longueur du parcours du point le plus en retard de la zone, et la chute traversée (qui s'oppose au vide).
      var (along, up) = float.IsPositiveInfinity(arrival[at]) ? (0.0, 0.0) : trace.At(at);
      zones.Add(new FeedZone(kind, p, vol[c] * g.VoxelVolume, PlasterSimulator.Describe(p, piece, -trace.Down), bore,
        kind == FeedIssue.Unfed ? 0 : thin, along, up));
    }
    foreach (var z in zones.OrderByDescending(z => z.Volume)) yield return z;
  }
}
