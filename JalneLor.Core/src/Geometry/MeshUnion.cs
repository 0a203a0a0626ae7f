using System.Collections.Concurrent;

namespace JalneLor.Core.Geometry;

/// <summary>
/// Union topologique d'un assemblage : renvoie un maillage unique sans faces dupliquées ni internes.
/// </summary>
/// <remarks>
/// Principe : pour chaque paire de solides qui se coupent, on coupe les seuls triangles concernés par les
/// plans des triangles de l'autre solide, on garde les morceaux EXTÉRIEURS aux autres solides, et on
/// assemble (soudure des sommets) les morceaux + les triangles intacts. Les triangles intacts
/// STRICTEMENT internes sont supprimés, puis les jonctions en T sont réparées localement.
/// </remarks>
public static partial class MeshUnion
{
  /// <summary>Tolérance de « dehors » : sous cette marge le triangle est interne.</summary>
  private const double Eps = 1e-9;
  /// <summary>Tolérance de soudure topologique (un cran plus grossière qu'Eps).</summary>
  private const double WeldTol = 1e-8;
  private const double TJunctionTol = 1e-8;

  public static Mesh Union(IReadOnlyList<Mesh> solids, IReadOnlyList<Bvh>? bvhs = null, UnionReport? report = null, IProgress<double>? progress = null)
  {
    report ??= new();
    var clock = System.Diagnostics.Stopwatch.StartNew();  // chronométrage par étape
    var timings = new System.Text.StringBuilder();
    // Each mark records the milliseconds since the previous mark, restarts the clock and reports
    // progress.
    void Mark(string name, double p) { timings.Append(name).Append('=').Append(clock.ElapsedMilliseconds).Append(' '); clock.Restart(); progress?.Report(p); }
    int n = solids.Count;
    // With zero or one solid, nothing is timed, reported or counted.
    if (n == 0) return new Mesh();
    if (n == 1) return solids[0].Clone();

    var trees = new Bvh[n];
    var boxes = new Bounds[n];
    // A caller-supplied tree is reused when its slot exists and is non-null. Each index is written
    // by one iteration only.
    Parallel.For(0, n, k => trees[k] = bvhs != null && k < bvhs.Count && bvhs[k] != null ? bvhs[k] : new(solids[k]));
    for (int k = 0; k < n; k++) boxes[k] = trees[k].Bounds;
    Mark("arbres", 0.15);

    // 1. Triangles à découper, par solide. Les paires (triangle de a, triangle de b) sont collectées par
    //    les threads, puis agrégées — le dictionnaire n'est touché que par le thread appelant.
    var cutters = new Dictionary<int, List<(int Other, int Tri)>>[n];
    for (int k = 0; k < n; k++) cutters[k] = [];
    for (int a = 0; a < n; a++)
      for (int b = a + 1; b < n; b++)
      {
        if (!boxes[a].Intersects(boxes[b])) continue;
        // The shared box is inflated by 1e-6 so that solids that only touch still get queried.
        var overlap = new Bounds(Vec3.Max(boxes[a].Min, boxes[b].Min), Vec3.Min(boxes[a].Max, boxes[b].Max)).Inflate(1e-6);
        var near = trees[a].Query(overlap);
        if (near.Count == 0) continue;
        // Each range fills its own list, and the dictionaries are filled afterwards on the calling
        // thread.
        var found = new ConcurrentBag<List<(int, int)>>();
        var sa = solids[a]; var sb = solids[b]; var tb = trees[b];
        Parallel.ForEach(Partitioner.Create(0, near.Count, 1024), range =>
        {
          var local = new List<(int, int)>();
          for (int p = range.Item1; p < range.Item2; p++)
          {
            int t = near[p];
            var (a0, a1, a2) = sa.Triangle(t);
            var ab = Bounds.Empty; ab.Include(a0); ab.Include(a1); ab.Include(a2);
            foreach (int u in tb.Query(ab.Inflate(1e-6)))
            {
              var (u0, u1, u2) = sb.Triangle(u);
              if (!MayCross(a0, a1, a2, u0, u1, u2))
                continue;
              local.Add((t, u));
            }
          }
          if (local.Count > 0)
            found.Add(local);
        });
        foreach (var local in found)
          foreach (var (t, u) in local)
          {
            Add(cutters[a], t, (b, u));
            Add(cutters[b], u, (a, t));
            // Counts each crossing pair once, even though it is recorded in both solids'
            // dictionaries.
            report.Pairs++;
          }
      }
    Mark("paires", 0.35);

    // 2. Découpe par triangle concerné. Chaque découpe ne lit les solides qu'en lecture seule : elles
    //    tournent en parallèle, et chaque morceau est classé dehors/dedans par son centroïde.
    var jobs = new List<(int A, int B)>();
    for (int a = 0; a < n; a++)
      foreach (int t in cutters[a].Keys)
        jobs.Add((a, t));
    report.CutTriangles = jobs.Count;
    // Each slot is written by exactly one iteration, so no lock is needed.
    var pieces = new List<(List<Vec3> Pts, bool Outside)>[jobs.Count];
    Parallel.For(0, jobs.Count, i =>
    {
      var (a, t) = jobs[i];
      var parts = Cut(solids, a, t, cutters[a][t]);
      var list = new List<(List<Vec3>, bool)>(parts.Count);
      foreach (var poly in parts)
        list.Add((poly, !InsideOther(trees, boxes, a, Centroid(poly))));
      pieces[i] = list;
    });
    Mark("découpe", 0.60);

    // 3. Triangles intacts : on ne supprime ici que les intacts qui sont strictement internes après les
    //    découpes dues aux autres solides. Les triangles coupés sont retirés dans l'assemblage final.
    var removed = new HashSet<int>[n];
    for (int k = 0; k < n; k++) removed[k] = ClassifyIntact(solids, trees, boxes, cutters, k);
    for (int k = 0; k < n; k++) report.RemovedTriangles += removed[k].Count;
    Mark("intacts", 0.75);

    // 4. Assemblage : sommets de tous les solides d'abord, puis indices seulement pour les triangles conservés.
    var mesh = new Mesh();
    var offsets = new int[n];
    int vTotal = 0;
    for (int k = 0; k < n; k++) { offsets[k] = vTotal; vTotal += solids[k].VertexCount; }
    mesh.Vertices.Capacity = vTotal + jobs.Count * 4;
    // Vertices are appended unchanged, so a solid's vertex i becomes i + offsets[k]. Example:
    // solids with 8 and 6 vertices get offsets 0 and 8.
    for (int k = 0; k < n; k++) mesh.Vertices.AddRange(solids[k].Vertices);
    for (int k = 0; k < n; k++)
    {
      var src = solids[k];
      var c = cutters[k];
      var rm = removed[k];
      int off = offsets[k];
      for (int t = 0; t < src.TriangleCount; t++)
        if (!c.ContainsKey(t) && !rm.Contains(t))
        {
          mesh.Indices.Add(src.Indices[3 * t] + off);
          mesh.Indices.Add(src.Indices[3 * t + 1] + off);
          mesh.Indices.Add(src.Indices[3 * t + 2] + off);
        }
    }
    // The grid appends new vertices directly to mesh.Vertices. It starts empty, so pieces weld
    // only onto corners of cut triangles or onto earlier piece vertices.
    var index = new WeldGrid(mesh.Vertices, WeldTol);  // soudure sur grille
    var shared = new List<int>(jobs.Count * 3);
    foreach (var (a, t) in jobs)
      for (int k = 0; k < 3; k++)
      {
        int v = solids[a].Indices[3 * t + k] + offsets[a];
        index.Insert(v);
        shared.Add(v);
      }
    // Morceaux extérieurs : leurs sommets sont soudés sur la grille, puis chaque boucle
    // simple est triangulée en éventail.
    for (int a = 0; a < jobs.Count; a++)
      foreach (var (poly, outside) in pieces[a])
      {
        if (!outside) continue;
        var idx = new int[poly.Count];
        for (int k = 0; k < poly.Count; k++) idx[k] = index.FindOrAdd(poly[k]);
        // Welding can merge points of a piece, so it is split into simple loops first. Each loop
        // of k indices is fanned into k − 2 triangles.
        foreach (var loop in SimpleLoops(idx))
          for (int k = 1; k + 1 < loop.Count; k++) mesh.AddTriangle(loop[0], loop[k], loop[k + 1]);
      }
    Mark("assemblage", 0.85);

    // 5. Nettoyage local : seuls les sommets des triangles coupés et les sommets ajoutés
    //    sont marqués pour la réparation des jonctions en T.
    var interesting = new bool[mesh.VertexCount];
    foreach (var v in shared) interesting[v] = true;
    for (int v = vTotal; v < mesh.VertexCount; v++) interesting[v] = true;  // sommets ajoutés
    // Must run before RepairSeams. It drops vertices left unused by removed or cut triangles and
    // renumbers the mask with them.
    interesting = CompactMarked(mesh, interesting);
    // RepairSeams may append centroid vertices, and the returned mask grows with them so
    // LocalBadEdges indexes stay aligned.
    interesting = RepairSeams(mesh, interesting, TJunctionTol, 3);
    // Counts edges near marked vertices that are used by a number of triangles other than two.
    report.Defects = LocalBadEdges(mesh, interesting);
    Mark("nettoyage", 1.0);
    report.Timings = timings.ToString().Trim();
    return mesh;
  }

