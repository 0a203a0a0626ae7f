using JalneLor.Core.Geometry;

namespace JalneLor.Core.Voxels;

/// <summary>
/// Surface nets: the zero level of a field sampled at voxel centres (positive inside), one vertex per
/// cube of eight centres that the surface crosses and one quad per crossed edge. Cells beyond the grid
/// count as outside, so the surface is closed; it is wound outward from the positive side.
/// </summary>
public static class SurfaceNets
{
    public static Mesh FromMask(VoxelGrid g, bool[] mask) => Extract(g, i => mask[i] ? 1f : -1f);

    public static Mesh Extract(VoxelGrid g, Func<int, float> field)
    {
        var values = new float[g.Count];
        for (int q = 0; q < values.Length; q++) values[q] = field(q);
        float F(int i, int j, int k) => g.InRange(i, j, k) ? values[g.Index(i, j, k)] : -1f;

        var mesh = new Mesh();
        var cubes = new Dictionary<(int, int, int), int>();
        int Vertex(int ci, int cj, int ck)
        {
            if (cubes.TryGetValue((ci, cj, ck), out var id)) return id;
            var sum = Vec3.Zero;
            int n = 0;
            for (int e = 0; e < 12; e++)
            {
                // The 12 edges of the cube: 4 along each axis.
                int axis = e / 4, a = e % 2, b = e / 2 % 2;
                var (i0, j0, k0) = axis switch { 0 => (ci, cj + a, ck + b), 1 => (ci + a, cj, ck + b), _ => (ci + a, cj + b, ck) };
                var (i1, j1, k1) = axis switch { 0 => (i0 + 1, j0, k0), 1 => (i0, j0 + 1, k0), _ => (i0, j0, k0 + 1) };
                float f0 = F(i0, j0, k0), f1 = F(i1, j1, k1);
                if (f0 > 0 == f1 > 0) continue;
                double t = f0 / (double)(f0 - f1);
                sum += Vec3.Lerp(g.Center(i0, j0, k0), g.Center(i1, j1, k1), t);
                n++;
            }
            id = mesh.AddVertex(n > 0 ? sum / n : g.Center(ci, cj, ck) + new Vec3(g.Size, g.Size, g.Size) * 0.5);
            cubes[(ci, cj, ck)] = id;
            return id;
        }
        void Quad(bool forward, (int, int, int) c0, (int, int, int) c1, (int, int, int) c2, (int, int, int) c3)
        {
            int a = Vertex(c0.Item1, c0.Item2, c0.Item3), b = Vertex(c1.Item1, c1.Item2, c1.Item3),
                c = Vertex(c2.Item1, c2.Item2, c2.Item3), d = Vertex(c3.Item1, c3.Item2, c3.Item3);
            if (!forward) (b, d) = (d, b);
            mesh.AddTriangle(a, b, c);
            mesh.AddTriangle(a, c, d);
        }

        for (int k = -1; k < g.NZ; k++)
            for (int j = -1; j < g.NY; j++)
                for (int i = -1; i < g.NX; i++)
                {
                    bool here = F(i, j, k) > 0;
                    // Edges to the +x, +y and +z neighbours; the four cubes round each, counter-clockwise seen from +axis.
                    if (j >= 0 && k >= 0 && here != F(i + 1, j, k) > 0)
                        Quad(here, (i, j - 1, k - 1), (i, j, k - 1), (i, j, k), (i, j - 1, k));
                    if (i >= 0 && k >= 0 && here != F(i, j + 1, k) > 0)
                        Quad(here, (i - 1, j, k - 1), (i - 1, j, k), (i, j, k), (i, j, k - 1));
                    if (i >= 0 && j >= 0 && here != F(i, j, k + 1) > 0)
                        Quad(here, (i - 1, j - 1, k), (i, j - 1, k), (i, j, k), (i - 1, j, k));
                }
        return mesh;
    }
}
