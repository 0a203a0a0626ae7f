using System;
using System.Collections.Generic;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>Ventilation cell = frustum (truncated pyramid) over a planar polygon in a local frame; Rise lifts the top of the cell.</summary>
public sealed record VentCell(VentPatch Owner, Frame Frame, List<(double x, double y)> Polygon, double Wall, double Bottom, bool ReachesCavity, bool Partial, double BottomScale = 1.0, double Rise = 0.0)
{
    /// <summary>Scale factor at height z (1.0 at the outer surface, BottomScale at the bottom limit).</summary>
    public double ScaleAt(double z) => 1.0 + (1.0 - BottomScale) * z / Bottom;

    /// <summary>Extraction volume: tapered from the bottom limit, narrowing by BottomScale, up to slightly above the outer surface (at least 0.4, or Rise + 0.2).</summary>
    public ConvexSolid Tool()
    {
        // The cut always reaches at least 0.4 past the outer surface, and stays 0.2 above the
        // lifted top once Rise passes 0.2.
        double a = Math.Max(0.4, Rise + 0.2);
        // The top scale follows the same taper past 1: BottomScale 0.8, Bottom 2, a 0.4 gives
        // 1.04. A zero Bottom makes ScaleAt divide by zero.
        return ConvexSolid.Frustum(Frame, Polygon, -Bottom, BottomScale, a, ScaleAt(a));
    }

    /// <summary>Occupied volume: the same taper, from the wall depth up to <paramref name="above"/> plus Rise over the outer surface.</summary>
    public ConvexSolid Shape(double above = 0.05) => ConvexSolid.Frustum(Frame, Polygon, -Wall, ScaleAt(-Wall), above + Rise, ScaleAt(above + Rise));
}
