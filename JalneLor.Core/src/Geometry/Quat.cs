using System;

namespace JalneLor.Core.Geometry;

/// <summary>Unit quaternion rotation, saved as [w, x, y, z]. In <c>a * b</c>, b acts first.</summary>
public readonly record struct Quat(double W, double X, double Y, double Z)
{
    public static readonly Quat Identity = new(1, 0, 0, 0);

    public Quat Conjugate => new(W, -X, -Y, -Z);

    public Vec3 Rotate(Vec3 v)
    {
        // v' = v + 2w(q×v) + 2 q×(q×v)
        var q = new Vec3(X, Y, Z);
        var t = Vec3.Cross(q, v) * 2;
        return v + t * W + Vec3.Cross(q, t);
    }

    public static Quat operator *(Quat a, Quat b) => new(
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);

    public static Quat FromAxisAngle(Vec3 axis, double radians)
    {
        var a = axis.Normalized() * Math.Sin(radians / 2);
        return new Quat(Math.Cos(radians / 2), a.X, a.Y, a.Z);
    }

    /// <summary>Shortest rotation taking the direction <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static Quat Between(Vec3 from, Vec3 to)
    {
        var f = from.Normalized();
        var t = to.Normalized();
        var d = Vec3.Dot(f, t);
        if (d < -1 + 1e-12) return FromAxisAngle(f.AnyPerpendicular(), Math.PI);
        var c = Vec3.Cross(f, t);
        return Normalize(new Quat(1 + d, c.X, c.Y, c.Z));
    }

    /// <summary>The rotation taking the unit axes X, Y, Z onto <paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>.</summary>
    public static Quat FromAxes(Vec3 x, Vec3 y, Vec3 z)
    {
        // Rotation matrix with columns x, y, z (Shepperd's method).
        double m00 = x.X, m10 = x.Y, m20 = x.Z, m01 = y.X, m11 = y.Y, m21 = y.Z, m02 = z.X, m12 = z.Y, m22 = z.Z;
        var tr = m00 + m11 + m22;
        Quat q;
        if (tr > 0)
        {
            var s = Math.Sqrt(tr + 1) * 2;
            q = new(s / 4, (m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s);
        }
        else if (m00 > m11 && m00 > m22)
        {
            var s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
            q = new((m21 - m12) / s, s / 4, (m01 + m10) / s, (m02 + m20) / s);
        }
        else if (m11 > m22)
        {
            var s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
            q = new((m02 - m20) / s, (m01 + m10) / s, s / 4, (m12 + m21) / s);
        }
        else
        {
            var s = Math.Sqrt(1 + m22 - m00 - m11) * 2;
            q = new((m10 - m01) / s, (m02 + m20) / s, (m12 + m21) / s, s / 4);
        }
        return Normalize(q);
    }

    private static Quat Normalize(Quat q)
    {
        var l = Math.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
        return l > 0 ? new(q.W / l, q.X / l, q.Y / l, q.Z / l) : Identity;
    }
}