  private static void Add(Dictionary<int, List<(int Other, int Tri)>> d, int key, (int Other, int Tri) value)
  {
    if (!d.TryGetValue(key, out var list)) d[key] = list = new(4);
    list.Add(value);
  }

  /// <summary>Centroïde pondéré par l'aire ; moyenne des sommets si l'aire est nulle.</summary>
  private static Vec3 Centroid(List<Vec3> poly)
  {
    var c0 = poly[0]; var sum = Vec3.Zero; double area = 0;
    for (int i = 1; i + 1 < poly.Count; i++)
    {
      double a = Vec3.Cross(poly[i] - c0, poly[i + 1] - c0).Length;
      sum += (c0 + poly[i] + poly[i + 1]) * (a / 3); area += a;
    }
    if (area > 1e-24) return sum / area;
    var m = Vec3.Zero; foreach (var p in poly) m += p; return m / poly.Count;
  }

  /// <summary>
  /// Filtre rapide : faux si l'un des triangles est dégénéré, ou si les trois sommets d'un
  /// triangle sont nettement du même côté du plan de l'autre.
  /// </summary>
  public static bool MayCross(Vec3 a, Vec3 b, Vec3 c, Vec3 p, Vec3 q, Vec3 r)
  {
    // Ces deux tests acceptent zéro: ils valent aussi entre triangles coplanaires,
    // avec ou sans aire, dont l'intersection peut consister en un sommet ou un segment.
    var n1 = Vec3.Cross(q - p, r - p); double l1 = n1.Length;
    // A pair involving a degenerate triangle is never recorded.
    if (l1 < 1e-30) return false;
    n1 /= l1;
    double d1 = Vec3.Dot(n1, a - p), d2 = Vec3.Dot(n1, b - p), d3 = Vec3.Dot(n1, c - p);
    // A vertex within Eps of the plane keeps the pair as a candidate.
    if ((d1 > Eps && d2 > Eps && d3 > Eps) || (d1 < -Eps && d2 < -Eps && d3 < -Eps)) return false;

    var n2 = Vec3.Cross(b - a, c - a); double l2 = n2.Length;
    if (l2 < 1e-30) return false;
    n2 /= l2;
    double e1 = Vec3.Dot(n2, p - a), e2 = Vec3.Dot(n2, q - a), e3 = Vec3.Dot(n2, r - a);
    if ((e1 > Eps && e2 > Eps && e3 > Eps) || (e1 < -Eps && e2 < -Eps && e3 < -Eps)) return false;
    return true;
  }

