/*
 * Reduces a triangle mesh by repeatedly collapsing a vertex into a neighbour, choosing the
 * collapse whose combined quadric error is lowest. Collapser copies the mesh and gives each vertex
 * a quadric built from area-weighted face planes plus heavily weighted planes along open edges.
 * Run may first let parallel workers thin separate slabs of a large mesh, then one worker covering
 * every vertex continues until the triangle target or the error limit is reached. The surviving
 * triangles are then repacked into a new mesh. Each Worker keeps a min-heap of vertices keyed by
 * their planned collapse cost, rejects collapses that fold faces or glue the surface, and replans
 * the neighbourhood after each one.
 */
namespace JalneLor.Core.Geometry;

/// <summary>
/// Упрощение сетки стягиванием ребер по квадрикам ошибки: самое выгодное стягивание идет первым.
/// </summary>
public static class Simplify
{
	/// <summary>
	/// A symmetric 4×4 matrix kept as its upper triangle. The last row and column hold the plane
	/// offset, so the error of a point is pᵀQp with a homogeneous coordinate of 1.
	/// </summary>
	private struct Quadric
	{
		private double _xx, _xy, _xz, _xw;
		private double _yy, _yz, _yw;
		private double _zz, _zw;
		private double _ww;

		/// <summary>
		/// Holds weight·(n,d)(n,d)ᵀ, so Error gives weight times the squared distance to the plane
		/// when n is a unit vector.
		/// </summary>
		public static Quadric Plane(Vec3 n, double d, double weight) => new()
		{
			_xx = weight * n.X * n.X,
			_xy = weight * n.X * n.Y, _xz = weight * n.X * n.Z, _xw = weight * n.X * d,
			_yy = weight * n.Y * n.Y, _yz = weight * n.Y * n.Z, _yw = weight * n.Y * d,
			_zz = weight * n.Z * n.Z, _zw = weight * n.Z * d,
			_ww = weight * d * d,
		};

		public void Add(in Quadric q)
		{
			_xx += q._xx; _xy += q._xy; _xz += q._xz; _xw += q._xw;
			_yy += q._yy; _yz += q._yz; _yw += q._yw;
			_zz += q._zz; _zw += q._zw;
			_ww += q._ww;
		}

		/// <summary>
		/// The off-diagonal terms are doubled because each appears twice in the symmetric product.
		/// </summary>
		public readonly double Error(Vec3 p)
		{
			return p.X * (_xx * p.X + 2 * (_xy * p.Y + _xz * p.Z + _xw))
				 + p.Y * (_yy * p.Y + 2 * (_yz * p.Z + _yw))
				 + p.Z * (_zz * p.Z + 2 * _zw) + _ww;
		}

		/// <summary>
		/// Solves the 3×3 system A·p = −(xw, yw, zw) by the adjugate over the determinant. A single
		/// plane or parallel planes give a zero determinant, and the collapse then falls back to
		/// the endpoints or the midpoint.
		/// </summary>
		public readonly bool Minimum(out Vec3 p)
		{
			double det = _xx * (_yy * _zz - _yz * _yz)
				       - _xy * (_xy * _zz - _xz * _yz)
				       + _xz * (_xy * _yz - _xz * _yy);
			// The threshold is relative to the cube of the trace, so uniform scaling of the
			// weights does not change the decision. The negated comparison also rejects a NaN
			// determinant.
			double scale = _xx + _yy + _zz;
			// Почти вырожденная матрица дала бы произвольную точку, поэтому ее отвергают.
			if (!(System.Math.Abs(det) > 1e-9 * scale * scale * scale))
			{
				p = default;
				return false;
			}
			double ax = _yy * _zz - _yz * _yz;
			double ay = _xz * _yz - _xy * _zz;
			double az = _xy * _yz - _xz * _yy;
			double bx = _xz * _yz - _xy * _zz;
			double cy = _xx * _zz - _xz * _xz;
			double cz = _xy * _xz - _xx * _yz;
			double dx = _xy * _yz - _xz * _yy;
			double dy = _xy * _xz - _xx * _yz;
			double dz = _xx * _yy - _xy * _xy;
			double k = -1.0 / det;
			p = new Vec3(k * (ax * _xw + ay * _yw + az * _zw),
				         k * (bx * _xw + cy * _yw + cz * _zw),
				         k * (dx * _xw + dy * _yw + dz * _zw));
			return true;
		}
	}

