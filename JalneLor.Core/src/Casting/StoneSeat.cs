namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Signature de pierre : grain percé à l'outil (cône), le diamant est posé
/// sur la surface perforée et tenu par des griffes. La pierre est insérée
/// à la fin.
/// </summary>
public sealed class StoneSeat : PlacedFeature
{
    private double _diameter = 1.5, _depth = 0.2, _hole = 0.5, _prongDia = 0.5, _prongHeight = 1.0,
                   _prongAngle = 45, _clearance = 0.03;
    private int _prongs = 4;
    private bool _through = true;

    /// <summary>diamètre de la pierre, mm (couronne + pavillon, sans les janets)</summary>
    public double Diameter { get => _diameter;
        // Rescaling runs only when Set reports a change and the previous diameter is positive, so
        // the ratio never divides by zero.
        set { var prev = _diameter; if (!Set(ref _diameter, Math.Clamp(value, 0.5, 20.0)) || prev <= 0) return;
              // les griffes, la couronne et la pénétration gardent leurs
              // proportions quand on agrandit la signature
              double k = _diameter / prev;
              ProngDiameter = Math.Round(ProngDiameter * k, 2);
              ProngHeight = Math.Round(ProngHeight * k, 2);
              // A zero or negative seat depth (flush or raised stone) is left unchanged.
              if (SeatDepth > 0) SeatDepth = Math.Round(SeatDepth * k, 2); } }

    /// <summary>pénétration dans le deck, mm — négative = la pierre
    /// affleure au-dessus de la surface</summary>
    public double SeatDepth { get => _depth; set => Set(ref _depth, Math.Clamp(value, -2.0, 10.0)); }

    /// <summary>diamètre de forage du grain = HoleRatio × Diameter</summary>
    public double HoleRatio { get => _hole; set => Set(ref _hole, Math.Clamp(value, 0.1, 0.95)); }

    /// <summary>le grain est percé de part en part (logement sans fond)</summary>
    public bool ThroughHole { get => _through; set => Set(ref _through, value); }

    private SettingStyle _style;
    public SettingStyle Style { get => _style; set => Set(ref _style, value); }
    public int ProngCount { get => _prongs; set => Set(ref _prongs, Math.Clamp(value, 0, 12)); }
    public double ProngDiameter { get => _prongDia; set => Set(ref _prongDia, Math.Clamp(value, 0.15, 5.0)); }
    public double ProngHeight { get => _prongHeight; set => Set(ref _prongHeight, Math.Clamp(value, 0.05, 15.0)); }
    public double ProngAngle { get => _prongAngle; set => Set(ref _prongAngle, value); }

    /// <summary>jeu pierre/logement, mm</summary>
    public double Clearance { get => _clearance; set => Set(ref _clearance, Math.Clamp(value, 0, 0.5)); }

    public Frame Frame => new(Position, Normal, 0);

    private string _gemColor = Gems.Default;
    public string GemColor { get => _gemColor; set => Set(ref _gemColor, value); }

    /// <summary>cote z de la surface du deck / du grain</summary>
    public double GirdleZ => -SeatDepth;
    /// <summary>
    /// These are fixed proportions of the stone diameter. A 1.5 mm stone gets a 0.645 mm pavilion
    /// and a 0.24 mm crown.
    /// </summary>
    public double PavilionDepth => Diameter * 0.43;
    public double CrownHeight => Diameter * 0.16;

    public List<(double X, double Y)> ProngPositions()
    {
        var list = new List<(double, double)>();
        // SansGriffe yields no prongs whatever ProngCount is. A count of 0 also yields an empty
        // list, without dividing.
        if (Style == SettingStyle.SansGriffe) return list;
        // Prong centres sit a quarter of a prong diameter beyond the girdle, so each prong
        // overlaps the stone edge. For example, 0.75 + 0.125 = 0.875 mm.
        double r = Diameter / 2 + ProngDiameter * 0.25;
        for (int i = 0; i < ProngCount; i++)
        {
            // Angles are evenly spaced starting at ProngAngle degrees. Four prongs at 45 land at
            // 45, 135, 225 and 315.
            double a = (ProngAngle + 360.0 * i / ProngCount) * Math.PI / 180;
            list.Add((r * Math.Cos(a), r * Math.Sin(a)));
        }
        return list;
    }

    /// <summary>les griffes se créent proportionnées à la pierre</summary>
    public void ApplyStylePreset(SettingStyle style)
    {
        // Styles other than Grains and FilBlanc change only Style.
        Style = style;
        if (style == SettingStyle.Grains)
        {
            ProngCount = 4;
            // The floors matter below 1 mm. For example, a 0.8 mm stone gets 0.30 instead of 0.24.
            ProngDiameter = Math.Round(Math.Max(0.30, Diameter * 0.30), 2);
            ProngHeight = Math.Round(Math.Max(0.20, Diameter * 0.20), 2);
            SeatDepth = Math.Round(Diameter * 0.16, 2);
        }
        else if (style == SettingStyle.FilBlanc)
        {
            // FilBlanc keeps the current ProngCount. A seat depth of 0 puts the girdle on the
            // surface.
            ProngDiameter = Math.Round(Math.Max(0.40, Diameter * 0.30), 2);
            ProngHeight = Math.Round(Math.Max(0.60, Diameter * 0.55), 2);
            SeatDepth = 0;
        }
    }
}
