using System;

namespace JalneLor.Core.Geometry;

/// <summary>Orthonormal right-handed frame: U × V = N, about an origin.</summary>
public readonly record struct Frame
{
    public Vec3 Origin { get; }
    public Vec3 U { get; }
    public Vec3 V { get; }
    public Vec3 N { get; }

    /// <summary>Frame of normal <paramref name="normal"/>; U is a fixed function of N, turned by <paramref name="spin"/> radians about N.</summary>
    public Frame(Vec3 origin, Vec3 normal, double spin = 0)
    {
        Origin = origin;
        N = normal.Normalized();
        var u = N.AnyPerpendicular();
        var v = Vec3.Cross(N, u);
        U = u * Math.Cos(spin) + v * Math.Sin(spin);
        V = Vec3.Cross(N, U);
    }

    private Frame(Vec3 origin, Vec3 u, Vec3 v, Vec3 n) { Origin = origin; U = u; V = v; N = n; }

    /// <summary>Frame of normal n whose U is u made orthogonal to n (any perpendicular when u is parallel to n).</summary>
    public static Frame FromAxes(Vec3 origin, Vec3 n, Vec3 u)
    {
        n = n.Normalized();
        var uu = u - n * Vec3.Dot(u, n);
        uu = uu.LengthSquared > 1e-24 ? uu.Normalized() : n.AnyPerpendicular();
        return new Frame(origin, uu, Vec3.Cross(n, uu), n);
    }

    public Vec3 ToWorld(double x, double y, double z) => Origin + U * x + V * y + N * z;

    public (double x, double y, double z) ToLocal(Vec3 p)
    {
        var d = p - Origin;
        return (Vec3.Dot(d, U), Vec3.Dot(d, V), Vec3.Dot(d, N));
    }
}