  /// <summary>
  /// Découpe le triangle <paramref name="t"/> du solide <paramref name="k"/> par les plans des triangles
  /// de <paramref name="list"/> : seuls les morceaux que traverse le segment d'intersection sont coupés.
  /// </summary>
  private static List<List<Vec3>> Cut(IReadOnlyList<Mesh> solids, int k, int t, List<(int Other, int Tri)> list)
  {
    var (a, b, c) = solids[k].Triangle(t);
    var parts = new List<List<Vec3>> { new() { a, b, c } };
    var normal = Vec3.Cross(b - a, c - a);
    // A degenerate triangle is returned whole and uncut.
    if (normal.LengthSquared < 1e-30) return parts;
    normal = normal.Normalized();
    var plane = Plane.FromPointNormal(a, normal);
    foreach (var (o, j) in list)
    {
      var (p, q, r) = solids[o].Triangle(j);
      var n0 = Vec3.Cross(q - p, r - p);
      if (n0.LengthSquared < 1e-30) continue;
      if (!Segment(p, q, r, plane, out var s0, out var s1)) continue;
      var splitter = Plane.FromPointNormal(p, n0);
      // next is created only on the first split, so parts stays unchanged when the segment misses
      // every part.
      List<List<Vec3>>? next = null;
      for (int n = 0; n < parts.Count; n++)
      {
        var part = parts[n];
        // Parts are tested against the segment, not the infinite plane, so parts the plane crosses
        // outside the other triangle stay whole.
        if (!Crosses(part, normal, s0, s1)) { next?.Add(part); continue; }
        if (next is null)
        {
          next = new(parts.Count + 2);
          for (int i = 0; i < n; i++) next.Add(parts[i]);
        }
        ConvexBoolean.Split(part, splitter, out var front, out var back);
        // A split is accepted only when both sides remain polygons; otherwise the part is kept
        // whole.
        if (front.Count >= 3 && back.Count >= 3) { next.Add(front); next.Add(back); }
        else next.Add(part);
      }
      if (next is not null) parts = next;
    }
    return parts;
  }