	private sealed class Collapser
	{
		internal readonly Vec3[] P;
		internal readonly int[] T;
		internal readonly bool[] Alive;
		internal readonly Quadric[] Q;
		internal readonly double[] Area;
		/// <summary>
		/// Lists the triangles around each vertex. It is null for a vertex that no triangle uses or
		/// that has been collapsed away, and Worker.Run relies on that null.
		/// </summary>
		internal readonly List<int>[] VT;
		internal readonly double[] Cost;
		internal readonly int[] To;
		internal readonly Vec3[] At;
		/// <summary>
		/// Counts the triangles still alive.
		/// </summary>
		internal int Live;

		public Collapser(Mesh m)
		{
			int n = m.VertexCount, t = m.TriangleCount;
			P = m.Vertices.ToArray();
			T = m.Indices.ToArray();
			Alive = new bool[t];
			Q = new Quadric[n];
			Area = new double[n];
			VT = new List<int>[n];
			Cost = new double[n];
			To = new int[n];
			At = new Vec3[n];
			// The extra capacity of two leaves room for triangles moved in from a collapsed
			// neighbour.
			var fan = new int[n];
			foreach (int i in T) fan[i]++;
			for (int i = 0; i < n; i++)
				if (fan[i] > 0) VT[i] = new List<int>(fan[i] + 2);

			for (int f = 0; f < t; f++)
			{
				int a = T[3 * f], b = T[3 * f + 1], c = T[3 * f + 2];
				Alive[f] = true;
				Live++;
				VT[a].Add(f);
				VT[b].Add(f);
				VT[c].Add(f);
				// Ошибка вершины -- сумма квадратов расстояний до плоскостей ее треугольников,
				// по одной на грань и взвешенных по площади.
				var cross = Vec3.Cross(P[b] - P[a], P[c] - P[a]);
				double dbl = cross.Length;
				// A degenerate triangle stays alive and listed but adds no plane and no area.
				if (dbl < 1e-300) continue;
				var uu = cross / dbl;
				// Every corner receives the whole triangle area, not a third of it.
				var q = Quadric.Plane(uu, -Vec3.Dot(uu, P[a]), dbl / 2);
				Q[a].Add(q);
				Q[b].Add(q);
				Q[c].Add(q);
				Area[a] += dbl / 2;
				Area[b] += dbl / 2;
				Area[c] += dbl / 2;
			}
			Borders();
		}

		/// <summary>Плоскости на границах, чтобы открытый край не уходил при стягивании.</summary>
		/// <remarks>
		/// Ребро, которое делят два треугольника, встречается дважды и границей не считается.
		/// Остаются только ребра, лежащие на одном треугольнике: кромки, дыры и швы.
		/// </remarks>
		private void Borders()
		{
			int n = T.Length / 3;
			var key = new long[3 * n];
			var ix = new int[3 * n];
			for (int f = 0; f < n; f++)
				for (int e = 0; e < 3; e++)
				{
					key[3 * f + e] = Key(T[3 * f + e], T[3 * f + (e + 1) % 3]);
					ix[3 * f + e] = 3 * f + e;
				}
			// Sorting the packed undirected keys brings copies of the same edge next to each
			// other. A run of length one is an edge used by a single triangle, while runs of three
			// or more are also not treated as borders.
			Array.Sort(key, ix);
			for (int i = 0; i < key.Length;)
			{
				int j = i + 1;
				while (j < key.Length && key[j] == key[i]) j++;
				if (j - i == 1)
				{
					int e = ix[i];
					int f = e / 3, side = e % 3;
					int a = T[e], b = T[3 * f + (side + 1) % 3];
					var axis = P[b] - P[a];
					var nn = Vec3.Cross(P[T[3 * f + 1]] - P[T[3 * f]], P[T[3 * f + 2]] - P[T[3 * f]]);
					// The plane contains the edge and is perpendicular to its face. Moving either
					// end sideways, off the border, therefore costs error.
					var side2 = Vec3.Cross(axis, nn);
					if (side2.LengthSquared > 1e-300)
					{
						var pl = side2.Normalized();
						// The weight of 1000 times the squared edge length makes border planes
						// dominate the face planes.
						var q = Quadric.Plane(pl, -Vec3.Dot(pl, P[a]), 1000 * axis.LengthSquared);
						Q[a].Add(q);
						Q[b].Add(q);
					}
				}
				i = j;
			}
		}

