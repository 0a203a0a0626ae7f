/*
 * Subtract and Union keep the parts of the subject mesh that lie outside the tools, while
 * Intersect keeps the parts inside one tool. Triangles near no tool are copied with their shared
 * indices, and the others are clipped by convex planes in parallel and fan-triangulated. Each tool
 * face is then rebuilt as a cap from the subject's section loops in that face's plane, chosen by
 * the tessellator's winding rule. Every path ends the same way: weld, drop degenerate triangles,
 * mark vertices close to newly added geometry, then repair T-junctions and small defects.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace JalneLor.Core.Geometry;

/// <summary>Exact convex-solid boolean: clip triangle sets against convex tools (union / difference).</summary>
public static class ConvexBoolean
{
    public static Mesh Subtract(Mesh s, System.Collections.Generic.IReadOnlyList<ConvexSolid> tools) => Apply(s, tools, false);
    public static Mesh Union(Mesh s, System.Collections.Generic.IReadOnlyList<ConvexSolid> tools) => Apply(s, tools, true);

    /// <summary>
    /// The shared snap tolerance for sorting vertices to a plane's side, used in Split and in
    /// Intersect's whole-triangle test.
    /// </summary>
    private static double Eps => Tolerance.Snap;

    private static Mesh Apply(Mesh s, System.Collections.Generic.IReadOnlyList<ConvexSolid> tools, bool union)
    {
        // With no tools nothing is clipped or capped, so the subject's clone is returned with no
        // weld or repair.
        if (tools.Count == 0) return s.Clone();

        var bvh = new Bvh(s);
        // touching[t] lists, in ascending tool order, the tools whose slightly inflated bounds
        // reach triangle t. A null entry marks the triangle as untouched. The table is filled
        // before the parallel loop, so the workers only read it.
        var touching = new System.Collections.Generic.List<int>[s.TriangleCount];
        for (int i = 0; i < tools.Count; i++)
            foreach (int t in bvh.Query(tools[i].Bounds.Inflate(1e-6)))
                (touching[t] ??= new System.Collections.Generic.List<int>()).Add(i);

        // Each partition fills its own list and adds it to the bag once. untouched is written by
        // index within disjoint ranges, so no locks are needed. The bag's order is unspecified, so
        // fragment order can differ between runs.
        var chunks = new ConcurrentBag<System.Collections.Generic.List<(Vec3, Vec3, Vec3)>>();
        bool[] untouched = new bool[s.TriangleCount];
        // Partitioner.Create throws on an empty range, hence the guard on the triangle count.
        if (s.TriangleCount > 0) Parallel.ForEach(Partitioner.Create(0, s.TriangleCount, 4096), range =>
        {
            var local = new System.Collections.Generic.List<(Vec3, Vec3, Vec3)>();
            for (int tIdx = range.Item1; tIdx < range.Item2; tIdx++)
            {
                var hits = touching[tIdx];
                if (hits == null) { untouched[tIdx] = true; continue; }
                var (a, b, c) = s.Triangle(tIdx);
                var polys = new System.Collections.Generic.List<System.Collections.Generic.List<Vec3>>
                {
                    new System.Collections.Generic.List<Vec3> { a, b, c },
                };
                // Each touching tool clips the pieces left by the one before. What survives lies
                // outside every touching tool, and once nothing is left the remaining tools are
                // skipped.
                foreach (int toolIndex in hits)
                {
                    var next = new System.Collections.Generic.List<System.Collections.Generic.List<Vec3>>();
                    foreach (var poly in polys) ClipOutside(poly, tools[toolIndex], next);
                    polys = next;
                    if (polys.Count == 0) break;
                }
                // The pieces stay convex, because clipping a triangle by planes keeps it convex,
                // so a fan from the first vertex triangulates each one.
                foreach (var poly in polys)
                    for (int i = 1; i < poly.Count - 1; i++) local.Add((poly[0], poly[i], poly[i + 1]));
            }
            chunks.Add(local);
        });

        var result = new Mesh();
        // remap maps a source vertex to its result index and holds -1 until first use, so the
        // copied triangles still share vertices. They fill the start of the index list, which the
        // prefix count later relies on.
        int[] remap = new int[s.VertexCount];
        System.Array.Fill(remap, -1);
        for (int tIdx = 0; tIdx < s.TriangleCount; tIdx++)
        {
            if (!untouched[tIdx]) continue;
            for (int k = 0; k < 3; k++)
            {
                int v = s.Indices[3 * tIdx + k];
                if (remap[v] < 0) remap[v] = result.AddVertex(s.Vertices[v]);
                result.Indices.Add(remap[v]);
            }
        }
        foreach (var chunk in chunks)
            foreach (var (a, b, c) in chunk) result.AddTriangle(a, b, c);

        // Rebuild each cut face from its own section curves, not from the source mesh's
        // local triangulation. Curved walls cross adjacent planar caps at non-vertex
        // intersections; using those points as cap corners creates invalid nested loops.
        var faceTris = new ConcurrentBag<(Vec3, Vec3, Vec3)>();
        // One job for each (tool, face) pair, so faces of every tool are rebuilt in a single
        // parallel pass.
        var faceJobs = new System.Collections.Generic.List<(int Tool, int Face)>();
        for (int ti = 0; ti < tools.Count; ti++)
            for (int fi = 0; fi < tools[ti].Faces.Count; fi++) faceJobs.Add((ti, fi));

        Parallel.ForEach(faceJobs, job =>
        {
            var tool = tools[job.Tool];
            var plane = tool.Planes[job.Face];
            var face = tool.Faces[job.Face];
            // Section loops are where the subject's surface crosses this face's plane, built only
            // from the triangles the BVH returns for that plane.
            var loops = Section.Loops(s, bvh.QueryPlane(plane), plane);
            if (loops.Count == 0)
            {
                // Tool face not crossed by the subject: union adds the cap; subtract drops it.
                if (!union) return;
                foreach (var (p0, p1, p2) in Section.Triangulate(new[] { face }, plane.N, LibTessDotNet.Double.WindingRule.Positive))
                    faceTris.Add((p0, p1, p2));
            }
            else
            {
                // The loops are normalised into boundary rings under the Positive rule before they
                // are combined with the tool face.
                var boundaries = Section.Boundaries(loops, plane.N, LibTessDotNet.Double.WindingRule.Positive);
                var rings = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vec3>> { face };
                if (union)
                {
                    // The tessellator interprets winding in the opposite plane sense from our convex
                    // faces. Reversing the section rings makes them cancel the face where the
                    // subject already covers it, leaving the face's complement.
                    foreach (var boundary in boundaries)
                    {
                        var reversed = new System.Collections.Generic.List<Vec3>(boundary);
                        reversed.Reverse();
                        rings.Add(reversed);
                    }
                    foreach (var (p0, p1, p2) in Section.Triangulate(rings, plane.N, LibTessDotNet.Double.WindingRule.Positive))
                        faceTris.Add((p0, p1, p2));
                }
                else
                {
                    // Under AbsGeqTwo only the area covered by both the face and the section
                    // remains, which is the face area inside the subject. The vertices are swapped
                    // so the cap is wound opposite to the tool face's outward winding.
                    rings.AddRange(boundaries);
                    foreach (var (p0, p1, p2) in Section.Triangulate(rings, plane.N, LibTessDotNet.Double.WindingRule.AbsGeqTwo))
                        faceTris.Add((p0, p2, p1));
                }
            }
        });
        foreach (var (p0, p1, p2) in faceTris) result.AddTriangle(p0, p1, p2);

        // Harmonise the kept source triangles with the clipped fragments and rebuilt tool
        // faces. Vertices near anything added after the untouched source prefix are marked
        // for the T-junction repair that follows the weld.
        var source = new System.Collections.Generic.HashSet<(long, long, long)>();
        // The untouched triangles fill the first keptTris*3 indices. For example, 10 kept
        // triangles leave indices 30 onward as fragments and caps, and only those vertices are
        // hashed into source.
        int keptTris = 0;
        for (int i = 0; i < untouched.Length; i++) if (untouched[i]) keptTris++;
        int firstFaceTri = keptTris * 3;
        for (int i = firstFaceTri; i < result.Indices.Count; i++) source.Add(Key(result.Vertices[result.Indices[i]]));
        var healed = MeshTools.Weld(result, Tolerance.Weld);
        MeshTools.RemoveDegenerate(healed, 1e-10);
        // A welded vertex is protected when its cell or any of the 26 neighbouring cells holds a
        // new vertex. A match therefore survives points that fall on opposite sides of a cell
        // edge.
        var protectedV = new bool[healed.VertexCount];
        for (int i = 0; i < healed.VertexCount; i++)
        {
            var (kx, ky, kz) = Key(healed.Vertices[i]);
            for (long dx = -1; dx <= 1 && !protectedV[i]; dx++)
                for (long dy = -1; dy <= 1 && !protectedV[i]; dy++)
                    for (long dz = -1; dz <= 1 && !protectedV[i]; dz++)
                        if (source.Contains((kx + dx, ky + dy, kz + dz))) protectedV[i] = true;
        }
        MeshTools.RepairTJunctions(healed, Tolerance.TJunction, 4, protectedV);
        MeshTools.RepairSmallDefects(healed, 3e-4, 2.5);
        return healed;
    }

    /// <summary>
    /// Keeps only the part of the subject inside a single tool. Triangles wholly inside are copied,
    /// triangles crossing the tool are clipped to it, and the tool's faces are rebuilt as caps
    /// where the subject crosses them.
    /// </summary>
    public static Mesh Intersect(Mesh s, ConvexSolid tool)
    {
        var bvh = new Bvh(s);
        var candidates = bvh.Query(tool.Bounds.Inflate(1e-6)).ToList();
        var whole = new bool[s.TriangleCount];
        var chunks = new ConcurrentBag<System.Collections.Generic.List<(Vec3, Vec3, Vec3)>>();
        if (candidates.Count > 0) Parallel.ForEach(Partitioner.Create(0, candidates.Count, 4096), range =>
        {
            var local = new System.Collections.Generic.List<(Vec3, Vec3, Vec3)>();
            for (int j = range.Item1; j < range.Item2; j++)
            {
                int tIdx = candidates[j];
                var (p0, p1, p2) = s.Triangle(tIdx);
                // A triangle lying more than Eps inside every plane is kept whole. Any other
                // candidate is cut plane by plane down to its negative side, and triangles
                // entirely outside end up with fewer than three vertices.
                if (tool.Planes.All(pl => pl.Distance(p0) < -Eps && pl.Distance(p1) < -Eps && pl.Distance(p2) < -Eps))
                {
                    whole[tIdx] = true; continue;
                }
                var poly = new System.Collections.Generic.List<Vec3> { p0, p1, p2 };
                foreach (var pl in tool.Planes)
                {
                    Split(poly, pl, out _, out var neg);
                    poly = neg;
                    if (poly.Count < 3) break;
                }
                // A fragment that vanished against some plane adds nothing.
                if (poly.Count < 3) continue;
                for (int i = 1; i < poly.Count - 1; i++) local.Add((poly[0], poly[i], poly[i + 1]));
            }
            chunks.Add(local);
        });

        var result = new Mesh();
        int[] remap = new int[s.VertexCount];
        System.Array.Fill(remap, -1);
        int kept = 0;
        for (int tIdx = 0; tIdx < s.TriangleCount; tIdx++)
        {
            if (!whole[tIdx]) continue;
            kept++;
            for (int k = 0; k < 3; k++)
            {
                int v = s.Indices[3 * tIdx + k];
                if (remap[v] < 0) remap[v] = result.AddVertex(s.Vertices[v]);
                result.Indices.Add(remap[v]);
            }
        }
        foreach (var chunk in chunks)
            foreach (var (p0, p1, p2) in chunk) result.AddTriangle(p0, p1, p2);

        // Intersection cut caps are rebuilt from each tool face and the subject's section
        // loops in its plane, not taken from source triangles sliced by the tool planes.
        var faceTris = new ConcurrentBag<(Vec3, Vec3, Vec3)>();
        Parallel.For(0, tool.Faces.Count, fi =>
        {
            var plane = tool.Planes[fi];
            var loops = Section.Loops(s, bvh.QueryPlane(plane), plane);
            // A face the subject does not cross adds no cap, since intersection keeps only the
            // subject's interior.
            if (loops.Count == 0) return;
            var rings = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vec3>> { tool.Faces[fi] };
            rings.AddRange(Section.Boundaries(loops, plane.N, LibTessDotNet.Double.WindingRule.Positive));
            // AbsGeqTwo keeps the face area inside the subject. Unlike in subtraction, the cap
            // keeps the tool face's outward winding.
            foreach (var (p0, p1, p2) in Section.Triangulate(rings, plane.N, LibTessDotNet.Double.WindingRule.AbsGeqTwo))
                faceTris.Add((p0, p1, p2));
        });
        foreach (var (p0, p1, p2) in faceTris) result.AddTriangle(p0, p1, p2);

        // Every triangle added after the untouched source prefix is a clipped fragment or a
        // cut face. Mark the vertices near them for the T-junction repair so the independently
        // triangulated fragments and tool faces meet after welding.
        var source = new System.Collections.Generic.HashSet<(long, long, long)>();
        // kept counts the copied whole triangles, so the indices from kept*3 onward belong to
        // fragments and caps.
        for (int i = kept * 3; i < result.Indices.Count; i++) source.Add(Key(result.Vertices[result.Indices[i]]));
        var healed = MeshTools.Weld(result, Tolerance.Weld);
        MeshTools.RemoveDegenerate(healed, 1e-10);
        var protectedV = new bool[healed.VertexCount];
        for (int i = 0; i < healed.VertexCount; i++)
        {
            var (kx, ky, kz) = Key(healed.Vertices[i]);
            for (long dx = -1; dx <= 1 && !protectedV[i]; dx++)
                for (long dy = -1; dy <= 1 && !protectedV[i]; dy++)
                    for (long dz = -1; dz <= 1 && !protectedV[i]; dz++)
                        if (source.Contains((kx + dx, ky + dy, kz + dz))) protectedV[i] = true;
        }
        MeshTools.RepairTJunctions(healed, Tolerance.TJunction, 4, protectedV);
        MeshTools.RepairSmallDefects(healed, 3e-4, 2.5);
        return healed;
    }

    /// <summary>
    /// Hash cell whose side is five times the weld tolerance. Floor keeps negative coordinates
    /// consistent: with a cell of 0.005, x = -0.001 goes to cell -1, not 0.
    /// </summary>
    private static (long, long, long) Key(Vec3 p)
    {
        double s = Tolerance.Weld * 5.0;
        return ((long)System.Math.Floor(p.X / s), (long)System.Math.Floor(p.Y / s), (long)System.Math.Floor(p.Z / s));
    }

    /// <summary>
    /// For each plane in turn, the positive part of the current polygon is emitted and the negative
    /// remainder moves on to the next plane. The emitted pieces are disjoint, and together they
    /// cover the polygon minus the solid. Whatever remains after the last plane is inside and is
    /// dropped.
    /// </summary>
    private static void ClipOutside(System.Collections.Generic.List<Vec3> poly, ConvexSolid tool,
        System.Collections.Generic.List<System.Collections.Generic.List<Vec3>> output)
    {
        var current = poly;
        foreach (var pl in tool.Planes)
        {
            Split(current, pl, out var pos, out var neg);
            if (pos.Count >= 3) output.Add(pos);
            current = neg;
            if (current.Count < 3) return;
        }
    }

    /// <summary>Split a convex polygon by a plane into its positive and negative parts.
    /// Vertices within the snap tolerance of the plane go to both sides.</summary>
    public static void Split(System.Collections.Generic.List<Vec3> poly, Plane plane,
        out System.Collections.Generic.List<Vec3> pos, out System.Collections.Generic.List<Vec3> neg)
    {
        // Room for two extra vertices, since one straight cut of a convex polygon adds at most two
        // crossing points.
        pos = new System.Collections.Generic.List<Vec3>(poly.Count + 2);
        neg = new System.Collections.Generic.List<Vec3>(poly.Count + 2);
        int n = poly.Count;
        var dist = new double[n];
        bool anyPos = false, anyNeg = false;
        for (int i = 0; i < n; i++)
        {
            dist[i] = plane.Distance(poly[i]);
            if (dist[i] > Eps) anyPos = true;
            else if (dist[i] < -Eps) anyNeg = true;
        }
        // With no vertex clearly negative, the whole polygon goes to pos, including one lying
        // entirely within Eps of the plane.
        if (!anyNeg) { pos.AddRange(poly); return; }
        if (!anyPos) { neg.AddRange(poly); return; }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            var p = poly[i];
            double di = dist[i], dj = dist[j];
            if (di > Eps) pos.Add(p);
            else if (di < -Eps) neg.Add(p);
            else { pos.Add(p); neg.Add(p); }
            // A crossing point is made only when an edge goes strictly from one side to the other.
            // Endpoints within Eps were already added to both lists.
            if ((di > Eps && dj < -Eps) || (di < -Eps && dj > Eps))
            {
                // The crossing point comes from the two signed distances, so both lists get the
                // same point.
                var x = Section.EdgePoint(p, poly[j], di, dj);
                pos.Add(x);
                neg.Add(x);
            }
        }
    }
}