  /// <summary>Clip de Cyrus–Beck: le segment passe-t-il DANS le polygone convexe ?</summary>
  private static bool Crosses(List<Vec3> poly, Vec3 normal, Vec3 s0, Vec3 s1)
  {
    double tin = 0, tout = 1;
    var d = s1 - s0;
    int n = poly.Count;
    for (int i = 0; i < n; i++)
    {
      var v0 = poly[i];
      var edge = poly[(i + 1) % n] - v0;
      // For a polygon wound counter-clockwise about normal, as the starting triangle a, b, c is,
      // Cross(normal, edge) points into the polygon. A point passes an edge only when it lies at
      // least Eps beyond it on that side.
      var outDir = Vec3.Cross(normal, edge);
      double l = outDir.Length;
      if (l < 1e-15) continue;
      outDir /= l;
      double num = Vec3.Dot(outDir, s0 - v0) - Eps, den = Vec3.Dot(outDir, d);
      // The segment runs parallel to this edge. It is rejected if it lies outside the Eps margin,
      // and otherwise this edge puts no limit on it.
      if (Math.Abs(den) < 1e-18) { if (num < 0) return false; continue; }
      double v = -num / den;
      if (den > 0) tin = Math.Max(tin, v); else tout = Math.Min(tout, v);
      if (tin >= tout) return false;
    }
    // Requires a clipped length above Eps, so a segment that only touches a corner or runs along
    // an edge does not split the part.
    return (tout - tin) * d.Length > Eps;
  }

  private static bool InsideOther(Bvh[] trees, Bounds[] boxes, int self, Vec3 p)
  {
    for (int k = 0; k < trees.Length; k++)
      if (k != self && boxes[k].Contains(p) && Inside(trees[k], p))
        return true;
    return false;
  }

  /// <summary>Trois directions de rayon fixes pour le vote.</summary>
  private static readonly Vec3[] Directions =
  [
    new Vec3(0.3127, 0.1931, 0.9298).Normalized(),
    new Vec3(-0.6123, 0.7154, -0.3369).Normalized(),
    new Vec3(0.7781, -0.4417, -0.4466).Normalized(),
  ];

  /// <summary>Point strictement dedans ? Majorité des votes sur trois rayons.</summary>
  public static bool Inside(Bvh tree, Vec3 p)
  {
    int inside = 0, outside = 0;
    foreach (var direction in Directions)
    {
      int parity = 0;
      // The ray starts at Eps so that a surface passing through p itself is not counted.
      foreach (var h in tree.RayAll(p, direction, Eps, double.MaxValue))
        parity += Vec3.Dot(h.Normal, direction) > 0 ? 1 : -1;
      if (parity > 0) inside++;
      else outside++;
      // Stops once two rays agree, so the third ray is cast only on a 1–1 split.
      if (inside >= 2) return true;
      if (outside >= 2) return false;
    }
    return inside >= 2;
  }

