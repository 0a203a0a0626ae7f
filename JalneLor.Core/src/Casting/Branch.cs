namespace JalneLor.Core.Casting;

using JalneLor.Core.Geometry;

/// <summary>
/// Branche de coulée : part d'un pivot (Sprue) ou s'embranche sur un
/// repère d'une autre branche (Parent + Along) — le graphe des branches
/// reste acyclique. Le tube suit des points de passage éditables.
/// </summary>
public sealed class Branch : PlacedFeature
{
    private Sprue? _sprue;
    private Branch? _parent;
    private double _along = 4.0, _diameter = 1.5, _flare = 1.3;
    private Vec3[] _waypoints = [];
    private string _reason = "";

    /// <summary>pivot racine, ou null si la branche s'embranche sur Parent</summary>
    public Sprue? Sprue { get => _sprue; set => Set(ref _sprue, value); }

    /// <summary>branche-mère éventuelle</summary>
    public Branch? Parent
    {
        get => _parent;
        set
        {
            // le graphe reste acyclique : pas de parent qui descend de soi-même
            if (value is not { } v || !v.DescendsFrom(this)) Set(ref _parent, value);
        }
    }

    /// <summary>repère sur le pivot ou la branche-mère</summary>
    public double Along { get => _along; set => Set(ref _along, Math.Clamp(value, 0, 200.0)); }

    /// <summary>calibre du tube, mm</summary>
    public double Diameter { get => _diameter; set => Set(ref _diameter, Math.Clamp(value, 0.4, 8.0)); }

    /// <summary>facteur conique à l'entrée</summary>
    public double Flare { get => _flare; set => Set(ref _flare, Math.Clamp(value, 1.0, 2.5)); }

    /// <summary>cause de la pose</summary>
    public string Reason { get => _reason; set => Set(ref _reason, value); }

    /// <summary>
    /// Points de passage du centre de l'outil (éditables, hors début/entrée).
    /// Lecture seule : SetWaypoints et MoveWaypoint remplacent le tableau.
    /// </summary>
    public IReadOnlyList<Vec3> Waypoints => _waypoints;

    /// <summary>remplace le trajet</summary>
    public void SetWaypoints(IEnumerable<Vec3> points) { _waypoints = points.ToArray(); Raise(nameof(Waypoints)); }

    /// <summary>met à jour un point de passage en protégeant le tableau</summary>
    public void MoveWaypoint(int i, Vec3 p)
    {
        // An out-of-range index is ignored silently.
        if (i < 0 || i >= _waypoints.Length) return;
        // Writing to a copy means a list already returned by Waypoints never changes under its
        // reader.
        var next = (Vec3[])_waypoints.Clone();
        next[i] = p;
        _waypoints = next;
        Raise(nameof(Waypoints));
    }

    /// <summary>
    /// Début du trajet : sur l'axe du pivot à la distance Along (bornée à la
    /// longueur de sa tige), sur la branche-mère au repère Along, ou à défaut
    /// à 3 mm de la position le long de la normale.
    /// </summary>
    public Vec3 Start => Parent == null
        ? (Sprue is { } s ? s.Position + s.Normal * Math.Min(Along, s.Length) : Position + Normal * 3)
        : BranchGeometry.PointOn(Parent, Along).Item1;

    /// <summary>la branche aboutit-elle à <paramref name="b"/> par ses parents</summary>
    public bool DescendsFrom(Branch b)
    {
        int guard = 0;
        for (Branch? c = this; c != null; c = c._parent)
        {
            // The walk starts at this branch itself. After 1000 ancestors without a match it
            // answers true, so an overlong or looping chain is refused as a parent.
            if (!ReferenceEquals(c, b) && ++guard <= 1000) continue;
            return true;
        }
        return false;
    }

    /// <summary>polygone de guidage du tube (Start … Position)</summary>
    public List<Vec3> Controls()
    {
        // The capacity is exact: Start, the waypoints, then Position. The result always has at
        // least two points.
        var pts = new List<Vec3>(_waypoints.Length + 2) { Start };
        pts.AddRange(_waypoints);
        pts.Add(Position);
        return pts;
    }
}
