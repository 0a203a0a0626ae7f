using System.Runtime;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// A placed feature: a point on the target and the outward direction for tools (drills, stone seats).
/// </summary>
public abstract class PlacedFeature : Observable
{
    /// <summary>Stable identity: positions move and directions turn.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    private Vec3 _position;
    public Vec3 Position
    {
        get => _position;
        set => Set(ref _position, value);
    }

    /// <summary>
    /// New features default to +Z, so they always have a direction before one is set.
    /// </summary>
    private Vec3 _normal = Vec3.UnitZ;
    public Vec3 Normal
    {
        get => _normal;
        // Stored normalized, so readers can use it directly as a unit direction.
        set => Set(ref _normal, value.Normalized());
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    /// <summary>Raises the change of <see cref="Position" /> without a new value — reassigning the
    /// same value would be a no-op, so <c>Set</c> (and every reaction hung off it) would never fire.</summary>
    public void Touch() => Raise(nameof(Position));
}
