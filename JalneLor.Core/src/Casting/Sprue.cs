namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Pivot de coulée : tige conique posée sur la pièce, qui sert aussi
/// d'ancrage aux branches.
/// </summary>
public sealed class Sprue : PlacedFeature
{
    /// <summary>
    /// With the defaults, the flared entry is 2.5 × 1.4 = 3.5 mm across.
    /// </summary>
    private double _diameter = 2.5, _length = 7.0, _flare = 1.4;
    private string _reason = "";

    /// <summary>direction fixe de la tige</summary>
    public bool FixedDirection { get; set; }

    /// <summary>diamètre de la tige, mm</summary>
    public double Diameter { get => _diameter; set => Set(ref _diameter, Math.Clamp(value, 0.5, 10.0)); }

    /// <summary>longueur de la tige, mm</summary>
    public double Length { get => _length; set => Set(ref _length, Math.Clamp(value, 1.0, 60.0)); }

    /// <summary>facteur conique 1–2.5</summary>
    public double Flare { get => _flare; set => Set(ref _flare, Math.Clamp(value, 1.0, 2.5)); }

    /// <summary>cause de la pose</summary>
    public string Reason { get => _reason; set => Set(ref _reason, value); }

    /// <summary>
    /// The stem is rotationally symmetric, so the rotation is 0.
    /// </summary>
    public Frame Frame => new(Position, Normal, 0);

    /// <summary>pointe de la tige</summary>
    public Vec3 Tip => Position + Normal * Length;
}
