using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>Pack « Découverte » (gratuit) posé par le client.</summary>
public static class FreePack
{
    public const string Code = "free";

    /// <summary>
    /// Any feature not listed is denied outright, with no allowance.
    /// </summary>
    public static FeatureGrant Grant(string featureId)
        => Entitlements.TryGetValue(featureId, out var g)
            ? g
            : new FeatureGrant(Allowed: false, Remaining: null, ResetAt: null, Price: null, false);

    /// <summary>Droits du pack gratuit — exposés pour les tests.</summary>
    public static IReadOnlyDictionary<string, FeatureGrant> Entitlements { get; } =
        new Dictionary<string, FeatureGrant>
        {
            ["project.max"]        = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, false),
            ["project.create"]     = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, true),
            ["stl.import"]         = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, true),
            ["stl.export"]         = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, true),
            ["stone.simulate"]     = new(Allowed: true,  Remaining: 1, ResetAt: null, Price: null, false),
            ["serti.insert"]       = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, false),
            ["serti.type.all"]     = new(Allowed: false, Remaining: null, ResetAt: null, Price: null, false),
            ["vent.max"]           = new(Allowed: true,  Remaining: 2, ResetAt: null, Price: null, false),
            ["goldpour.sim"]       = new(Allowed: false, Remaining: null, ResetAt: null, Price: null, false),
            ["users.count"]        = new(Allowed: true,  Remaining: 1, ResetAt: null, Price: null, false),
        };
}