		/// <summary>
		/// Packs the smaller index into the high 32 bits so that the key ignores direction, e.g.
		/// Key(5, 2) = (2 &lt;&lt; 32) | 5.
		/// </summary>
		internal static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

		public Mesh Run(int target, double maxError)
		{
			// Costs are area-normalised squared distances, so they are compared against maxError
			// squared.
			double limit = maxError * maxError;
			// На больших сетках перебор ведут работники, по одному на долю вдоль длинной оси.
			// Сначала каждый снимает свою часть, потом остаток перебирается одним.
			int p = Math.Clamp(Environment.ProcessorCount, 1, 8);
			int[] removed = null;
			if (P.Length > 100_000 && p > 1)
			{
				var lo = P[0];
				var hi = P[0];
				foreach (var v in P)
				{
					lo = Vec3.Min(lo, v);
					hi = Vec3.Max(hi, v);
				}
				var size = hi - lo;
				int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
				var key = new double[P.Length];
				var iix = new int[P.Length];
				for (int i = 0; i < P.Length; i++) { key[i] = P[i][axis]; iix[i] = i; }
				Array.Sort(key, iix);
				var slab = new int[P.Length];
				// Vertices are split by rank along the longest axis, e.g. with 200 000 vertices
				// and p = 4, rank 150 000 falls in slab 3. Each slab therefore holds about the
				// same number of vertices.
				for (int r = 0; r < P.Length; r++) slab[iix[r]] = (int)((long)r * p / P.Length);
				// Углы треугольников, лежащих на стыке долей, не принадлежат ни одной доле.
				var sharp = new bool[P.Length];
				for (int f = 0; f < T.Length / 3; f++)
				{
					int a = T[3 * f], b = T[3 * f + 1], c = T[3 * f + 2];
					if (slab[a] != slab[b] || slab[a] != slab[c]) sharp[a] = sharp[b] = sharp[c] = true;
				}
				// A slab of −1 matches no worker, so the vertices of cross-slab triangles stay
				// fixed during the parallel pass.
				for (int i = 0; i < P.Length; i++) if (sharp[i]) slab[i] = -1;

				// Each worker is allowed about an equal part of the remaining reduction. Because
				// the quota is checked before each collapse, a worker can exceed it by one
				// collapse.
				int share = Math.Max(0, (Live - target) / p);
				removed = new int[p];
				Parallel.For(0, p, k => removed[k] = new Worker(this, slab, k).Run(int.MinValue, limit, share));
				Live -= removed.Sum();
			}
			// A null slab makes every vertex owned, so this pass also reaches the vertices that
			// were fixed at slab seams.
			if (Live > target) Live -= new Worker(this, null, 0).Run(target, limit, int.MaxValue);

			// Vertices are renumbered in order of first use by a surviving triangle, which drops
			// unused and collapsed vertices.
			var index = new int[P.Length];
			Array.Fill(index, -1);
			var verts = new List<Vec3>();
			var tris = new List<int>(Live * 3);
			for (int f = 0; f < Alive.Length; f++)
			{
				if (!Alive[f]) continue;
				for (int k = 0; k < 3; k++)
				{
					int i = T[3 * f + k];
					if (index[i] < 0) { index[i] = verts.Count; verts.Add(P[i]); }
					tris.Add(index[i]);
				}
			}
			return new Mesh(verts, tris);
		}
	}

	/// <summary>Перебор стягиваний по своей доле сетки.</summary>
	private sealed class Worker
	{
		private readonly Collapser _c;
		private readonly int[] _slab;
		private readonly int _mine;
		/// <summary>
		/// _heap is a binary min-heap of vertices ordered by Cost. _slot gives each vertex's heap
		/// position, or −1 when it is absent.
		/// </summary>
		private readonly int[] _heap, _slot;
		/// <summary>
		/// The stamp arrays mark vertices visited in the current pass by comparing against a
		/// counter, which avoids clearing them. _markB is shared between Plan and Apply.
		/// </summary>
		private readonly int[] _markA, _markB;
		private readonly HashSet<long> _blocked = new();
		private readonly List<int> _around = new(32);
		private int _heapCount;
		private int _stampA, _stampB;

