using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// <summary>
/// Un point mal alimenté, MESURÉ : pas une métrique abstraite mais un endroit précis du
/// montage, sa taille réelle, son épaisseur de matière et le chemin qu'il doit prendre.
/// C'est ce qui permet de dire *où* corriger, pas seulement que ça ne va pas.
/// </summary>
public sealed record FeedZone(FeedIssue Kind, Vec3 Point, double Volume, string Where, double Thickness, double Passage, double Distance, double Climb = 0);

public sealed class MetalResult
{
    public required VoxelGrid Grid { get; init; }
    public required bool[] Metal { get; init; }                    // pièce + jets : de la matière à déposer
    /// <summary>Retard relatif d'arrivée du métal depuis les entrées (pas une date absolue en secondes).</summary>
    public required float[] Arrival { get; init; }
    public required double MaxArrival { get; init; }               // le plus tard de ce métal-là
    public required bool[] Unfed { get; init; }                    // mal alimenté
    public required bool[] Shrinkage { get; init; }                // retassure : une cause mécanique précise
    public required bool[] Misrun { get; init; }                   // manque : remplissage insuffisant — autre cause, autre remède
    public Vec3 Down { get; init; } = Vec3.UnitZ;                // le bas du montage : le remède en dépend
    public double PieceVolume { get; init; }                       // part de la pièce
    public double SprueVolume { get; init; }
    public double BranchVolume { get; init; }
    public double UnfedVolume { get; init; }
    public int SprueCount { get; init; }
    public int BranchCount { get; init; }
    public bool Vacuum { get; init; }

    public double LastDistance { get; set; }
    public List<FeedZone> Zones { get; } = new();
    public string LastWhere { get; set; } = "";

    public double LastClimb { get; set; }

    public double TotalVolume => PieceVolume + SprueVolume + BranchVolume;

    /// <summary>
    /// Level 0.5 with MaxArrival 40 gives a threshold of 20. From 0.999 up every voxel counts, so
    /// float rounding at the top cannot drop the last-filled metal.
    /// </summary>
    private float Threshold(double level) => level >= 0.999
        ? float.MaxValue
        : (float)(MaxArrival * Math.Clamp(level, 0, 1));

    public double VolumeAt(double level)
    {
        var t = Threshold(level);
        long count = 0;
        // Each Metal voxel whose arrival is within the threshold adds one VoxelVolume.
        for (var v = 0L; v < Arrival.Length; v++) if (Metal[v] && Arrival[v] <= t) count++;
        return count * Grid.VoxelVolume;
    }

    /// <summary>La matière déposée jusqu'à [level], sans amoindrissement — fond sur fond.</summary>
    public Mesh MetalAt(double level)
    {
        var t = Threshold(level);
        var mask = new bool[Grid.Count];
        // Shrinkage and misrun voxels are left out of the deposited metal.
        for (var v = 0L; v < mask.Length; v++) mask[v] = Metal[v] && Arrival[v] <= t && !Shrinkage[v] && !Misrun[v];
        return SurfaceNets.FromMask(Grid, mask);
    }

    public Mesh ZoneMesh(FeedIssue kind, double level)
    {
        // La mauvaise alimentation s'affiche entière ; ses deux causes, retassure et manque,
        // suivent le niveau de remplissage.
        if (kind == FeedIssue.Unfed) return SurfaceNets.FromMask(Grid, Unfed);
        var t = Threshold(level);
        var source = kind == FeedIssue.Shrinkage ? Shrinkage : Misrun;
        var mask = new bool[Grid.Count];
        // Shrinkage and misrun appear only once the fill level reaches their arrival.
        for (var v = 0L; v < mask.Length; v++) mask[v] = source[v] && Arrival[v] <= t;
        return SurfaceNets.FromMask(Grid, mask);
    }
}
