// Stand-in for the LibTessDotNet package (not served here): the winding rules and the tessellator of planar rings that the core's Section calls, written for this project.
namespace LibTessDotNet.Double;

/// <summary>Which regions of overlapping rings are kept: by the winding number of the rings around them.</summary>
public enum WindingRule
{
    /// <summary>Winding number above zero.</summary>
    Positive,
    /// <summary>Winding number of magnitude two or more: where two counter-clockwise rings overlap.</summary>
    AbsGeqTwo,
}

/// <summary>A point of a ring in the tessellation plane; Z rides along and is interpolated at new points.</summary>
public readonly record struct ContourVertex(double X, double Y, double Z);

/// <summary>
/// Tessellates planar rings that may overlap, touch or hold holes: the rings are cut at every crossing,
/// the winding number of each region is found, the regions the rule keeps are outlined and then cut
/// into triangles. Every output point is an input point or a crossing of two ring edges.
/// </summary>
public sealed class Tess
{
    private readonly List<ContourVertex[]> _rings = new();

    /// <summary>Adds a closed ring (the last point joins the first).</summary>
    public void AddContour(IReadOnlyList<ContourVertex> ring)
    {
        if (ring.Count >= 3) _rings.Add(ring.ToArray());
    }

    /// <summary>Outlines of the kept regions: counter-clockwise around a region, clockwise around a hole.</summary>
    public List<ContourVertex[]> Boundaries(WindingRule rule) => new Arrangement(_rings).Outline(rule);

    /// <summary>Counter-clockwise triangles covering the kept regions.</summary>
    public List<(ContourVertex A, ContourVertex B, ContourVertex C)> Triangles(WindingRule rule)
    {
        var result = new List<(ContourVertex, ContourVertex, ContourVertex)>();
        foreach (var group in EarClipper.Group(Boundaries(rule)))
            EarClipper.Triangulate(group.Outer, group.Holes, result);
        return result;
    }

    private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

    /// <summary>The rings cut into a planar graph; each edge carries the net count of rings running along it.</summary>
    private sealed class Arrangement
    {
        private readonly List<ContourVertex> _nodes = new();
        private readonly Dictionary<(long, long), List<int>> _cells = new();
        private readonly double _eps;
        private readonly List<(int A, int B, int Count)> _edges = new();

