namespace JalneLor.Core.Geometry;

/// <summary>Similarity: <c>Apply(p) = Translation + Rotation·(Scale·p)</c>. In <c>a * b</c>, b acts first.</summary>
public readonly record struct Pose(Quat Rotation, double Scale, Vec3 Translation)
{
    public static readonly Pose Identity = new(Quat.Identity, 1, Vec3.Zero);

    public Vec3 Apply(Vec3 p) => Translation + Rotation.Rotate(p * Scale);
    public Vec3 ApplyDirection(Vec3 d) => Rotation.Rotate(d);
    /// <summary>A world direction expressed in the local frame.</summary>
    public Vec3 InverseDirection(Vec3 d) => Rotation.Conjugate.Rotate(d);

    public Mesh Transform(Mesh m)
    {
        var c = m.Clone();
        c.Transform(Apply);
        return c;
    }

    public Pose Translated(Vec3 d) => this with { Translation = Translation + d };
    public Pose WithTranslation(Vec3 t) => this with { Translation = t };

    /// <summary>This pose followed by the rotation <paramref name="q"/> about <paramref name="centre"/>.</summary>
    public Pose RotatedAbout(Vec3 centre, Quat q) => new(q * Rotation, Scale, centre + q.Rotate(Translation - centre));

    public Pose Inverted()
    {
        var r = Rotation.Conjugate;
        return new Pose(r, 1 / Scale, -r.Rotate(Translation) / Scale);
    }

    public static Pose operator *(Pose a, Pose b) =>
        new(a.Rotation * b.Rotation, a.Scale * b.Scale, a.Apply(b.Translation));

    /// <summary>The 4×4 matrix in row-vector form (p' = p·M), row by row: what WPF's Matrix3D takes.</summary>
    public double[] RowMatrix()
    {
        var x = Rotation.Rotate(Vec3.UnitX) * Scale;
        var y = Rotation.Rotate(Vec3.UnitY) * Scale;
        var z = Rotation.Rotate(Vec3.UnitZ) * Scale;
        return new[]
        {
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            z.X, z.Y, z.Z, 0,
            Translation.X, Translation.Y, Translation.Z, 1,
        };
    }
}