  /// <summary>
  /// Triangles intacts strictement internes à un autre solide. Les candidats (proches d'un autre
  /// solide, non coupés) sont regroupés en composantes connexes par arêtes partagées ; pour chaque
  /// composante, le centroïde de son plus grand triangle décide du sort de toute la composante.
  /// </summary>
  private static HashSet<int> ClassifyIntact(IReadOnlyList<Mesh> solids, Bvh[] trees, Bounds[] boxes, Dictionary<int, List<(int Other, int Tri)>>[] cutters, int k)
  {
    var removed = new HashSet<int>();
    var s = solids[k];
    var candidates = new HashSet<int>();
    for (int o = 0; o < solids.Count; o++)
    {
      if (o == k || !boxes[k].Intersects(boxes[o])) continue;
      // Candidates are the uncut triangles of k that lie within another solid's inflated box.
      foreach (int t in trees[k].Query(boxes[o].Inflate(1e-6)))
        if (!cutters[k].ContainsKey(t)) candidates.Add(t);
    }
    if (candidates.Count == 0) return removed;
    var list = candidates.ToList();
    var local = new Dictionary<int, int>(list.Count);
    for (int i = 0; i < list.Count; i++) local[list[i]] = i;
    var parent = new int[list.Count]; for (int i = 0; i < parent.Length; i++) parent[i] = i;
    // Find with path halving.
    int ps(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
    var edgeTri = new Dictionary<(int, int), int>(list.Count * 2);
    for (int ci = 0; ci < list.Count; ci++)
    {
      int t = list[ci];
      for (int e = 0; e < 3; e++)
      {
        int a = s.Indices[3 * t + e], b = s.Indices[3 * t + (e + 1) % 3];
        var key = a < b ? (a, b) : (b, a);
        if (edgeTri.TryGetValue(key, out int m)) parent[ps(ci)] = ps(m);
        else edgeTri[key] = ci;
      }
    }
    var byComp = new Dictionary<int, List<int>>();
    for (int ci = 0; ci < list.Count; ci++)
    {
      int r = ps(ci);
      if (!byComp.TryGetValue(r, out var g)) byComp[r] = g = new();
      g.Add(list[ci]);
    }
    var inside = new ConcurrentBag<List<int>>();
    Parallel.ForEach(byComp.Values, g =>
    {
      int best = g[0]; double bestArea = -1;
      foreach (int t in g)
      {
        var (a0, a1, a2) = s.Triangle(t);
        double l = Vec3.Cross(a1 - a0, a2 - a0).LengthSquared;
        if (l > bestArea) { bestArea = l; best = t; }
      }
      var (v0, v1, v2) = s.Triangle(best);
      // A single centroid, that of the largest triangle (compared by squared cross length),
      // decides the whole component.
      if (InsideOther(trees, boxes, k, (v0 + v1 + v2) / 3)) inside.Add(g);
    });
    // The set is filled on the calling thread; the parallel loop only adds to the bag.
    foreach (var g in inside) foreach (int t in g) removed.Add(t);
    return removed;
  }

  /// <summary>
  /// Répare les jonctions en T : sur chaque arête de bord libre d'un triangle marqué, les sommets
  /// de bord situés à moins de <paramref name="tol"/> de l'intérieur de l'arête y sont insérés et
  /// le triangle est retriangulé (éventail depuis le sommet opposé, ou depuis un centroïde ajouté
  /// si plusieurs arêtes sont concernées).
  /// </summary>
  /// <returns>Masque des sommets marqués (anciens + ajoutés).</returns>
  private static bool[] RepairSeams(Mesh m, bool[] zone, double tol, int passes = 3)
  {
    var mark = new List<bool>(zone);
    for (int pass = 0; pass < passes; pass++)
    {
      var edgeCount = new Dictionary<(int, int), int>();
      for (int t = 0; t < m.Indices.Count; t += 3)
      {
        // Only triangles with a marked vertex are counted. An edge whose other triangle has no
        // marked vertex is therefore seen once and treated as free.
        if (!(mark[m.Indices[t]] || mark[m.Indices[t + 1]] || mark[m.Indices[t + 2]])) continue;
        for (int e = 0; e < 3; e++)
        {
          int a = m.Indices[t + e], b = m.Indices[t + (e + 1) % 3];
          var key = a < b ? (a, b) : (b, a);
          edgeCount[key] = edgeCount.TryGetValue(key, out int c) ? c + 1 : 1;
        }
      }
      var border = new HashSet<int>();
      foreach (var kv in edgeCount) if (kv.Value == 1) { border.Add(kv.Key.Item1); border.Add(kv.Key.Item2); }
      if (border.Count == 0) break;
      // Border vertices are sorted by X, so each edge scans only the slab from its minimum X minus
      // tol to its maximum X plus tol, located by binary search.
      var ids = border.OrderBy(v => m.Vertices[v].X).ToArray();
      var coords = ids.Select(v => m.Vertices[v].X).ToArray();
      var outList = new List<int>(m.Indices.Count + 64);
      var near = new List<(double Along, int V)>();
      var eligible = new List<int>(8);
      var poly = new int[3];
      int healed = 0;
      for (int t = 0; t < m.Indices.Count; t += 3)
      {
        int i0 = m.Indices[t], i1 = m.Indices[t + 1], i2 = m.Indices[t + 2];
        if (!mark[i0] && !mark[i1] && !mark[i2]) { outList.Add(i0); outList.Add(i1); outList.Add(i2); continue; }
        poly[0] = i0; poly[1] = i1; poly[2] = i2;
        eligible.Clear(); int ends = 0, endPoly = -1;
        for (int e = 0; e < 3; e++)
        {
          int a = poly[e], b = poly[(e + 1) % 3];
          eligible.Add(a);
          var key = a < b ? (a, b) : (b, a);
          if (edgeCount[key] != 1) continue;
          var (va, vb) = (m.Vertices[a], m.Vertices[b]);
          var u = vb - va; double den = u.LengthSquared;
          if (den < 1e-30) continue;
          near.Clear();
          double loX = Math.Min(va.X, vb.X) - tol, hiX = Math.Max(va.X, vb.X) + tol;
          int start = Array.BinarySearch(coords, loX); if (start < 0) start = ~start;
          for (int k = start; k < coords.Length && coords[k] <= hiX; k++)
          {
            int v = ids[k];
            if (v == poly[0] || v == poly[1] || v == poly[2]) continue;
            var vp = m.Vertices[v];
            double ss = Vec3.Dot(vp - va, u) / den;
            // Only points that project strictly inside the edge are kept. Points at either
            // endpoint are excluded.
            if (ss <= 1e-12 || ss >= 1 - 1e-12) continue;
            if ((vp - (va + u * ss)).LengthSquared > tol * tol) continue;
            near.Add((ss, v));
          }
          if (near.Count == 0) continue;
          near.Sort((x, y) => x.Along.CompareTo(y.Along));
          // eligible is the new boundary ring: each corner is followed by the points inserted on
          // its outgoing edge, in order along the edge. Example: a point v on edge i1→i2 gives the
          // ring i0, i1, v, i2.
          eligible.AddRange(near.Select(x => x.V)); ends++; endPoly = e;
        }
        if (ends == 0) { outList.Add(i0); outList.Add(i1); outList.Add(i2); continue; }
        healed++;
        if (ends == 1)
        {
          // With a single repaired edge, the ring is fanned from the opposite corner into ring
          // length − 2 triangles. For the ring i0, i1, v, i2 this gives (i0, i1, v) and (i0, v,
          // i2).
          int apex = poly[(endPoly + 2) % 3];  // sommet opposé à l'arête réparée
          int pos = eligible.IndexOf(apex);
          for (int k = 1; k + 1 < eligible.Count; k++)
          {
            outList.Add(apex); outList.Add(eligible[(pos + k) % eligible.Count]); outList.Add(eligible[(pos + k + 1) % eligible.Count]);
          }
        }
        else
        {
          // With several repaired edges, a new centroid vertex is marked and fanned to every ring
          // edge, giving ring length triangles.
          Vec3 centroid = (m.Vertices[i0] + m.Vertices[i1] + m.Vertices[i2]) / 3;
          int c = m.AddVertex(centroid); mark.Add(true);
          for (int k = 0; k < eligible.Count; k++)
          {
            outList.Add(c); outList.Add(eligible[k]); outList.Add(eligible[(k + 1) % eligible.Count]);
          }
        }
      }
      m.Indices.Clear(); m.Indices.AddRange(outList);
      // Stops as soon as a pass changes no triangle, and otherwise after at most passes passes.
      if (healed == 0) break;
    }
    return mark.ToArray();
  }

  private static bool[] CompactMarked(Mesh m, bool[] marked)
  {
    var map = new int[m.VertexCount]; Array.Fill(map, -1);
    var vertices = new List<Vec3>(m.VertexCount);
    var flags = new List<bool>(m.VertexCount);
    for (int i = 0; i < m.Indices.Count; i++)
    {
      int v = m.Indices[i];
      // New indices follow the order of first use in the index list. Unreferenced vertices are
      // dropped, and each flag moves with its vertex.
      if (map[v] < 0) { map[v] = vertices.Count; vertices.Add(m.Vertices[v]); flags.Add(marked[v]); }
      m.Indices[i] = map[v];
    }
    m.Vertices.Clear(); m.Vertices.AddRange(vertices);
    return flags.ToArray();
  }

  /// <summary>Bords défectueux SEULEMENT sur les triangles candidats — sinon le compte est pollué.</summary>
  private static int LocalBadEdges(Mesh m, bool[] candidates)
  {
    var count = new Dictionary<(int, int), int>();
    for (int t = 0; t < m.Indices.Count; t += 3)
    {
      int a = m.Indices[t], b = m.Indices[t + 1], c = m.Indices[t + 2];
      if (!(candidates[a] || candidates[b] || candidates[c])) continue;
      for (int k = 0; k < 3; k++)
      {
        int i0 = m.Indices[t + k], i1 = m.Indices[t + (k + 1) % 3];
        // Only edges with at least one marked endpoint are counted.
        if (!(candidates[i0] || candidates[i1])) continue;
        var key = i0 < i1 ? (i0, i1) : (i1, i0);
        count[key] = count.TryGetValue(key, out int c0) ? c0 + 1 : 1;
      }
    }
    return count.Values.Count(x => x != 2);
  }

  /// <summary>Découpe une suite d'indices soudés en boucles simples (au moins trois sommets chacune).</summary>
  private static List<List<int>> SimpleLoops(int[] ids)
  {
    var loops = new List<List<int>>();
    var path = new List<int>(ids.Length);
    foreach (int v in ids)
    {
      // When an index repeats, the stretch from its last occurrence closes into a loop, and the
      // path keeps that index. Example: 1,2,3,4,2,5 gives the loop 2,3,4, then the final path
      // 1,2,5 becomes a loop. Repeats that leave fewer than three indices are dropped.
      int at = path.LastIndexOf(v);
      if (at >= 0)
      {
        var loop = path.GetRange(at, path.Count - at);
        path.RemoveRange(at + 1, path.Count - at - 1);
        if (loop.Count >= 3) loops.Add(loop);
      }
      else path.Add(v);
    }
    if (path.Count >= 3) loops.Add(path);
    return loops;
  }

  /// <summary>Grille de soudure : recherche du sommet le plus proche dans les 27 cellules voisines.</summary>
  private sealed class WeldGrid
  {
    private List<Vec3> _vertices;
    private double _tol;
    private readonly Dictionary<(long, long, long), List<int>> _cells;
    private readonly double _inv;

    public WeldGrid(List<Vec3> vertices, double tol)
    {
      _vertices = vertices;
      _tol = tol;
      _cells = new();
      // The cell size equals the tolerance, so any vertex within tol lies in one of the 27 cells
      // around p.
      _inv = 1.0 / _tol;
    }

    private (long, long, long) Cell(Vec3 p) =>
      ((long)Math.Floor(p.X * _inv), (long)Math.Floor(p.Y * _inv), (long)Math.Floor(p.Z * _inv));

    public void Insert(int v)
    {
      var cell = Cell(_vertices[v]);
      if (!_cells.TryGetValue(cell, out var list)) _cells[cell] = list = new(2);
      // Corners shared by several cut triangles are inserted only once per cell.
      if (!list.Contains(v)) list.Add(v);
    }

    public int FindOrAdd(Vec3 p)
    {
      var (x, y, z) = Cell(p);
      int best = -1;
      double bestD = _tol * _tol;
      for (long dx = -1; dx <= 1; dx++)
        for (long dy = -1; dy <= 1; dy++)
          for (long dz = -1; dz <= 1; dz++)
          {
            if (!_cells.TryGetValue((x + dx, y + dy, z + dz), out var list)) continue;
            foreach (int v in list)
            {
              double d = (_vertices[v] - p).LengthSquared;
              // On equal distances, the later vertex wins.
              if (d <= bestD) { bestD = d; best = v; }
            }
          }
      if (best >= 0) return best;
      _vertices.Add(p);
      Insert(_vertices.Count - 1);
      return _vertices.Count - 1;
    }
  }
}
