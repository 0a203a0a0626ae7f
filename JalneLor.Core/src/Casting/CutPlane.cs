namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Plan de coupe. On peut l'activer/désactiver, le déplacer ou le retourner.
/// </summary>
public sealed class CutPlane : PlacedFeature
{
    private string _reason = "", _axis = "";
    /// <summary>
    /// A new plane is enabled by default.
    /// </summary>
    private bool _enabled = true;
    private double _score;

    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public string Axis { get => _axis; set => Set(ref _axis, value); }

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>
    /// Score is stored without any clamping.
    /// </summary>
    public double Score { get => _score; set => Set(ref _score, value); }

    /// <summary>plan reconstruit depuis la position et la normale</summary>
    public Plane Plane => Plane.FromPointNormal(Position, Normal);
}