		public Worker(Collapser c, int[] slab, int mine)
		{
			_c = c;
			_slab = slab;
			_mine = mine;
			int n = c.P.Length;
			_heap = new int[n];
			_slot = new int[n];
			Array.Fill(_slot, -1);
			_markA = new int[n];
			_markB = new int[n];
		}

		private bool Mine(int v) => _slab == null || _slab[v] == _mine;

		public int Run(int target, double limit, int most)
		{
			var c = _c;
			for (int v = 0; v < c.P.Length; v++) if (Mine(v) && c.VT[v] != null) Plan(v);
			int live = c.Live, stopped = 0;
			// The top vertex is not popped here. Apply removes it, and a rejected collapse replans
			// it.
			while (live > target && stopped < most && _heapCount > 0 && c.Cost[_heap[0]] <= limit)
			{
				int v = _heap[0];
				int w = c.To[v];
				// If w was collapsed into another vertex after v was planned, the plan is stale
				// and treated as a rejection.
				int killed = c.VT[w] != null ? Apply(v, w, c.At[v]) : -1;
				if (killed < 0)
				{
					// Отвергнутое стягивание больше не предлагается.
					_blocked.Add(Collapser.Key(v, w));
					Plan(v);
					continue;
				}
				live -= killed;
				stopped += killed;
			}
			return stopped;
		}

		/// <summary>Ищет для <paramref name="v"/> самое дешевое стягивание и ставит его в кучу.</summary>
		private void Plan(int v)
		{
			var c = _c;
			double best = double.PositiveInfinity;
			var list = c.VT[v];
			if (list != null)
			{
				_stampB++;
				// Dead triangles are compacted out of the list while it is scanned.
				int keep = 0;
				for (int i = 0; i < list.Count; i++)
				{
					int f = list[i];
					if (!c.Alive[f]) continue;
					list[keep++] = f;
					for (int k = 0; k < 3; k++)
					{
						int u = c.T[3 * f + k];
						if (u == v || _markB[u] == _stampB) continue;
						_markB[u] = _stampB;
						if (!Mine(u)) continue;
						if (_blocked.Count > 0 && _blocked.Contains(Collapser.Key(v, u))) continue;
						var (cost, at) = Cost(v, u);
						if (cost < best)
						{
							best = cost;
							c.To[v] = u;
							c.At[v] = at;
						}
					}
				}
				list.RemoveRange(keep, list.Count - keep);
			}
			// A vertex with no owned, unblocked neighbour gets an infinite cost and leaves the
			// heap. The heap therefore holds only finite costs.
			c.Cost[v] = best;
			if (double.IsPositiveInfinity(best))
			{
				Remove(v);
				return;
			}
			if (_slot[v] < 0)
			{
				Insert(v);
				return;
			}
			// Only one of these two calls actually moves the entry, depending on whether the cost
			// rose or fell.
			Up(_slot[v]);
			Down(_slot[v]);
		}

		private (double Cost, Vec3 At) Cost(int a, int b)
		{
			var c = _c;
			var q = c.Q[a];
			q.Add(c.Q[b]);
			double area = c.Area[a] + c.Area[b];
			// Dividing by the summed area turns the error into an average squared distance. An
			// area of zero falls back to a factor of 1.
			double share = area > 1e-300 ? 1 / area : 1;
			var pa = c.P[a];
			var pb = c.P[b];
			var mid = (pa + pb) * 0.5;
			// Оптимум берется, только если он не дальше длины ребра от его середины.
			double edge = (pb - pa).LengthSquared;
			// The tiny term proportional to the squared edge length makes even a flat-area
			// collapse cost more than zero and favours short edges. For example, a zero-error edge
			// of length 2 costs 4e-6.
			double nudge = 1e-6 * edge;
			if (q.Minimum(out var opt) && (opt - mid).LengthSquared <= edge)
				return (Math.Max(0, share * q.Error(opt)) + nudge, opt);
			// Among the fallback points, ties favour pa. The midpoint is chosen over pb when eb is
			// larger or not a number.
			double ea = q.Error(pa), eb = q.Error(pb), em = q.Error(mid);
			if (ea <= eb && ea <= em) return (Math.Max(0, share * ea) + nudge, pa);
			if (!(eb <= em)) return (Math.Max(0, share * em) + nudge, mid);
			return (Math.Max(0, share * eb) + nudge, pb);
		}

