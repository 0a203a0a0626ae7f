/*
 * Axis-aligned box that starts empty (Min at +infinity, Max at −infinity) and grows through
 * Include. Empty boxes report zero size, are returned unchanged by Inflate and are skipped when
 * merged into another box.
 */
using System;

namespace JalneLor.Core.Geometry;

/// <summary>Axis-aligned box; a mutable struct, so <c>var b = Bounds.Empty; b.Include(p);</c> grows a copy.</summary>
public struct Bounds
{
    public Vec3 Min, Max;

    public Bounds(Vec3 min, Vec3 max) { Min = min; Max = max; }

    /// <summary>
    /// Because Min starts above Max, the first Include of a point sets both corners to that point.
    /// </summary>
    public static Bounds Empty => new(
        new Vec3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Vec3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    /// <summary>
    /// A single included point is not empty, since Min equals Max there. Any axis with Min above
    /// Max makes the box empty.
    /// </summary>
    public readonly bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;
    public readonly Vec3 Size => IsEmpty ? Vec3.Zero : Max - Min;
    public readonly Vec3 Center => (Min + Max) * 0.5;

    public void Include(Vec3 p) { Min = Vec3.Min(Min, p); Max = Vec3.Max(Max, p); }
    public void Include(Bounds b) { if (!b.IsEmpty) { Min = Vec3.Min(Min, b.Min); Max = Vec3.Max(Max, b.Max); } }

    public readonly Bounds Inflate(double d) => IsEmpty ? this : new(Min - new Vec3(d, d, d), Max + new Vec3(d, d, d));

    /// <summary>Boxes that only touch intersect.</summary>
    public readonly bool Intersects(in Bounds o) =>
        Min.X <= o.Max.X && o.Min.X <= Max.X && Min.Y <= o.Max.Y && o.Min.Y <= Max.Y && Min.Z <= o.Max.Z && o.Min.Z <= Max.Z;

    public readonly bool Contains(Vec3 p) =>
        p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
}
