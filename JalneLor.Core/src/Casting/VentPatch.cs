namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Trous d'event : un patch de motifs en losange repérable sur la surface
/// de l'objet. Il ne s'ajoute pas à la pièce : il est relevé dans
/// l'enveloppe, ses barreaux sont soustraits à la coque, et une grille,
/// soudée sous la voûte intérieure, raidit les ouvertures pendant la
/// coulée.
/// </summary>
public sealed class VentPatch : PlacedFeature
{
    /// <summary>
    /// The defaults give a pitch of 1.2 + 0.45 = 1.65 mm between neighbouring cell centres. All
    /// setters except Rotation clamp silently.
    /// </summary>
    private double _radius = 2.6, _cell = 1.2, _bar = 0.45, _rotation;

    /// <summary>rayon maximum du patch, mm</summary>
    public double Radius
    {
        get => _radius;
        set => Set(ref _radius, Math.Clamp(value, 0.4, 30.0));
    }

    /// <summary>diagonale des losanges, mm</summary>
    public double CellSize
    {
        get => _cell;
        set => Set(ref _cell, Math.Clamp(value, 0.2, 10.0));
    }

    /// <summary>largeur des barreaux, mm</summary>
    public double BarWidth
    {
        get => _bar;
        set => Set(ref _bar, Math.Clamp(value, 0.15, 5.0));
    }

    /// <summary>orientation de la grille autour de la normale, degrés</summary>
    public double Rotation
    {
        get => _rotation;
        set => Set(ref _rotation, value);
    }

    /// <summary>la voûte se prolonge d'un rebord raide, à l'intérieur,
    /// autour du patch : un bouchon adhérent, à casser au burin une fois
    /// la coulée faite</summary>
    public bool Lid
    {
        get => _lid;
        set => Set(ref _lid, value);
    }

    private bool _lid;

    /// <summary>épaisseur du rebord, mm</summary>
    public double LidRim
    {
        get => _lidRim;
        set => Set(ref _lidRim, Math.Clamp(value, 0.1, 10.0));
    }

    private double _lidRim = 1.0;

    /// <summary>le bouchon est un feuillet : il n'occupe pas le volume
    /// entre l'enveloppe et la coque, pour être modelé dans ce creux
    /// (lissage, perles, signature) sans s'y voir soustrait. La grille
    /// de la voûte se prolonge d'un biais autour du patch et soutient
    /// le bouchon jusqu'à ce que le modelage vienne les remplacer.</summary>
    public bool LidElsewhere
    {
        get => _lidElsewhere;
        set => Set(ref _lidElsewhere, value);
    }

    private bool _lidElsewhere;

    /// <summary>
    /// Rotation is stored in degrees and converted to radians here. For example, 90 gives π/2.
    /// </summary>
    public Frame Frame => new(Position, Normal, Rotation * Math.PI / 180);

    /// <summary>
    /// Centres des losanges : grille hexagonale pointe-en-haut limitée au
    /// disque, côtés d'hexagone = cell.
    /// </summary>
    public List<(double X, double Y)> CellCenters()
    {
        var list = new List<(double, double)>();
        double pitch = CellSize + BarWidth;            // distance entre voisins
        double cell = CellSize / Math.Sqrt(3);        // côté d'hexagone
        // A centre within the disc has indices up to 2/√3 of Radius / pitch, the lattice being sheared
        // by half a pitch per row; the two extra rows and columns are a margin. The disc test trims the
        // surplus. With the defaults, ceil(2.6 / 1.65 · 2/√3) + 2 = 4, so 9 × 9 candidates are scanned.
        int n = (int)Math.Ceiling(Radius / pitch * 2.0 / Math.Sqrt(3)) + 2;
        for (int j = -n; j <= n; j++)
            for (int i = -n; i <= n; i++)
            {
                // Each row is shifted by half a pitch and rows are pitch·√3/2 apart, so every
                // neighbour sits exactly one pitch away.
                double x = (i + j * 0.5) * pitch;
                double y = j * pitch * Math.Sqrt(3) / 2;
                // A centre is kept only if it plus half an hexagon side stays within Radius. With
                // CellSize 1.2, the side is about 0.693.
                if (Math.Sqrt(x * x + y * y) + cell * 0.5 <= Radius) list.Add((x, y));
            }
        // The list is never empty. When no cell fits, for example a 0.4 mm radius with a 10 mm
        // cell, one centre at the origin is kept.
        if (list.Count == 0) list.Add((0, 0));
        return list;
    }
}