		/// <summary>Стягивает <paramref name="v"/> в <paramref name="w"/> и ставит его в точку <paramref name="at"/>.</summary>
		/// <returns>Число снятых треугольников или -1, если стягивание отвергнуто.</returns>
		private int Apply(int v, int w, Vec3 at)
		{
			var c = _c;
			var lv = c.VT[v];
			var lw = c.VT[w];
			// Стягивание, от которого грань складывается, отвергается.
			if (Folds(lv, v, w, at) || Folds(lw, w, v, at)) return -1;
			_stampA++;
			// col counts the alive triangles that contain both v and w. If it is zero, the two are
			// no longer adjacent.
			int col = 0;
			foreach (int f in lv)
			{
				if (!c.Alive[f]) continue;
				var (i, j, k) = (3 * f, 3 * f + 1, 3 * f + 2);
				_markA[c.T[i]] = _stampA;
				_markA[c.T[j]] = _stampA;
				_markA[c.T[k]] = _stampA;
				if (c.T[i] == w || c.T[j] == w || c.T[k] == w) col++;
			}
			if (col == 0) return -1;
			// Общих соседей у двух углов должно быть столько же, сколько у них общих треугольников,
			// иначе стягивание склеило бы сетку.
			_stampB++;
			int shared = 0;
			foreach (int f in lw)
			{
				if (!c.Alive[f]) continue;
				for (int k = 0; k < 3; k++)
				{
					int i = c.T[3 * f + k];
					if (i != v && i != w && _markA[i] == _stampA && _markB[i] != _stampB)
					{
						_markB[i] = _stampB;
						shared++;
					}
				}
			}
			// For an interior edge, two triangles and two opposite vertices give col = shared = 2.
			// A third common neighbour would make the collapse create a duplicate face or a pinch.
			if (shared != col) return -1;

			// From here on the collapse is committed. w moves to the chosen point and takes over
			// v's quadric and area.
			c.P[w] = at;
			c.Q[w].Add(c.Q[v]);
			c.Area[w] += c.Area[v];
			int killed = 0;
			foreach (int f in lv)
			{
				if (!c.Alive[f]) continue;
				int o = 3 * f;
				// Triangles containing both corners become degenerate and are killed. The others
				// are redirected to w and handed to its list.
				if (c.T[o] == w || c.T[o + 1] == w || c.T[o + 2] == w) { c.Alive[f] = false; killed++; continue; }
				if (c.T[o] == v) c.T[o] = w;
				else if (c.T[o + 1] == v) c.T[o + 1] = w;
				else c.T[o + 2] = w;
				lw.Add(f);
			}
			// Список треугольников угла ужимается, чтобы в нем не копились снятые записи.
			int keep = 0;
			for (int i = 0; i < lw.Count; i++) if (c.Alive[lw[i]]) lw[keep++] = lw[i];
			lw.RemoveRange(keep, lw.Count - keep);
			// Nulling v's list marks v as gone for later stale-plan checks in Run.
			c.VT[v] = null;
			Remove(v);

			// Угол, смотрящий на сдвинутую вершину, мог сложиться иначе: и угол и его стягивание
			// считаются заново.
			_stampA++;
			_around.Clear();
			foreach (int f in lw)
				for (int k = 0; k < 3; k++)
				{
					int i = c.T[3 * f + k];
					if (i != w && _markA[i] != _stampA) { _markA[i] = _stampA; _around.Add(i); }
				}
			Plan(w);
			foreach (int u in _around)
			{
				// Чужие углы не трогают: запись в их кучу была бы гонкой.
				if (!Mine(u)) continue;
				// A neighbour outside the heap, or one whose planned partner was v or w, gets a
				// full replan because its stored target or position is no longer valid.
				if (_slot[u] < 0 || c.To[u] == v || c.To[u] == w) { Plan(u); continue; }
				// Отвергнутое ребро не пересчитывают.
				if (_blocked.Count > 0 && _blocked.Contains(Collapser.Key(u, w))) continue;
				var (cost, to) = Cost(u, w);
				// Принимается только удешевление.
				if (cost >= c.Cost[u]) continue;
				c.Cost[u] = cost;
				c.To[u] = w;
				c.At[u] = to;
				// The cost only fell, so sifting up is enough to restore the heap.
				Up(_slot[u]);
			}
			return killed;
		}

