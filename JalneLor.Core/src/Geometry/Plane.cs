namespace JalneLor.Core.Geometry;

/// <summary>Oriented plane: the points p with N·p = D; <see cref="Distance"/> is positive on the N side.</summary>
public readonly record struct Plane(Vec3 N, double D)
{
    public static Plane FromPointNormal(Vec3 p, Vec3 n)
    {
        n = n.Normalized();
        return new Plane(n, Vec3.Dot(n, p));
    }

    public double Distance(Vec3 p) => Vec3.Dot(N, p) - D;

    public Plane Flipped => new(-N, -D);
}