        public Arrangement(List<ContourVertex[]> rings)
        {
            double scale = 1;
            foreach (var r in rings) foreach (var p in r) scale = Math.Max(scale, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
            _eps = 1e-9 * scale;

            var raw = new List<(int A, int B)>();
            foreach (var r in rings)
                for (int i = 0; i < r.Length; i++)
                {
                    int a = Node(r[i]), b = Node(r[(i + 1) % r.Length]);
                    if (a != b) raw.Add((a, b));
                }

            var splits = raw.Select(e => new List<(double T, int Node)> { (0, e.A), (1, e.B) }).ToList();
            var order = Enumerable.Range(0, raw.Count).OrderBy(i => Math.Min(P(raw[i].A).X, P(raw[i].B).X)).ToArray();
            for (int oi = 0; oi < order.Length; oi++)
            {
                int i = order[oi];
                double maxX = Math.Max(P(raw[i].A).X, P(raw[i].B).X) + _eps;
                for (int oj = oi + 1; oj < order.Length; oj++)
                {
                    int j = order[oj];
                    if (Math.Min(P(raw[j].A).X, P(raw[j].B).X) > maxX) break;
                    Intersect(raw, splits, i, j);
                }
            }

            var net = new Dictionary<(int, int), int>();
            for (int i = 0; i < raw.Count; i++)
            {
                var s = splits[i].OrderBy(x => x.T).ToList();
                for (int k = 1; k < s.Count; k++)
                {
                    int a = s[k - 1].Node, b = s[k].Node;
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    net[key] = net.GetValueOrDefault(key) + (a < b ? 1 : -1);
                }
            }
            foreach (var (key, count) in net)
                if (count != 0) _edges.Add((key.Item1, key.Item2, count));
        }

        private ContourVertex P(int n) => _nodes[n];

        private int Node(ContourVertex v) => Node(v.X, v.Y, v.Z);

        private int Node(double x, double y, double z)
        {
            long cx = (long)Math.Floor(x / _eps), cy = (long)Math.Floor(y / _eps);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (_cells.TryGetValue((cx + dx, cy + dy), out var list))
                        foreach (var n in list)
                            if (Math.Abs(_nodes[n].X - x) <= _eps && Math.Abs(_nodes[n].Y - y) <= _eps) return n;
            _nodes.Add(new ContourVertex(x, y, z));
            if (!_cells.TryGetValue((cx, cy), out var cell)) _cells[(cx, cy)] = cell = new List<int>();
            cell.Add(_nodes.Count - 1);
            return _nodes.Count - 1;
        }

        private void Intersect(List<(int A, int B)> raw, List<List<(double T, int Node)>> splits, int i, int j)
        {
            var (a, b) = raw[i];
            var (c, d) = raw[j];
            if (Math.Max(P(a).Y, P(b).Y) + _eps < Math.Min(P(c).Y, P(d).Y) || Math.Max(P(c).Y, P(d).Y) + _eps < Math.Min(P(a).Y, P(b).Y)) return;
            // An end of one edge lying on the other splits it there (touching and overlapping edges).
            OnEdge(c, a, b, splits[i]); OnEdge(d, a, b, splits[i]);
            OnEdge(a, c, d, splits[j]); OnEdge(b, c, d, splits[j]);
            double rx = P(b).X - P(a).X, ry = P(b).Y - P(a).Y, sx = P(d).X - P(c).X, sy = P(d).Y - P(c).Y;
            double den = Cross(rx, ry, sx, sy);
            if (Math.Abs(den) < 1e-300) return;
            double qx = P(c).X - P(a).X, qy = P(c).Y - P(a).Y;
            double t = Cross(qx, qy, sx, sy) / den, u = Cross(qx, qy, rx, ry) / den;
            double lr = Math.Sqrt(rx * rx + ry * ry), ls = Math.Sqrt(sx * sx + sy * sy);
            if (t * lr <= _eps || (1 - t) * lr <= _eps || u * ls <= _eps || (1 - u) * ls <= _eps) return;
            int n = Node(P(a).X + rx * t, P(a).Y + ry * t, P(a).Z + (P(b).Z - P(a).Z) * t);
            splits[i].Add((t, n));
            splits[j].Add((u, n));
        }

        private void OnEdge(int p, int a, int b, List<(double T, int Node)> split)
        {
            if (p == a || p == b) return;
            double rx = P(b).X - P(a).X, ry = P(b).Y - P(a).Y, l2 = rx * rx + ry * ry;
            double t = ((P(p).X - P(a).X) * rx + (P(p).Y - P(a).Y) * ry) / l2;
            if (t <= 0 || t >= 1) return;
            double ex = P(a).X + rx * t - P(p).X, ey = P(a).Y + ry * t - P(p).Y;
            if (ex * ex + ey * ey <= _eps * _eps) split.Add((t, p));
        }

        /// <summary>Traces the faces of the graph, finds each face's winding number and outlines the kept ones.</summary>
        public List<ContourVertex[]> Outline(WindingRule rule)
        {
            int h = _edges.Count * 2;
            var from = new int[h];
            var to = new int[h];
            var outgoing = new List<int>[_nodes.Count];
            for (int k = 0; k < _edges.Count; k++)
            {
                from[2 * k] = to[2 * k + 1] = _edges[k].A;
                to[2 * k] = from[2 * k + 1] = _edges[k].B;
                (outgoing[_edges[k].A] ??= new()).Add(2 * k);
                (outgoing[_edges[k].B] ??= new()).Add(2 * k + 1);
            }
            double Angle(int e) => Math.Atan2(P(to[e]).Y - P(from[e]).Y, P(to[e]).X - P(from[e]).X);
            var position = new int[h];
            foreach (var list in outgoing)
            {
                if (list is null) continue;
                list.Sort((x, y) => Angle(x).CompareTo(Angle(y)));
                for (int i = 0; i < list.Count; i++) position[list[i]] = i;
            }
            // Next half-edge around the face on the left: the first turning clockwise from the way back.
            int Next(int e, Func<int, bool> allowed)
            {
                var list = outgoing[to[e]];
                int at = position[e ^ 1];
                for (int k = 1; k <= list.Count; k++)
                {
                    var c = list[((at - k) % list.Count + list.Count) % list.Count];
                    if (allowed(c)) return c;
                }
                return -1;
            }

            var face = new int[h];
            Array.Fill(face, -1);
            var winding = new List<int>();
            for (int e = 0; e < h; e++)
            {
                if (face[e] >= 0) continue;
                int id = winding.Count, longest = e;
                for (int c = e; c >= 0 && face[c] < 0; c = Next(c, _ => true))
                {
                    face[c] = id;
                    if (Length2(c, from, to) > Length2(longest, from, to)) longest = c;
                }
                winding.Add(WindingLeftOf(longest, from, to));
            }

            bool Inside(int w) => rule == WindingRule.Positive ? w > 0 : Math.Abs(w) >= 2;
            var boundary = new bool[h];
            for (int e = 0; e < h; e++) boundary[e] = Inside(winding[face[e]]) && !Inside(winding[face[e ^ 1]]);

            var result = new List<ContourVertex[]>();
            var used = new bool[h];
            for (int e = 0; e < h; e++)
            {
                if (!boundary[e] || used[e]) continue;
                var ring = new List<ContourVertex>();
                for (int c = e; c >= 0 && !used[c]; c = Next(c, x => boundary[x] && !used[x]))
                {
                    used[c] = true;
                    ring.Add(P(from[c]));
                }
                if (ring.Count >= 3) result.Add(ring.ToArray());
            }
            return result;
        }

        private double Length2(int e, int[] from, int[] to)
        {
            double dx = P(to[e]).X - P(from[e]).X, dy = P(to[e]).Y - P(from[e]).Y;
            return dx * dx + dy * dy;
        }

        /// <summary>Winding number just left of a half-edge's middle: a ray cast from there along its left normal.</summary>
        private int WindingLeftOf(int e, int[] from, int[] to)
        {
            var a = P(from[e]); var b = P(to[e]);
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2, l = Math.Sqrt(Length2(e, from, to));
            double tx = (b.X - a.X) / l, ty = (b.Y - a.Y) / l;
            int w = 0;
            for (int k = 0; k < _edges.Count; k++)
            {
                if (k == e / 2) continue;
                var p1 = P(_edges[k].A); var p2 = P(_edges[k].B);
                // Ray frame: x along the left normal (-ty, tx), y along -t.
                double x1 = -(p1.X - mx) * ty + (p1.Y - my) * tx, y1 = -((p1.X - mx) * tx + (p1.Y - my) * ty);
                double x2 = -(p2.X - mx) * ty + (p2.Y - my) * tx, y2 = -((p2.X - mx) * tx + (p2.Y - my) * ty);
                if (!(y1 <= 0 && y2 > 0) && !(y2 <= 0 && y1 > 0)) continue;
                double x = x1 + (0 - y1) * (x2 - x1) / (y2 - y1);
                if (x > 0) w += y2 > y1 ? _edges[k].Count : -_edges[k].Count;
            }
            return w;
        }
    }

