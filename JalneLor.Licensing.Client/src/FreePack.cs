/*
 * Defines the free plan's feature rights as a fixed table keyed by feature ID. Grant looks an ID
 * up in that table, and tests read the same table through Entitlements.
 */
using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>Pack « Découverte » (gratuit) posé par le client.</summary>
public static class FreePack
{
    /// <summary>
    /// Plan code for this pack.
    /// </summary>
    public const string Code = "free";

    /// <summary>
    /// Any ID absent from the table gets a denied grant with every nullable field null. For
    /// example, Grant("stl.import") returns Allowed true with Limit 2 and the final positional flag
    /// true, while Grant("goldpour.sim") returns the table's own denied entry.
    /// </summary>
    public static FeatureGrant Grant(string featureId)
        => Entitlements.TryGetValue(featureId, out var g)
            ? g
            : new FeatureGrant(Allowed: false, Limit: null, Remaining: null, ResetUnix: null, false);

    /// <summary>Droits du pack gratuit — exposés pour les tests.</summary>
    public static IReadOnlyDictionary<string, FeatureGrant> Entitlements { get; } =
        new Dictionary<string, FeatureGrant>
        {
            ["project.max"]        = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, false),
            ["project.create"]     = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, true),
            ["stl.import"]         = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, true),
            ["stl.export"]         = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, true),
            ["stone.simulate"]     = new(Allowed: true,  Limit: 1, Remaining: null, ResetUnix: null, false),
            ["serti.insert"]       = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, false),
            ["serti.type.all"]     = new(Allowed: false, Limit: null, Remaining: null, ResetUnix: null, false),
            ["vent.max"]           = new(Allowed: true,  Limit: 2, Remaining: null, ResetUnix: null, false),
            ["goldpour.sim"]       = new(Allowed: false, Limit: null, Remaining: null, ResetUnix: null, false),
            ["users.count"]        = new(Allowed: true,  Limit: 1, Remaining: null, ResetUnix: null, false),
        };
}
