using System.Runtime;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>Controls whether the inside of the part is hollowed out for lower material cost.</summary>
public sealed class HollowSettings : Observable
{
    private double _wall = 0.8;
    private double _voxel = 0.06;
    private double _minCavity = 2;
    /// <summary>
    /// Hollowing is off until it is enabled.
    /// </summary>
    private bool _enabled;

    /// <summary>Minimum wall thickness kept between the cavity and the exterior.</summary>
    public double WallThickness
    {
        get => _wall;
        // Out-of-range values are clamped rather than rejected, so the stored value can differ
        // from the one assigned.
        set => Set(ref _wall, Math.Clamp(value, 0.2, 5));
    }

    /// <summary>Voxel size for the flood precision (finer is slower and more exact).</summary>
    public double VoxelSize
    {
        get => _voxel;
        // For example, 0.01 is stored as 0.02 and 1 as 0.5.
        set => Set(ref _voxel, Math.Clamp(value, 0.02, 0.5));
    }

    /// <summary>Cavities smaller than this volume are sealed rather than hollowed.</summary>
    public double MinCavityVolume
    {
        get => _minCavity;
        // Negative volumes are stored as 0.
        set => Set(ref _minCavity, Math.Max(0, value));
    }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);    // explicit opt-in
    }
}
