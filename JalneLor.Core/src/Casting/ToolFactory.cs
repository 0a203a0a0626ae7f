/*
 * Builds the convex cutter solids that carve stone seats, prong rods, drill holes and sprues,
 * measuring the part through a SurfaceProbe ray caster. Stone and Drill take their depths from
 * rays cast along the feature frame's normal, and a ray hit counts as an exit from material when
 * its normal points along the ray. DrillOpensVoid and VoidDepth use the probe's inner-surface and
 * enclosure tests to tell whether such an exit reaches an inner cavity or open air.
 * DisjointBatches groups finished tools so that no two tools in a batch touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>Builds the cutter solids for stone seats, drill holes and sprues from the placed features.</summary>
public static class ToolFactory
{
    /// <summary>Pavilion half-angle of the seat cone, 41° in radians.</summary>
    const double PavilionAngle = 0.715584993317675;

    /// <summary>
    /// The seat cutter, the hole below it (null when no hole is cut) and one rod per prong.
    /// </summary>
    public record StoneTools(ConvexSolid Seat, ConvexSolid Hole, List<ConvexSolid> Prongs);

    public static StoneTools Stone(StoneSeat s, SurfaceProbe probe) =>
        Stone(s.Frame, s.Diameter, s.SeatDepth, s.Clearance, s.HoleRatio, s.ThroughHole, s.ProngPositions(), s.ProngDiameter, s.ProngHeight, probe);

    public static StoneTools Stone(Frame f, double diameter, double seatDepth, double clearance, double holeRatio, bool through,
        IReadOnlyList<(double, double)> prongs, double prongDia, double prongHeight, SurfaceProbe probe)
    {
        var outer = diameter / 2 + clearance;
        // The hole radius is never below 0.15, however small the stone or the ratio.
        var hole = Math.Max(0.15, diameter / 2 * holeRatio);
        var seatTop = -seatDepth;
        var girdle = seatTop - diameter * 0.03;
        // The pavilion cone narrows from the girdle down to the hole radius. For example, diameter
        // 2, clearance 0.05, holeRatio 0.5 and seatDepth 0.3 give outer 1.05, hole 0.5, girdle
        // -0.36 and culet -0.36 - 0.55·tan 41° ≈ -0.84.
        var culet = girdle - (outer - hole) * Math.Tan(PavilionAngle);
        // The cutter rises at least 1.2 above the frame plane so it clears the surface above the
        // stone.
        var top = Math.Max(1.2, prongHeight + 0.6);
        var seat = ConvexSolid.Lathe(f, new[] { (hole, culet), (outer, girdle), (outer, top) }, 40);

        var bottom = culet - diameter * 0.15;
        if (through && probe != null)
        {
            // Starting just above the culet, the first hit whose normal points down the ray is
            // where the material is left.
            var start = f.ToWorld(0, 0, culet + 0.01);
            foreach (var hit in probe.RayAll(start, -f.N, 60))
            {
                if (Vec3.Dot(hit.Normal, -f.N) > 0)
                {
                    // The exit lies at culet + 0.01 - T; the hole is cut 0.4 past it.
                    bottom = culet - 0.01 - hit.T - 0.4;
                    break;
                }
            }
        }
        // The hole is slightly narrower than the seat's bottom and reaches 0.037 above the culet
        // so the two solids overlap.
        var holeTool = bottom < culet ? ConvexSolid.Cylinder(f, hole * 0.97, bottom, culet + 0.037, 28) : null;

        var prongTools = new List<ConvexSolid>();
        foreach (var (px, py) in prongs)
        {
            var surface = 0.0;
            if (probe != null)
            {
                // The local surface height at the prong foot is measured along the frame normal,
                // within a distance of 4. Without a hit it stays at the frame plane.
                var projected = probe.ProjectAlong(f.ToWorld(px, py, 0), f.N, 4);
                if (projected.HasValue)
                    surface = Vec3.Dot(projected.Value.Item1 - f.Origin, f.N);
            }
            // The rod spans from 0.6 below the lower of the surface and the seat top to
            // prongHeight above the higher of the surface and the frame plane.
            var from = Math.Min(surface, seatTop) - 0.6;
            var to = Math.Max(surface, 0) + prongHeight;
            var axis = new Frame(f.ToWorld(px, py, 0), f.N, 0);
            prongTools.Add(ConvexSolid.RoundedRod(axis, prongDia / 2, from, to, 20, 5));
        }
        return new StoneTools(seat, holeTool, prongTools);
    }

    /// <summary>Depth of a drill hole; a through hole runs to the farthest exterior exit found across its rim.</summary>
    public static double DrillDepth(DrillHole h, SurfaceProbe probe)
    {
        if (!h.Through || probe == null)
            return h.Depth;
        var f = h.Frame;
        var radius = h.Diameter / 2;
        var lift = Math.Max(1, h.Diameter);

        // Gives the depth below the frame plane of the first exterior exit face under (x, y),
        // casting from lift above the plane so that the entry is included.
        double? Exit(double x, double y)
        {
            foreach (var hit in probe.RayAll(f.ToWorld(x, y, lift), -f.N, 200))
                if (probe.IsExterior(hit.Triangle) && Vec3.Dot(hit.Normal, -f.N) > 0)
                    return hit.T - lift;
            return null;
        }

        // When the centre ray finds no exit below the plane, the nominal depth is used.
        if (Exit(0, 0) is not double depth || depth <= 0)
            return h.Depth;
        // Rim exits are kept only if deeper than the current depth and within reach. With a centre
        // depth of 3 and a diameter of 1, reach is 5, so a rim exit at 3.4 is taken and one at 6,
        // which passes through other material, is ignored.
        var reach = depth + Math.Max(1, h.Diameter * 2);
        for (var n = 0; n < 12; n++)
        {
            var angle = 2 * Math.PI * n / 12;
            if (Exit(radius * 0.98 * Math.Cos(angle), radius * 0.98 * Math.Sin(angle)) is double rim && rim > depth && rim <= reach)
                depth = rim;
        }
        return depth + 0.3;
    }

    /// <summary>Whether the drill breaks into an inner surface or an enclosed pocket of the exterior.</summary>
    public static bool DrillOpensVoid(DrillHole h, SurfaceProbe probe)
    {
        var f = h.Frame;
        var lift = Math.Max(1, h.Diameter);
        var depth = DrillDepth(h, probe);
        foreach (var hit in probe.RayAll(f.ToWorld(0, 0, lift), -f.N, lift + depth))
        {
            // Hits above the lifted start, less a 0.05 tolerance, lie outside the drilled span.
            if (hit.T < lift - 0.05)
                continue;
            if (probe.IsInner(hit.Triangle))
                return true;
            // An exterior exit counts as a void only when the probe rates it at least 0.65
            // enclosed.
            if (probe.IsExterior(hit.Triangle) && Vec3.Dot(hit.Normal, -f.N) > 0 && probe.Enclosure(hit.Point, hit.Normal) >= 0.65)
                return true;
        }
        return false;
    }

    public static ConvexSolid Drill(DrillHole h, SurfaceProbe probe) =>
        ConvexSolid.Cylinder(h.Frame, h.Diameter / 2, -DrillDepth(h, probe), Math.Max(0.6, h.Diameter), 32);

    /// <summary>Depth below the surface point at which the ray leaves the material into a void, or null where it
    /// leaves into open air.</summary>
    public static double? VoidDepth(Vec3 p, Vec3 n, SurfaceProbe probe)
    {
        var nesting = 0;
        var entered = false;
        var last = double.NegativeInfinity;
        var lastFacing = false;
        // The ray starts one unit above p, so T - 1 is the depth below p.
        foreach (var hit in probe.RayAll(p + n * 1, -n, 61))
        {
            // A hit whose normal faces back toward the ray's start enters material; nesting counts
            // how many shells are currently open.
            var facing = Vec3.Dot(hit.Normal, -n) < 0;
            // Coincident crossings of the same orientation count once.
            if (hit.T - last < 1e-7 && facing == lastFacing)
                continue;
            last = hit.T;
            lastFacing = facing;
            if (facing)
            {
                nesting++;
                entered = true;
            }
            else if (entered && --nesting <= 0)
            {
                // Only when the outermost shell is left is the exit classified: an inner surface,
                // or an exterior exit enclosed at least 0.65, is a void. Anything else is open
                // air.
                var opens = probe.IsInner(hit.Triangle) || probe.IsExterior(hit.Triangle) && probe.Enclosure(hit.Point, hit.Normal) >= 0.65;
                return opens ? Math.Max(0, hit.T - 1) : null;
            }
        }
        return null;
    }

    public static (ConvexSolid Sprue, ConvexSolid? Bezel) SprueTools(Sprue s)
    {
        var f = s.Frame;
        var radius = s.Diameter / 2;
        // The bar starts up to 0.6 below the frame plane, never deeper than its own radius.
        var bar = ConvexSolid.Cylinder(f, radius, -Math.Min(0.6, radius), s.Length, 32);
        // Above a flare of 1.01, a collar at radius·Flare rises to just under the plane and then
        // tapers back to the bar radius by min(Length, 1.3·radius).
        var flare = s.Flare > 1.01
            ? ConvexSolid.Lathe(f, new[]
            {
                (radius * s.Flare, -Math.Min(0.6, radius)),
                (radius * s.Flare, -0.05),
                (radius * 1.001, Math.Min(s.Length, radius * 1.3)),
            }, 32)
            : null;
        return (bar, flare);
    }

    /// <summary>Groups tools into batches whose members are pairwise separated.</summary>
    public static List<List<ConvexSolid>> DisjointBatches(IEnumerable<ConvexSolid> tools)
    {
        var batches = new List<List<ConvexSolid>>();
        foreach (var t in tools)
        {
            // First fit: each tool joins the earliest batch whose every member is separated from
            // it by 0.001. The result depends on input order.
            var batch = batches.FirstOrDefault(b => b.All(o => ConvexSolid.Separated(o, t, 0.001)));
            if (batch == null)
            {
                batch = new List<ConvexSolid>();
                batches.Add(batch);
            }
            batch.Add(t);
        }
        return batches;
    }
}
