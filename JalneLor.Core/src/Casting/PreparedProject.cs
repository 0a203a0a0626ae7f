using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace JalneLor.Core.Casting;

/// <summary>Un projet <em>entièrement matérialisé</em> en mémoire (manifeste + blobs regroupés),
/// sans aucune ressource de fichier ouverte. Porte aussi la miniature (<see cref="Thumbnail"/>).</summary>
public sealed class PreparedProject
{
    /// <summary>Miniature PNG en écriture (<c>null</c> si absente).</summary>
    internal byte[]? Thumbnail { get; init; }

    /// <summary>Ajoute la miniature, immuablement : seul l'élément <see cref="Thumbnail"/> est
    /// remplacé, le manifeste et les blobs, eux, ne sont pas copiés. <see langword="null"/> renvoie
    /// l'instance inchangée.</summary>
    public PreparedProject WithThumbnail(byte[]? thumbnail)
    {
        // Null cannot clear a thumbnail that is already set; the caller gets back this same
        // instance.
        if (thumbnail is null)
            return this;

        // The copy shares the same JsonObject and List with this instance, so any later change to
        // the manifest or the blobs through either instance shows in both. A non-null argument
        // replaces any thumbnail already set.
        return new PreparedProject { Manifest = Manifest, Blobs = Blobs, Thumbnail = thumbnail };
    }

    /// <summary>Noms logiques des entrées du sac ciblé (les blobs, <c>projet.json</c> et,
    /// éventuellement, <c>apercu.png</c>).</summary>
    public IEnumerable<string> Names =>
        Blobs.Select(b => b.Name).Append(ProjectFile.ManifestName).Concat(
            Thumbnail is null ? Array.Empty<string>() : new[] { ProjectFile.ThumbnailName });

    /// <summary>Manifeste du projet.</summary>
    internal JsonObject Manifest { get; init; } = new JsonObject();

    /// <summary>Blobs regroupés, par nom d'entrée.</summary>
    internal List<(string Name, object Content)> Blobs { get; init; } = new List<(string Name, object Content)>();
}
