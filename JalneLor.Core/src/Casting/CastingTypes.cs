using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Poche d'air trouvée lors de la simulation de remplissage.
/// </summary>
public sealed record AirPocket(Vec3 Top, double Volume, string Where,
    bool InChannel = false);

/// <summary>
/// Résultat de l'essai d'une orientation: volume emprisonné.
/// </summary>
public sealed record OrientationTrial(Vec3 Up, double TrappedVolume);
