using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>Paramètres d'un produit pour la vérification des tokens.</summary>
public sealed record LicenseOptions
{
    /// <summary>Clé publique d'émission (Base64), embarquée dans le produit.</summary>
    public required string PublicKeyB64 { get; init; }

    /// <summary>
    /// Required, like PublicKeyB64, Audience and AppVersion, so creating the record without all
    /// four fails to compile. The other properties take the defaults assigned below unless a
    /// product overrides them.
    /// </summary>
    public required string Issuer { get; init; }

    /// <summary>Audience du produit.</summary>
    public required string Audience { get; init; }

    /// <summary>Version courante du produit.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Dérive d'horloge tolérée par le produit.</summary>
    public int ClockSkewSeconds { get; init; } = 60;

    /// <summary>
    /// Clés publiques supplémentaires, acceptées en plus de la clé principale
    /// (rotation de clés).
    /// </summary>
    public IReadOnlyList<string> AdditionalPublicKeys { get; init; } = Array.Empty<string>();

    /// <summary>Plan du socle gratuit.</summary>
    public string FallbackPlan { get; init; } = "free";

    /// <summary>Table des droits du socle gratuit, utilisée en repli.</summary>
    public IReadOnlyDictionary<string, FeatureGrant> FallbackEntitlements { get; init; }
        = FreePack.Entitlements;

    /// <summary>Plan proposé en montée de gamme.</summary>
    public string UpsellPlan { get; init; } = "full";
}
