namespace JalneLor.Licensing.Core.Updates;

/// <summary>
/// Vérifications qu'un client doit appliquer avant d'accepter un manifeste signé :
/// cible (produit/type), portée d'avancement (plancher / downgrade),
/// chemins sûrs dans un paquet, déploiement progressif déterministe.
/// </summary>
public static class UpdatePolicy
{
    /// <returns>null si le manifeste est applicable, sinon un motif lisible.</returns>
    public static string? CheckApplicable(ReleaseManifest m, string product, string type, string? installedVersion)
    {
        if (!string.Equals(m.Product, product, StringComparison.Ordinal))
            return "paquet destiné à un autre produit (" + m.Product + ")";
        if (!string.Equals(m.Type, type, StringComparison.Ordinal))
            return "type de paquet inattendu (" + m.Type + ")";
        if (!Versions.TryParse(m.Version, out _)) return "numéro de version invalide";

        // When the installed version is null or unparsable, the downgrade and floor checks are
        // skipped and the manifest is applicable.
        if (installedVersion != null && Versions.TryParse(installedVersion, out _))
        {
            var cmp = Versions.Compare(m.Version, installedVersion);
            // Returns before the MinVersion check, so reinstalling the same version is never
            // blocked by the floor.
            if (cmp == 0) return null; // déjà à jour : pas de régression possible
            if (cmp < 0 && !m.AllowDowngrade)
                return $"retour à une version antérieure non autorisé ({installedVersion} → {m.Version})";
            // The floor also applies to allowed downgrades. An unparsable MinVersion makes Compare
            // positive, so the floor is then ignored.
            if (m.MinVersion != null && Versions.Compare(installedVersion, m.MinVersion) < 0)
                return $"la version installée ({installedVersion}) est trop ancienne : {m.MinVersion} au minimum";
        }
        return null;
    }

    /// <summary>
    /// Chemin relatif sûr pour extraire un fichier d'un paquet : pas de chemin absolu,
    /// pas de <c>..</c>, pas de racines UNC/volume, segments non vides.
    /// </summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 260) return false;
        // A colon is refused anywhere in the path, not only at the drive position.
        if (path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal)
            || path.IndexOf(':') >= 0) return false; // unix absolu, UNC, lecteur C:\, flux NTFS
        foreach (var seg in path.Split('/', '\\'))
        {
            // Windows strips trailing dots and surrounding spaces, which would let "a. " alias
            // "a".
            if (seg.Length == 0 || seg == "." || seg == ".." || seg.Trim() != seg
                || seg.EndsWith(".", StringComparison.Ordinal)) return false;
        }
        // caractères Windows interdits refusés aussi sous Linux
        return path.IndexOfAny(Path.GetInvalidPathChars()) < 0
            && path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) < 0;
    }

    /// <summary>Empreinte SHA-256 (minuscules hex) d'un flux.</summary>
    public static string Sha256Hex(Stream s)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Hex(sha.ComputeHash(s));
    }

    public static string Sha256Hex(byte[] data)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Hex(sha.ComputeHash(data));
    }

    public static string Hex(byte[] b)
    {
        var sb = new System.Text.StringBuilder(b.Length * 2);
        foreach (var x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Déploiement progressif déterministe : l'appareil entre dans une publication
    /// si son empreinte tombe dans le pourcentage annoncé (≥100 → tout le monde,
    /// ≤0 ou appareil inconnu → personne).
    /// </summary>
    public static bool InRollout(string? deviceId, string releaseId, int percent)
    {
        // Checked before the device id, so a full rollout also includes devices with no id.
        if (percent >= 100) return true;
        if (percent <= 0 || string.IsNullOrEmpty(deviceId)) return false;
        using var sha = System.Security.Cryptography.SHA256.Create();
        var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(deviceId + "|" + releaseId));
        // The first 4 hash bytes are read big-endian, giving buckets 0–99. A percent of 25 admits
        // buckets 0–24. Hashing the release id too moves a device to a different bucket for each
        // release.
        var v = ((uint)(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3])) % 100;
        return v < percent;
    }
}
