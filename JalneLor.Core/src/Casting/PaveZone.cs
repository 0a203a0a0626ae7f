namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Zone de pavé : disque de pierres serrées + grain par intervalle. Axe = normale.
/// </summary>
public sealed class PaveZone : PlacedFeature
{
    private double _radius = 2.5, _stone = 1.2, _gap = 0.2, _grainDia = 0.4, _grainHeight = 0.30,
                   _depth = 0.20, _rotation;

    /// <summary>
    /// Out-of-range values are stored at the nearest bound rather than rejected.
    /// </summary>
    public double Radius { get => _radius; set => Set(ref _radius, Math.Clamp(value, 0.5, 40.0)); }
    public double StoneDiameter { get => _stone; set => Set(ref _stone, Math.Clamp(value, 0.5, 10.0)); }
    public double Gap { get => _gap; set => Set(ref _gap, Math.Clamp(value, 0.05, 5.0)); }
    public double GrainDiameter { get => _grainDia; set => Set(ref _grainDia, Math.Clamp(value, 0.15, 3.0)); }
    public double GrainHeight { get => _grainHeight; set => Set(ref _grainHeight, Math.Clamp(value, 0.05, 3.0)); }

    /// <summary>
    /// pénétration des pierres dans le deck, mm — négative = les pierres
    /// affleurent au-dessus de la surface
    /// </summary>
    public double SeatDepth { get => _depth; set => Set(ref _depth, Math.Clamp(value, -1.0, 5.0)); }
    public double Rotation { get => _rotation; set => Set(ref _rotation, value); }

    /// <summary>
    /// Rotation is in degrees and is converted to radians for the frame.
    /// </summary>
    public Frame Frame => new(Position, Normal, Rotation * Math.PI / 180);

    private string _gemColor = Gems.Default;
    public string GemColor { get => _gemColor; set => Set(ref _gemColor, value); }
}