    /// <summary>Cuts outlines (counter-clockwise, with clockwise holes) into triangles by ear clipping.</summary>
    private static class EarClipper
    {
        private static double Area(IReadOnlyList<ContourVertex> r)
        {
            double s = 0;
            for (int i = 0; i < r.Count; i++) { var a = r[i]; var b = r[(i + 1) % r.Count]; s += a.X * b.Y - b.X * a.Y; }
            return s / 2;
        }

        private static int WindingAround(IReadOnlyList<ContourVertex> r, double x, double y)
        {
            int w = 0;
            for (int i = 0; i < r.Count; i++)
            {
                var a = r[i]; var b = r[(i + 1) % r.Count];
                if (a.Y <= y && b.Y > y && Cross(b.X - a.X, b.Y - a.Y, x - a.X, y - a.Y) > 0) w++;
                else if (a.Y > y && b.Y <= y && Cross(b.X - a.X, b.Y - a.Y, x - a.X, y - a.Y) < 0) w--;
            }
            return w;
        }

        /// <summary>Each hole goes with the smallest outline around it.</summary>
        public static List<(ContourVertex[] Outer, List<ContourVertex[]> Holes)> Group(List<ContourVertex[]> rings)
        {
            var outers = rings.Where(r => Area(r) > 0).OrderBy(Area).Select(r => (Outer: r, Holes: new List<ContourVertex[]>())).ToList();
            foreach (var hole in rings.Where(r => Area(r) < 0))
            {
                // A point just beside the hole's longest edge, on the outline's side (left of a clockwise edge).
                int best = 0; double bestLen = -1;
                for (int i = 0; i < hole.Length; i++)
                {
                    var a = hole[i]; var b = hole[(i + 1) % hole.Length];
                    double len = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
                    if (len > bestLen) { bestLen = len; best = i; }
                }
                var p = hole[best]; var q = hole[(best + 1) % hole.Length];
                double l = Math.Sqrt(bestLen), off = l * 1e-6;
                double x = (p.X + q.X) / 2 - (q.Y - p.Y) / l * off, y = (p.Y + q.Y) / 2 + (q.X - p.X) / l * off;
                var owner = outers.FirstOrDefault(o => WindingAround(o.Outer, x, y) != 0);
                owner.Holes?.Add(hole);
            }
            return outers;
        }

        public static void Triangulate(ContourVertex[] outer, List<ContourVertex[]> holes,
            List<(ContourVertex, ContourVertex, ContourVertex)> output)
        {
            var ring = outer.ToList();
            foreach (var hole in holes.OrderByDescending(h => h.Max(v => v.X))) Bridge(ring, hole);
            Clip(ring, output);
        }