		/// <summary>Нормаль грани поворачивает вслед за сдвигом угла: значит, ребро между ними теперь складка.</summary>
		private bool Folds(List<int> list, int moved, int other, Vec3 at)
		{
			var c = _c;
			foreach (int f in list)
			{
				if (!c.Alive[f]) continue;
				int o = 3 * f;
				// Грань с обоими углами при стягивании исчезает.
				if (c.T[o] == other || c.T[o + 1] == other || c.T[o + 2] == other) continue;
				var p0 = c.P[c.T[o]];
				var p1 = c.P[c.T[o + 1]];
				var p2 = c.P[c.T[o + 2]];
				var old = Vec3.Cross(p1 - p0, p2 - p0);
				if (c.T[o] == moved) p0 = at;
				else if (c.T[o + 1] == moved) p1 = at;
				else p2 = at;
				// A face that is degenerate before or after the move gives a dot product of 0.
				// That counts as a fold, so collapses that create or touch zero-area faces are
				// rejected.
				var now = Vec3.Cross(p1 - p0, p2 - p0);
				// Поворот нормали больше чем примерно на 70 градусов считается складкой.
				if (Vec3.Dot(old, now) <= 0.34 * Math.Sqrt(old.LengthSquared * now.LengthSquared)) return true;
			}
			return false;
		}

		/// <summary>
		/// Appends at the end and sifts up.
		/// </summary>
		private void Insert(int v)
		{
			_slot[v] = _heapCount;
			_heap[_heapCount++] = v;
			Up(_slot[v]);
		}

		private void Remove(int v)
		{
			int s = _slot[v];
			if (s < 0) return;
			_slot[v] = -1;
			int last = _heap[--_heapCount];
			// When the removed entry was the last one, shrinking the heap is all that is needed.
			if (s == _heapCount) return;
			_heap[s] = last;
			_slot[last] = s;
			Up(s);
			// The moved entry can need to go either way. Down reads its position again because Up
			// may have moved it.
			Down(_slot[last]);
		}

		/// <summary>
		/// Sifts by moving parents down into the hole and writing v once at the end, updating _slot
		/// for every entry moved.
		/// </summary>
		private void Up(int i)
		{
			var cost = _c.Cost;
			int v = _heap[i];
			for (; i > 0; i = (i - 1) / 2)
			{
				int parent = (i - 1) / 2;
				if (cost[_heap[parent]] <= cost[v]) break;
				_heap[i] = _heap[parent];
				_slot[_heap[i]] = i;
			}
			_heap[i] = v;
			_slot[v] = i;
		}

		/// <summary>
		/// The smaller child is chosen, and the loop stops when no child is cheaper than v.
		/// </summary>
		private void Down(int i)
		{
			var cost = _c.Cost;
			int v = _heap[i];
			while (true)
			{
				int c = 2 * i + 1;
				if (c >= _heapCount) break;
				if (c + 1 < _heapCount && cost[_heap[c + 1]] < cost[_heap[c]]) c++;
				if (cost[_heap[c]] >= cost[v]) break;
				_heap[i] = _heap[c];
				_slot[_heap[i]] = i;
				i = c;
			}
			_heap[i] = v;
			_slot[v] = i;
		}
	}

	/// <summary>Допуск упрощения для показа: доля размера сетки в пределах от 0.002 до 0.05.</summary>
	public static double DisplayError(Mesh m)
	{
		var bounds = m.GetBounds();
		// The tolerance is the bounding-box diagonal divided by 8000. For example, a diagonal of
		// 100 gives 0.0125, and a diagonal of 8 gives 0.001, which is raised to 0.002. An empty
		// mesh gives 0.
		return bounds.IsEmpty ? 0 : Math.Clamp(bounds.Size.Length / 8000, 0.002, 0.05);
	}

	public static Mesh Collapse(Mesh m, int target, double maxError = double.PositiveInfinity)
	{
		// The input mesh itself is returned when no reduction is needed or the target is below 4.
		// Otherwise a new mesh is built, and with the default infinite maxError only the target
		// stops the collapses.
		if (m.TriangleCount <= target || target < 4) return m;
		return new Collapser(m).Run(target, maxError);
	}

}
