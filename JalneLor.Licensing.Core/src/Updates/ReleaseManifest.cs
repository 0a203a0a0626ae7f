/*
 * Describes a signed release manifest and its per-file entries, and reads and writes them as JSON
 * with `DataContractJsonSerializer`. The `Order` values, not the declaration order, fix the key
 * order of the output, so `ToJson` gives stable bytes for signing. `ReleaseKey.ParseList` turns a
 * configured text list into key-id and base64 SPKI pairs, from which a manifest's `kid` can be
 * matched.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JalneLor.Licensing.Core.Updates;

/// <summary>
/// Entrée d'un manifeste fichier (mode bundle). L'ordre de sérialisation est fixé par
/// <c>Order</c>, ce qui fige l'empreinte canonique du payload signé.
/// </summary>
[DataContract]
public sealed class ManifestFile
{
    /// <summary>
    /// Serialized order is path, size, sha256 because of `Order`, even though `Sha256` is declared
    /// before `Size`; reordering the properties does not change the JSON.
    /// </summary>
    [DataMember(Name = "path", Order = 1)] public string Path { get; set; } = "";
    [DataMember(Name = "sha256", Order = 3)] public string Sha256 { get; set; } = "";
    [DataMember(Name = "size", Order = 2)] public long Size { get; set; }
}

/// <summary>
/// Manifeste de release signé (ECDSA P-256).
/// </summary>
[DataContract]
public sealed class ReleaseManifest
{
    [DataMember(Name = "v", Order = 1)] public int V { get; set; } = 1;
    [DataMember(Name = "type", Order = 2)] public string Type { get; set; } = "app";
    [DataMember(Name = "kid", Order = 3)] public string Kid { get; set; } = "";
    [DataMember(Name = "product", Order = 4)] public string Product { get; set; } = "";
    [DataMember(Name = "version", Order = 5)] public string Version { get; set; } = "";
    /// <summary>
    /// With `EmitDefaultValue = false`, a null value leaves the key out entirely rather than
    /// writing `null`; the same applies to `entry`, `minOs` and `arch`.
    /// </summary>
    [DataMember(Name = "minVersion", Order = 6, EmitDefaultValue = false)] public string? MinVersion { get; set; }
    [DataMember(Name = "allowDowngrade", Order = 7)] public bool AllowDowngrade { get; set; }
    [DataMember(Name = "file", Order = 8)] public string File { get; set; } = "";
    [DataMember(Name = "size", Order = 9)] public long Size { get; set; }
    [DataMember(Name = "sha256", Order = 10)] public string Sha256 { get; set; } = "";
    [DataMember(Name = "entry", Order = 11, EmitDefaultValue = false)] public string? Entry { get; set; }
    [DataMember(Name = "files", Order = 12)] public List<ManifestFile> Files { get; set; } = new();
    [DataMember(Name = "minOs", Order = 13, EmitDefaultValue = false)] public string? MinOs { get; set; }
    [DataMember(Name = "arch", Order = 14, EmitDefaultValue = false)] public string? Arch { get; set; }
    [DataMember(Name = "createdAt", Order = 15)] public long CreatedAt { get; set; }

    /// <summary>
    /// A fresh serializer is built on each call, and the bytes are copied out before the stream is
    /// disposed.
    /// </summary>
    public byte[] ToJson()
    {
        var ser = new DataContractJsonSerializer(typeof(ReleaseManifest));
        using var ms = new MemoryStream();
        ser.WriteObject(ms, this);
        return ms.ToArray();
    }

    public static ReleaseManifest FromJson(byte[] json)
    {
        var ser = new DataContractJsonSerializer(typeof(ReleaseManifest));
        using var ms = new MemoryStream(json);
        var manifest = (ser.ReadObject(ms) as ReleaseManifest) ?? throw new FormatException("Manifeste vide.");
        // DataContract deserialization does not run property initializers, so a JSON object
        // without "files" would leave `Files` null; callers can rely on a non-null list.
        manifest.Files ??= new List<ManifestFile>();
        return manifest;
    }
}

/// <summary>
/// Clé de confiance côté client. Liste au format <c>kid:b64spki</c>, entrées séparées par
/// <c>;</c>, <c>,</c> ou un saut de ligne ; les valeurs commençant par « remplacer » sont ignorées.
/// </summary>
public sealed class ReleaseKey
{
    public ReleaseKey(string kid, string publicKeyB64) => (Kid, PublicKeyB64) = (kid, publicKeyB64);
    public string Kid { get; }
    public string PublicKeyB64 { get; }

    public static List<ReleaseKey> ParseList(string? spec)
    {
        var keys = new List<ReleaseKey>();
        if (string.IsNullOrWhiteSpace(spec)) return keys;
        // A `\r` from CRLF input stays in each part but is removed by the `Trim` calls below.
        foreach (var part in spec.Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf(':');
            // Skips parts with no colon or with a colon in first position. Only the first colon
            // splits the part, so "k1:AAA;k2:remplacer-x" yields only k1; duplicate kids are kept.
            if (idx <= 0) continue;
            var kid = part[..idx].Trim();
            var spki = part[(idx + 1)..].Trim();
            if (kid.Length > 0 && spki.Length > 0 && !spki.StartsWith("remplacer", StringComparison.Ordinal))
                keys.Add(new ReleaseKey(kid, spki));
        }
        return keys;
    }
}