        /// <summary>Joins a hole to the ring through a cut from its rightmost point to a point of the ring it sees.</summary>
        private static void Bridge(List<ContourVertex> ring, ContourVertex[] hole)
        {
            int m = 0;
            for (int i = 1; i < hole.Length; i++) if (hole[i].X > hole[m].X) m = i;
            var M = hole[m];
            int edge = -1; double bestX = double.PositiveInfinity;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                if (a.Y == b.Y) continue;
                if ((a.Y <= M.Y && b.Y >= M.Y) || (b.Y <= M.Y && a.Y >= M.Y))
                {
                    double x = a.X + (M.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (x >= M.X && x < bestX) { bestX = x; edge = i; }
                }
            }
            if (edge < 0) return;
            var ea = ring[edge]; var eb = ring[(edge + 1) % ring.Count];
            int pIndex = ea.X > eb.X ? edge : (edge + 1) % ring.Count;
            var P = ring[pIndex];
            // A ring point inside the triangle (M, hit, P) would block the cut: take the one at the smallest angle.
            double hx = bestX, hy = M.Y, bestAngle = double.PositiveInfinity;
            for (int i = 0; i < ring.Count; i++)
            {
                var r = ring[i];
                if (i == pIndex || r.X < M.X) continue;
                bool inTri = InTriangle(M, new ContourVertex(hx, hy, 0), P, r) || InTriangle(M, P, new ContourVertex(hx, hy, 0), r);
                if (!inTri) continue;
                double angle = Math.Abs(Math.Atan2(r.Y - M.Y, r.X - M.X));
                if (angle < bestAngle) { bestAngle = angle; pIndex = i; }
            }
            P = ring[pIndex];
            var insert = new List<ContourVertex> { M };
            for (int k = 1; k <= hole.Length; k++) insert.Add(hole[(m + k) % hole.Length]);
            insert.Add(P);
            ring.InsertRange(pIndex + 1, insert);
        }

        /// <summary>Inside or on the border of the triangle, with a relative tolerance for rounding.</summary>
        private static bool InTriangle(ContourVertex a, ContourVertex b, ContourVertex c, ContourVertex p) =>
            LeftOrOn(a, b, p) && LeftOrOn(b, c, p) && LeftOrOn(c, a, p);

        private static bool LeftOrOn(ContourVertex a, ContourVertex b, ContourVertex p)
        {
            double ex = b.X - a.X, ey = b.Y - a.Y, px = p.X - a.X, py = p.Y - a.Y;
            return Cross(ex, ey, px, py) >= -Flat * Math.Sqrt((ex * ex + ey * ey) * (px * px + py * py));
        }

        /// <summary>Turns smaller than this fraction of the product of the edge lengths count as straight.</summary>
        private const double Flat = 1e-10;

        private static bool Same(ContourVertex a, ContourVertex b) => a.X == b.X && a.Y == b.Y;

        private static void Clip(List<ContourVertex> ring, List<(ContourVertex, ContourVertex, ContourVertex)> output)
        {
            var v = new LinkedList<ContourVertex>(ring);
            LinkedListNode<ContourVertex> Prev(LinkedListNode<ContourVertex> n) => n.Previous ?? v.Last!;
            LinkedListNode<ContourVertex> Nxt(LinkedListNode<ContourVertex> n) => n.Next ?? v.First!;
            double Turn(LinkedListNode<ContourVertex> n)
            {
                var a = Prev(n).Value; var b = n.Value; var c = Nxt(n).Value;
                double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
                double t = Cross(ux, uy, vx, vy);
                return Math.Abs(t) <= Flat * Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy)) ? 0 : t;
            }
            bool Ear(LinkedListNode<ContourVertex> n)
            {
                if (Turn(n) <= 0) return false;
                var a = Prev(n).Value; var b = n.Value; var c = Nxt(n).Value;
                for (var p = v.First; p != null; p = p.Next)
                {
                    var q = p.Value;
                    if (p == n || Same(q, a) || Same(q, b) || Same(q, c)) continue;
                    if (InTriangle(a, b, c, q)) return false;
                }
                return true;
            }
            var cur = v.First;
            while (v.Count > 3 && cur != null)
            {
                LinkedListNode<ContourVertex>? ear = null;
                var n = cur;
                for (int k = 0; k < v.Count; k++, n = Nxt(n))
                    if (Ear(n)) { ear = n; break; }
                if (ear is null)
                {
                    // No clean ear (a flat or self-touching remainder): drop the flattest corner.
                    ear = cur;
                    n = cur;
                    for (int k = 0; k < v.Count; k++, n = Nxt(n)) if (Math.Abs(Turn(n)) < Math.Abs(Turn(ear))) ear = n;
                    if (Turn(ear) > 0) output.Add((Prev(ear).Value, ear.Value, Nxt(ear).Value));
                }
                else output.Add((Prev(ear).Value, ear.Value, Nxt(ear).Value));
                cur = Nxt(ear);
                v.Remove(ear);
            }
            if (v.Count == 3 && Turn(v.First!.Next!) > 0) output.Add((v.First.Value, v.First.Next!.Value, v.Last!.Value));
        }
    }
}
