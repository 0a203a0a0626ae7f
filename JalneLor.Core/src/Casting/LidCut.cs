using System;
using System.Collections.Generic;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// The cap a group shares: its owner, the group, the owner's frame and the cut's measures.
/// </summary>
public sealed record LidCut
{
    public LidCut(VentPatch Owner, IReadOnlyList<VentPatch> Group, Frame Frame,
        double Radius, double Depth, double Plate, double Rim, bool RimLimited)
    {
        this.Owner = Owner;
        this.Group = Group;
        this.Frame = Frame;
        this.Radius = Radius;
        this.Depth = Depth;
        this.Plate = Plate;
        this.Rim = Rim;
        this.RimLimited = RimLimited;
    }

    public VentPatch Owner { get; init; }

    /// <summary>The patches sharing the cap, owner included.</summary>
    public IReadOnlyList<VentPatch> Group { get; init; }

    public Frame Frame { get; init; }
    public double Radius { get; init; }
    public double Depth { get; init; }
    public double Plate { get; init; }
    public double Rim { get; init; }
    public bool RimLimited { get; init; }

    /// <summary>
    /// The lid sits away from the owner's flank, as the owner says.
    /// </summary>
    public bool Elsewhere => Owner.LidElsewhere;

    /// <summary>The bent shaft, when the flank runs along the lobe rather than across it.</summary>
    public LidTube Tube { get; init; }

    /// <summary>
    /// The volume struck out of a cast: the tube's own solid when there is one, otherwise a
    /// cylinder of <see cref="Radius"/> about the frame from its origin up to <paramref name="height"/>.
    /// </summary>
    public ConvexSolid Tool(double height) =>
        Tube?.Tool() ?? ConvexSolid.Cylinder(Frame, Radius, 0, height, 64);

    public void Deconstruct(out VentPatch Owner, out IReadOnlyList<VentPatch> Group, out Frame Frame,
        out double Radius, out double Depth, out double Plate, out double Rim, out bool RimLimited)
    {
        Owner = this.Owner;
        Group = this.Group;
        Frame = this.Frame;
        Radius = this.Radius;
        Depth = this.Depth;
        Plate = this.Plate;
        Rim = this.Rim;
        RimLimited = this.RimLimited;
    }
}

/// <summary>
/// A flank along the lobe rather than across it: a section swept about <see cref="Axis"/>,
/// either round the whole turn or over the arc from <see cref="From"/> through <see cref="Span"/>.
/// </summary>
public sealed record LidTube(
    Frame Axis, double Radius, double HalfLength, double From, double Span)
{
    const int Segments = 128;

    /// <summary>
    /// The section as (radius, station along the axis) pairs. Null is a plain cylinder of
    /// <see cref="Radius"/> between -<see cref="HalfLength"/> and +<see cref="HalfLength"/>.
    /// </summary>
    public IReadOnlyList<(double Side, double Height)> Profile { get; init; }

    /// <summary>
    /// How far either side of the cut's centreline the size of a passage is measured.
    /// Zero measures from the centreline.
    /// </summary>
    public double FlankBand { get; init; }

    /// <summary>
    /// The arc covers the whole turn, so no angular wedge bounds the cut.
    /// </summary>
    public bool FullTurn => Span >= Math.Tau - 1e-9;

    /// <summary>
    /// The solid the flank is struck out by: the section swept about the axis, over a full ring
    /// or as a fan from the axis across the arc.
    /// </summary>
    public ConvexSolid Tool()
    {
        var ring = new List<(double Side, double Height)>();
        if (FullTurn)
            for (var k = 0; k < Segments; k++)
            {
                var a = Math.Tau * k / Segments;
                ring.Add((Math.Cos(a), Math.Sin(a)));
            }
        else
        {
            // The fan starts on the axis itself, so the swept section is a pie slice rather than a
            // bare arc.
            ring.Add((0, 0));
            // Gives at least 8 steps, otherwise about one per 1/128 of a turn. Span = π/2 gives 32
            // steps, and a very narrow arc still gets 8.
            var n = Math.Max(8, (int)Math.Ceiling(Segments * Span / Math.Tau));
            for (var k = 0; k <= n; k++)
            {
                var a = From + Span * k / n;
                ring.Add((Math.Cos(a), Math.Sin(a)));
            }
        }
        return ConvexSolid.Stack(Axis, ring,
            Profile ?? new[] { (Radius, -HalfLength), (Radius, +HalfLength) });
    }

    /// <summary>
    /// Signed distance of a point from the cut, negative inside: radius from the axis against the
    /// section, and, on a partial arc, the two planes that bound it. It agrees with
    /// <see cref="Tool"/> about what a cut is.
    /// </summary>
    public double SignedDistance(Geometry.Vec3 p)
    {
        var (x, y, z) = Axis.ToLocal(p);
        var d = Math.Sqrt(x * x + y * y);

        // A section: its own polygon along the axis, the circle where it has none.
        var u = Profile is { Count: > 1 }
            ? Math.Max(Profile[0].Height - z, z - Profile[^1].Height)
            : Math.Max(d - Radius, Math.Abs(z) - HalfLength);
        if (Profile is { Count: > 1 })
            for (var k = 0; k + 1 < Profile.Count; k++)
            {
                var dx = Profile[k + 1].Side - Profile[k].Side;
                var dz = Profile[k + 1].Height - Profile[k].Height;
                var len = Math.Sqrt(dx * dx + dz * dz);
                // Zero-length edges have no normal to measure against and are skipped, so repeated
                // profile points do no harm.
                if (!(len < 1e-12))
                    u = Math.Max(u, (dz * (d - Profile[k].Side) - dx * (z - Profile[k].Height)) / len);
            }

        // A full turn has no angle cut; a shorter arc is bounded by the planes at its two ends.
        if (FullTurn) return u;
        // The first term is positive at angles before From, the second at angles past From + Span.
        // For example, From = 0 and Span = π/2 leave both terms negative only in the quadrant
        // where x and y are both positive.
        var wedge = Math.Max(
            x * Math.Sin(From) - y * Math.Cos(From),
            y * Math.Cos(From + Span) - x * Math.Sin(From + Span));
        return Math.Max(u, wedge);
    }
}
