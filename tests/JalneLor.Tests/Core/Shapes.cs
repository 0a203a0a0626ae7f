using JalneLor.Core.Geometry;

namespace JalneLor.Tests.Core;

/// <summary>Small closed models built in code for the tests.</summary>
public static class Shapes
{
    /// <summary>An axis box, outward wound, 8 shared vertices and 12 triangles.</summary>
    public static Mesh Box(Vec3 min, Vec3 max)
    {
        var m = new Mesh();
        for (int i = 0; i < 8; i++)
            m.AddVertex(new Vec3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var f in faces) { m.AddTriangle(f[0], f[1], f[2]); m.AddTriangle(f[0], f[2], f[3]); }
        return m;
    }

    public static Mesh Cube(double size = 10) => Box(Vec3.Zero, new Vec3(size, size, size));

    /// <summary>The same triangles with no shared vertex, as an STL gives them.</summary>
    public static Mesh Soup(Mesh m)
    {
        var s = new Mesh();
        for (int t = 0; t < m.TriangleCount; t++) { var (a, b, c) = m.Triangle(t); s.AddTriangle(a, b, c); }
        return s;
    }

    /// <summary>Two 6 mm cubes joined by a 1 mm square bar 4 mm long, along x, fused into one shell.</summary>
    public static Mesh Dumbbell() => MeshUnion.Union(new[]
    {
        Box(new Vec3(0, 0, 0), new Vec3(6, 6, 6)),
        Box(new Vec3(5.5, 2.5, 2.5), new Vec3(10.5, 3.5, 3.5)),
        Box(new Vec3(10, 0, 0), new Vec3(16, 6, 6)),
    });
}
