namespace JalneLor.Core.Casting;

using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

/// <summary>Un onglet enregistré dans une session : son projet et l'état de sa vue.</summary>
public sealed class SavedTab
{
    public required CastingProject Project { get; init; }
    public Dictionary<string, string?> View { get; init; } = [];

    /// <summary>Vrai si le projet de cet onglet avait été exporté.</summary>
    public bool Exported { get; init; }
}

/// <summary>Ce qui constitue une session : les onglets ouverts, enregistrés ensemble, et l'onglet actif.</summary>
public sealed class SavedWorkspace
{
    public string Name { get; init; } = "";
    public required List<SavedTab> Tabs { get; init; }
    public int Active { get; init; }
    /// <summary>
    /// Defaults to the moment the object is created.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; } = DateTimeOffset.Now;
    public string AppVersion { get; init; } = "";

    /// <summary>Image de l'écran au moment de l'enregistrement (PNG), qui sert d'aperçu.</summary>
    public byte[]? Thumbnail { get; init; }

    /// <summary>Application créatrice du fichier — absent, le fichier vient de nous.</summary>
    public string? Origin { get; init; }
}

/// <summary>Aperçu d'un fichier <c>.infi</c> — ce qu'on en montre sans désérialiser les mailles :
/// l'image, la date d'enregistrement, le nom et les onglets.</summary>
public sealed record ProjectSummary(string Path, string Name, DateTimeOffset SavedAt, IReadOnlyList<string> Tabs, byte[]? Thumbnail,
    string AppVersion, string? Origin = null);

/// <summary>Conteneur d'un projet (.infi) : dossier ou archive, sous un même contrat d'entrées nommées.</summary>
public interface IProjectStore
{
    bool Has(string name);
    void Write(string name, Action<Stream> write);
    Stream Read(string name);

    /// <summary>Retire ce que ce conteneur ne doit plus garder, hors <paramref name="keep"/> et
    /// <paramref name="alsoKeep"/>. Ne fait rien par défaut.</summary>
    void Prune(IEnumerable<string> keep, params string[] alsoKeep) { }
}

/// <summary>Le dossier d'un projet.</summary>
public sealed class FolderStore(string folder) : IProjectStore
{
    public string Folder { get; } = folder;

    public bool Has(string name) => File.Exists(Path.Combine(Folder, name));

    public void Write(string name, Action<Stream> write)
    {
        Directory.CreateDirectory(Folder);
        var final = Path.Combine(Folder, name);
        // The data goes to a .tmp file that then replaces the target, so a write that throws
        // leaves the previous file in place.
        var tmp = final + ".tmp";
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
            write(f);
            // Flush(true) pushes the data to disk before the move puts the file under its final
            // name.
            f.Flush(true);
        }
        File.Move(tmp, final, true);
    }

    public Stream Read(string name) => new FileStream(Path.Combine(Folder, name), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);

    public void Prune(IEnumerable<string> keep, params string[] alsoKeep)
    {
        // Supprime les fichiers inconnus du dossier, hors fichiers temporaires ; un fichier verrouillé reste.
        if (!Directory.Exists(Folder)) return;
        // Names are compared ignoring case, so a file whose name differs only in case counts as
        // known and is kept.
        var known = new HashSet<string>(keep.Concat(alsoKeep), StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.GetFiles(Folder))
        {
            var n = Path.GetFileName(f);
            // .tmp files are never deleted here; the next Write to the same name recreates its
            // own.
            if (!known.Contains(n) && !n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

/// <summary>L'archive comme stockage d'écriture : les entrées sont rangées à mesure. L'image, déjà
/// comprimée, part stockée : on ne paie pas Deflate deux fois.</summary>
internal sealed class ZipWriteStore(ZipArchive zip) : IProjectStore
{
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

    public bool Has(string name) => _names.Contains(name);

    public void Write(string name, Action<Stream> write)
    {
        var level = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
        using (var s = zip.CreateEntry(name, level).Open())
            write(s);
        // A name is recorded only after its writer returns, so Has does not report an entry whose
        // writer threw.
        _names.Add(name);
    }

    /// <summary>
    /// This store only writes; reading an archive goes through ZipReadStore.
    /// </summary>
    public Stream Read(string name) => throw new NotSupportedException();
}

/// <summary>L'archive ouverte en lecture, sous le contrat du dossier — sans extraction sur disque.</summary>
internal sealed class ZipReadStore(ZipArchive zip) : IProjectStore
{
    public bool Has(string name) => zip.GetEntry(name) != null;

    public void Write(string name, Action<Stream> write) =>
        throw new NotSupportedException();

    public Stream Read(string name) =>
        (zip.GetEntry(name) ?? throw new InvalidDataException(Loc.T("Le projet est incomplet : « {0} » manque.", name))).Open();
}
