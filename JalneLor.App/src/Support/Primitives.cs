using JalneLor.Core.Geometry;

namespace JalneLor.App;

/// <summary>Closed meshes built in code: the demonstration ring of a new tab and the handles of the scene.</summary>
public static class Primitives
{
    /// <summary>A band ring of 17 mm inner diameter, 1.8 mm thick and 4 mm wide, its finger axis along Y.</summary>
    public static Mesh DemoRing()
    {
        var ring = Torus(9.4, 0.9, 144, 24, 1, 1);
        // The round tube is widened along the finger into a flat band, then turned so the finger runs along Y.
        ring.Transform(p => new Vec3(p.X, p.Z * 2.2, p.Y));
        return ring;
    }

    /// <summary>A UV sphere, outward wound.</summary>
    public static Mesh Sphere(Vec3 center, double radius, int slices, int stacks)
    {
        var m = new Mesh();
        int top = m.AddVertex(center + Vec3.UnitZ * radius);
        for (int i = 1; i < stacks; i++)
        {
            double phi = Math.PI * i / stacks;
            for (int j = 0; j < slices; j++)
            {
                double th = 2 * Math.PI * j / slices;
                m.AddVertex(center + new Vec3(Math.Sin(phi) * Math.Cos(th), Math.Sin(phi) * Math.Sin(th), Math.Cos(phi)) * radius);
            }
        }
        int bottom = m.AddVertex(center - Vec3.UnitZ * radius);
        int V(int ring, int j) => 1 + ring * slices + (j % slices);
        for (int j = 0; j < slices; j++)
        {
            m.AddTriangle(top, V(0, j), V(0, j + 1));
            for (int i = 0; i < stacks - 2; i++)
            {
                m.AddTriangle(V(i, j), V(i + 1, j), V(i + 1, j + 1));
                m.AddTriangle(V(i, j), V(i + 1, j + 1), V(i, j + 1));
            }
            m.AddTriangle(bottom, V(stacks - 2, j + 1), V(stacks - 2, j));
        }
        return m;
    }

    /// <summary>A torus about Z: tube centre at <paramref name="major"/>, tube radius <paramref name="minor"/>, stretched by (sx, sy) in its plane.</summary>
    public static Mesh Torus(double major, double minor, int segments, int sides, double sx, double sy)
    {
        var m = new Mesh();
        for (int i = 0; i < segments; i++)
        {
            double u = 2 * Math.PI * i / segments;
            for (int j = 0; j < sides; j++)
            {
                double v = 2 * Math.PI * j / sides;
                double r = major + minor * Math.Cos(v);
                m.AddVertex(new Vec3(r * Math.Cos(u) * sx, r * Math.Sin(u) * sy, minor * Math.Sin(v)));
            }
        }
        int V(int i, int j) => (i % segments) * sides + (j % sides);
        for (int i = 0; i < segments; i++)
            for (int j = 0; j < sides; j++)
            {
                m.AddTriangle(V(i, j), V(i + 1, j), V(i + 1, j + 1));
                m.AddTriangle(V(i, j), V(i + 1, j + 1), V(i, j + 1));
            }
        return m;
    }
}
