namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Perçage (vis, axe) : trou cylindrique de diamètre constant, de
/// profondeur Depth sous le point d'entrée ou traversant.
/// </summary>
public sealed class DrillHole : PlacedFeature
{
    private double _diameter = 1.0, _depth = 2.0;
    private bool _through = true;
    private bool _sleeve;
    private string _axis = "";

    /// <summary>diamètre extérieur (palier simple), mm</summary>
    public double Diameter { get => _diameter; set => Set(ref _diameter, Math.Clamp(value, 0.2, 10.0)); }

    /// <summary>profondeur sous le point d'entrée, mm</summary>
    public double Depth { get => _depth; set => Set(ref _depth, Math.Clamp(value, 0.1, 80.0)); }

    /// <summary>
    /// For sleeve holes, Through is part of the protection key. It also decides whether Hollower
    /// builds a surface probe.
    /// </summary>
    public bool Through { get => _through; set => Set(ref _through, value); }

    /// <summary>perçage à douille : l'évidage garde de la matière autour
    /// du trou, jusqu'à sa profondeur sondée.</summary>
    public bool Sleeve { get => _sleeve; set => Set(ref _sleeve, value); }

    public string Axis { get => _axis; set => Set(ref _axis, value); }

    /// <summary>
    /// A round hole needs no angular orientation, so the rotation is 0.
    /// </summary>
    public Frame Frame => new(Position, Normal, 0);
}
