/*
 * Saves and loads a workspace of casting projects as a set of named entries: a JSON manifest, an
 * optional PNG preview, and binary blobs for meshes and hollow results. Prepare walks the tabs,
 * turns each project into a JSON object and gives each distinct mesh or hollow object one entry
 * name, collecting the blobs. Write pushes those blobs, then the preview, then the manifest into
 * an IProjectStore, and Save wraps this in a zip written to a temporary file that is then moved
 * over the target. Read goes the other way: it checks the manifest, reads each mesh entry once
 * into a shared cache, rebuilds every project and its placed features by reflection, then relinks
 * branches to their parents. Pack zips a folder project, taking only the entries its manifest
 * names.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

public static class ProjectFile
{
    public const string Extension = ".tomc";
    /// <summary>
    /// ReadManifest rejects a manifest whose "format" is greater than this value; a missing
    /// "format" counts as 0 and is accepted.
    /// </summary>
    public const int Format = 1;

    public const string ManifestName = "projet.json";
    public const string ThumbnailName = "apercu.png";

    /// <summary>
    /// Each mesh and hollow blob starts with its magic value; ReadMesh and ReadHollow throw
    /// InvalidDataException when the first Int32 differs.
    /// </summary>
    private const int MeshMagic = 0x314D4641;
    private const int HollowMagic = 0x31484641;

    /// <summary>
    /// Keyed by object identity and held weakly, so a name lives only as long as its blob object
    /// does, and no entry keeps a mesh alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, string> _stableNames = [];

    /// <summary>
    /// The name is made once per object, as the prefix, a dash, a GUID in "N" form and ".bin";
    /// later calls for the same instance return that same name, so a mesh that did not change keeps
    /// its entry across saves and Write's Has check can skip it.
    /// </summary>
    public static string StableName(object blob, string prefix) =>
        _stableNames.GetValue(blob, _ => $"{prefix}-{Guid.NewGuid():N}.bin");

    /// <summary>
    /// Builds the manifest and the list of blobs without touching any store. Without stable names,
    /// entries are numbered by the shared counter seq.Count, so a first mesh gives "m0.bin" and a
    /// hollow met next gives "h1.bin".
    /// </summary>
    public static PreparedProject Prepare(SavedWorkspace w, bool stableNames = false)
    {
        // Reference equality: two meshes with equal content still get two entries, while one
        // instance shared by several tabs, or used both as source and receiver, is stored once.
        var seq = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        var blobs = new List<(string Entry, object Value)>();
        // Returns the name already given to this object, or assigns a new one and queues the blob;
        // blobs keeps first-seen order, which Write follows.
        string E(object o, string prefix)
        {
            if (seq.TryGetValue(o, out var e)) return e;
            e = stableNames ? StableName(o, prefix) : $"{prefix}{seq.Count}.bin";
            seq[o] = e;
            blobs.Add((e, o));
            return e;
        }

        var tabs = new JsonArray();
        foreach (var t in w.Tabs)
        {
            var p = t.Project;
            // A hollow is stored only when hollowing is enabled and its protection key still
            // matches the settings; otherwise "hollowData" is null and Read restores none.
            var hollow = p.Hollow.Enabled && !p.HollowOutdated ? p.HollowData : null;
            var o = new JsonObject
            {
                ["title"] = p.DisplayName,
                ["name"] = p.Name,
                ["sourcePath"] = p.SourcePath,
                ["source"] = E(p.Source, "m"),
                ["originalDiagonal"] = Num(p.OriginalDiagonal),
                ["up"] = Vec(p.Up),
                ["hiddenSide"] = p.HiddenSide.ToString(),
                ["lidOpened"] = p.LidOpened,
                ["hollow"] = new JsonObject
                {
                    ["enabled"] = p.Hollow.Enabled,
                    ["wall"] = Num(p.Hollow.WallThickness),
                    ["voxel"] = Num(p.Hollow.VoxelSize),
                    ["minCavity"] = Num(p.Hollow.MinCavityVolume),
                },
                ["hollowData"] = hollow == null ? null : E(hollow, "h"),
                ["appliedCuts"] = new JsonArray(p.AppliedCuts.Select(c => (JsonNode)new JsonArray(
                    Num(c.point.X), Num(c.point.Y), Num(c.point.Z),
                    Num(c.normal.X), Num(c.normal.Y), Num(c.normal.Z))).ToArray()),
                ["vents"] = Features(p.Vents),
                ["stones"] = Features(p.Stones),
                ["paves"] = Features(p.Paves),
                ["cuts"] = Features(p.Cuts),
                ["holes"] = Features(p.Holes),
                ["sprues"] = Features(p.Sprues),
                ["branches"] = Features(p.Branches),
                ["view"] = new JsonObject(t.View.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
                ["exported"] = t.Exported,
            };

            // Inserts are written only when the project has a receiver. Each insert's Local mesh
            // goes through E, so pieces sharing one mesh share one entry; "composedStale" is
            // written only when true, which makes ReadInserts restore without trusting the saved
            // composed model.
            if (p.Receiver != null)
            {
                o["receiver"] = E(p.Receiver, "m");
                o["inserts"] = new JsonArray(p.Inserts.Select(i => (JsonNode)Insert(i, E(i.Local, "m"))).ToArray());
                if (p.ComposedStale) o["composedStale"] = true;
            }
            tabs.Add(o);
        }

        var manifest = new JsonObject
        {
            ["format"] = Format,
            ["app"] = "RaptorFab3d",
            ["version"] = w.AppVersion,
            ["name"] = w.Name,
            ["savedAt"] = w.SavedAt.ToString("o"),
            ["active"] = w.Active,
            ["tabs"] = tabs,
        };
        // "origin" is left out entirely when empty, so Read and Peek get null for it.
        if (!string.IsNullOrEmpty(w.Origin)) manifest["origin"] = w.Origin;
        return new PreparedProject { Manifest = manifest, Blobs = blobs, Thumbnail = w.Thumbnail };
    }

    /// <summary>
    /// Progress before each blob is 0.05 + 0.85 × done / total: with 4 blobs it reports 0.05,
    /// 0.2625, 0.475 and 0.6875. Math.Max keeps the division defined when there are no blobs. Any
    /// blob that is not a Mesh is cast to HollowResult.
    /// </summary>
    public static void Write(PreparedProject prepared, IProjectStore store, IProgress<(string Label, double Fraction)>? progress = null)
    {
        var total = prepared.Blobs.Count;
        var done = 0;
        foreach (var (entry, blob) in prepared.Blobs)
        {
            progress?.Report((blob is HollowResult
                ? Loc.T("Enregistrement de l'évidage") : Loc.T("Enregistrement des maillages"),
                0.05 + 0.85 * done++ / Math.Max(1, total)));
            // An entry the store already has is not written again: in a FolderStore this skips
            // files already on disk, and in a ZipWriteStore it avoids a second entry with the same
            // name.
            if (!store.Has(entry))
                store.Write(entry, s =>
                {
                    if (blob is Mesh mesh) WriteMesh(s, mesh);
                    else WriteHollow(s, (HollowResult)blob);
                });
        }
        if (prepared.Thumbnail != null)
            store.Write(ThumbnailName, s => s.Write(prepared.Thumbnail));

        progress?.Report((Loc.T("Enregistrement de la description du projet"), 0.95));
        // The manifest goes last, after every entry it names has been written.
        var json = prepared.Manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        store.Write(ManifestName, s => s.Write(Encoding.UTF8.GetBytes(json)));
        progress?.Report((Loc.T("Projet enregistré"), 1));
    }

    /// <summary>
    /// The archive is built in path + ".tmp" and moved over the target only once fully written and
    /// flushed, so an existing project file is replaced only by a complete one. The finally block
    /// removes the temporary file when the move did not happen; an IOException from that delete is
    /// dropped so the first exception propagates.
    /// </summary>
    public static void Save(PreparedProject prepared, string path, IProgress<(string Label, double Fraction)>? progress = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                // leaveOpen lets disposing the archive write its central directory into fs without
                // closing it, so the flush to disk that follows covers the whole archive.
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true))
                    Write(prepared, new ZipWriteStore(zip), progress);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only runs when
            // something failed earlier.
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Collects, in a case-insensitive set, the manifest, the preview and every entry each tab
    /// names (source, hollowData, receiver, insert meshes), so names repeated across tabs are
    /// packed once. Any other file in the folder is left out of the archive.
    /// </summary>
    public static void Pack(FolderStore folder, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder.Folder, ManifestName)))!.AsObject();
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestName, ThumbnailName };
        foreach (var t in manifest["tabs"]!.AsArray())
        {
            // A tab without "source" throws here, since the value is read with a null-forgiving
            // cast.
            entries.Add((string)t!["source"]!);
            var hd = t["hollowData"];
            if (hd != null) entries.Add((string)hd);
            var rc = t["receiver"];
            if (rc != null) entries.Add((string)rc);
            if (t["inserts"] is JsonArray ins)
                foreach (var n in ins.OfType<JsonObject>())
                {
                    var m = n["mesh"];
                    if (m != null) entries.Add((string)m);
                }
        }

        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Store the PNG preview as is and pack the rest quickly.
            foreach (var name in entries)
            {
                // Names with no file on disk, such as a preview never written, are skipped. PNG
                // goes in uncompressed, the rest at the fastest level.
                var file = Path.Combine(folder.Folder, name);
                if (File.Exists(file))
                    zip.CreateEntryFromFile(file, name, name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        ? CompressionLevel.NoCompression : CompressionLevel.Fastest);
            }
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Opens the archive read-only, sharing reads with other readers, and hands it to Read through
    /// the store contract.
    /// </summary>
    public static SavedWorkspace Load(string path, IProgress<(string Label, double Fraction)>? progress = null)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        return Read(new ZipReadStore(zip), progress);
    }

    /// <summary>
    /// Meshes are cached by entry name, case-insensitively, so an entry named by several tabs is
    /// read once and the same Mesh instance is shared by those projects.
    /// </summary>
    public static SavedWorkspace Read(IProjectStore store, IProgress<(string Label, double Fraction)>? progress = null)
    {
        progress?.Report((Loc.T("Lecture du projet"), 0.02));
        var manifest = ReadManifest(store);
        var tabs = manifest["tabs"]?.AsArray()
                   ?? throw new InvalidDataException(Loc.T("Le projet ne contient aucun onglet."));

        var meshes = new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);
        Mesh ReadBlob(string name)
        {
            if (!meshes.TryGetValue(name, out var m))
            {
                using var s = store.Read(name);
                meshes[name] = m = ReadMesh(s);
            }
            return m;
        }

        var saved = new List<SavedTab>();
        var i = 0;
        foreach (var tn in tabs)
        {
            var t = tn!.AsObject();
            // 0.05 → 0.95 spread across the tabs, then each tab's steps.
            var baseFraction = 0.05 + 0.90 * i / tabs.Count;
            var span = 0.90 / tabs.Count;
            var title = (string?)t["title"] ?? Loc.T("Onglet {0}", i + 1);
            progress?.Report((Loc.T("{0} : maillage", title), baseFraction));
            var sourceEntry = (string?)t["source"]
                              ?? throw new InvalidDataException(Loc.T("Un onglet du projet n'a pas de modèle."));
            // Setting Source through its setter clears any inserts; ReadInserts then restores them
            // without recomposing, so the saved source stays the working model.
            var project = new CastingProject { Source = ReadBlob(sourceEntry) };
            ReadInserts(t, store, meshes, project);
            project.SourcePath = (string?)t["sourcePath"] ?? "";
            project.Name = (string?)t["name"];
            project.OriginalDiagonal = Dbl(t["originalDiagonal"]);
            if (t["up"] is JsonArray up) project.Up = ToVec(up);
            if (Enum.TryParse<HiddenSide>((string?)t["hiddenSide"], out var side)) project.HiddenSide = side;
            project.LidOpened = (bool?)t["lidOpened"] ?? false;
            // A missing or non-finite setting keeps the HollowSettings default, but Enabled falls
            // back to false.
            if (t["hollow"] is JsonObject h)
            {
                project.Hollow.WallThickness = Dbl(h["wall"], project.Hollow.WallThickness);
                project.Hollow.VoxelSize = Dbl(h["voxel"], project.Hollow.VoxelSize);
                project.Hollow.MinCavityVolume = Dbl(h["minCavity"], project.Hollow.MinCavityVolume);
                project.Hollow.Enabled = (bool?)h["enabled"] ?? false;
            }

            // Entries that are not six-number arrays are dropped; normals are renormalized on the
            // way in.
            if (t["appliedCuts"] is JsonArray apc)
                foreach (var c in apc.OfType<JsonArray>().Where(c => c.Count == 6))
                    project.AppliedCuts.Add((new Vec3(Dbl(c[0]), Dbl(c[1]), Dbl(c[2])),
                        new Vec3(Dbl(c[3]), Dbl(c[4]), Dbl(c[5])).Normalized()));

            progress?.Report((Loc.T("{0} : volumes", title), baseFraction + 0.35 * span));
            // Bodies are split from Source along AppliedPlanes, so the applied cuts must be loaded
            // first. A stored hollow is then accepted only if it has one shell per body; otherwise
            // it is silently dropped and the project opens unhollowed. Further down, once the
            // features are read, a kept hollow gets the current Hollower key when its wall
            // thickness matches the settings within 1e-9, and otherwise a text key built from its
            // stored thickness, which HollowOutdated then compares.
            _ = project.Bodies; // build the volumes before the shell is reattached below
            if (project.Hollow.Enabled && t["hollowData"]?.GetValue<string>() is { } hEntry && store.Has(hEntry))
            {
                progress?.Report((Loc.T("{0} : évidage", title), baseFraction + 0.50 * span));
                using var s = store.Read(hEntry);
                var data = ReadHollow(s);
                if (data.BodyShells.Count == project.Bodies.Count)
                    project.HollowData = data;
            }

            progress?.Report((Loc.T("{0} : éléments placés", title), baseFraction + 0.90 * span));
            // Sprues are read before branches because a branch's references resolve against them.
            // Branches resolve to other branches only among those already added, so a branch
            // listed before its parent gets a null Parent here; RelinkBranches fills that in.
            ReadFeatures(t["vents"], project.Vents);
            ReadFeatures(t["stones"], project.Stones);
            ReadFeatures(t["paves"], project.Paves);
            ReadFeatures(t["cuts"], project.Cuts);
            ReadFeatures(t["holes"], project.Holes);
            ReadFeatures(t["sprues"], project.Sprues);
            // Grouping by Id keeps the first sprue of any duplicated Id, so ToDictionary does not
            // throw.
            var sprues = project.Sprues.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => (PlacedFeature)g.First());
            ReadFeatures(t["branches"], project.Branches,
                id => sprues.GetValueOrDefault(id) ?? project.Branches.FirstOrDefault(b => b.Id == id));
            RelinkBranches(t["branches"], project.Branches);

            // The protection key rebuilt from the restored project, so the stored hollow stays usable.
            if (project.HollowData is { } hd)
                hd.ProtectionKey = Math.Abs(hd.WallThickness - project.Hollow.WallThickness) < 1e-9
                    ? Hollower.ProtectionKey(project)
                    : "paroi d'origine " + hd.WallThickness.ToString(CultureInfo.InvariantCulture);

            // Only string values survive in the view state; numbers, arrays and nulls are dropped.
            var view = new Dictionary<string, string>();
            if (t["view"] is JsonObject vo)
                foreach (var (k, v) in vo)
                    if (v is JsonValue jv && jv.TryGetValue<string>(out var s)) view[k] = s;
            saved.Add(new SavedTab { Project = project, View = view, Exported = (bool?)t["exported"] ?? false });
            i++;
        }

        // An empty "tabs" array gets past the null check above and is rejected here.
        if (saved.Count == 0)
            throw new InvalidDataException(Loc.T("Le projet ne contient aucun onglet."));

        byte[]? thumb = null;
        if (store.Has(ThumbnailName)) thumb = ReadAll(store, ThumbnailName);
        progress?.Report((Loc.T("Projet ouvert"), 1));

        // Active is clamped to the loaded tabs: a stored 5 with 3 tabs gives 2, a missing value
        // gives 0. An unreadable date becomes DateTimeOffset.MinValue.
        return new SavedWorkspace
        {
            Tabs = saved,
            Active = Math.Clamp((int?)manifest["active"] ?? 0, 0, saved.Count - 1),
            Name = (string?)manifest["name"] ?? "",
            SavedAt = ParseDate(manifest["savedAt"]),
            Thumbnail = thumb,
            AppVersion = (string?)manifest["version"] ?? "",
            Origin = (string?)manifest["origin"],
        };
    }

    /// <summary>
    /// Reads only the manifest and the preview, never a mesh or hollow blob; the name falls back to
    /// the file name without extension.
    /// </summary>
    public static ProjectSummary Peek(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        var store = new ZipReadStore(zip);
        var manifest = ReadManifest(store);
        var titles = (manifest["tabs"]?.AsArray() ?? []).Select(t => (string?)t?["title"] ?? Loc.T("Onglet")).ToList();
        var thumb = store.Has(ThumbnailName) ? ReadAll(store, ThumbnailName) : null;
        return new ProjectSummary(path, (string?)manifest["name"] ?? Path.GetFileNameWithoutExtension(path),
            ParseDate(manifest["savedAt"]), titles, thumb, (string?)manifest["version"] ?? "",
            (string?)manifest["origin"]);
    }

    /// <summary>
    /// Throws InvalidDataException when the manifest entry is missing, parses to null, or carries a
    /// format newer than this code writes.
    /// </summary>
    private static JsonObject ReadManifest(IProjectStore store)
    {
        if (!store.Has(ManifestName))
            throw new InvalidDataException(Loc.T("Ce fichier n'est pas un projet RaptorFab3d."));
        JsonObject manifest;
        using (var s = store.Read(ManifestName))
            manifest = JsonNode.Parse(s)?.AsObject()
                       ?? throw new InvalidDataException(Loc.T("La description du projet est illisible."));
        if (((int?)manifest["format"] ?? 0) > Format)
            throw new InvalidDataException(Loc.T("Ce projet a été enregistré par une version plus récente de RaptorFab3d : mettez l'application à jour pour l'ouvrir."));
        return manifest;
    }

    private static byte[] ReadAll(IProjectStore store, string name)
    {
        using var s = store.Read(name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Parsed with the invariant culture, matching the "o" round-trip form Prepare writes; anything
    /// unparsable gives DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset ParseDate(JsonNode? n) =>
        DateTimeOffset.TryParse((string?)n, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateTimeOffset.MinValue;

    // --- Insertions ----------------------------------------------------
    // One mesh per distinct source plus each insertion's pose.

    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _props = new();

    /// <summary>
    /// Returns without change when the receiver entry is missing, absent from the store, or
    /// "inserts" is not an array. Pieces whose mesh entry is missing are skipped, and if none
    /// remain nothing is restored. Missing pose values fall back to identity rotation, scale 1 and
    /// zero translation.
    /// </summary>
    private static void ReadInserts(JsonObject t, IProjectStore store,
        Dictionary<string, Mesh> meshes, CastingProject p)
    {
        // Shares Read's mesh cache, so an insert mesh that is also another tab's entry is the same
        // instance.
        Mesh Get(string name)
        {
            if (!meshes.TryGetValue(name, out var m))
            {
                using var s = store.Read(name);
                meshes[name] = m = ReadMesh(s);
            }
            return m;
        }

        if (t["receiver"]?.GetValue<string>() is not { } rc || !store.Has(rc)
            || t["inserts"] is not JsonArray arr) return;
        var pieces = new List<InsertedPiece>();
        foreach (var n in arr.OfType<JsonObject>())
        {
            if (n["mesh"]?.GetValue<string>() is not { } mEntry || !store.Has(mEntry)) continue;
            // Components are stored as W, X, Y, Z; W defaults to 1 so a rotation with all values
            // missing stays identity.
            var rot = Quat.Identity;
            if (n["rotation"] is JsonArray qa && qa.Count == 4)
                rot = new Quat(Dbl(qa[0], 1), Dbl(qa[1]), Dbl(qa[2]), Dbl(qa[3]));
            pieces.Add(new InsertedPiece
            {
                Id = Guid.TryParse((string?)n["id"], out var id) ? id : Guid.NewGuid(),
                Name = (string?)n["name"] ?? "",
                SourcePath = (string?)n["sourcePath"] ?? "",
                Local = Get(mEntry),
                ImportDiagonal = Dbl(n["importDiagonal"]),
                Pose = new Pose(rot, Dbl(n["scale"], 1),
                    n["translation"] is JsonArray v ? ToVec(v) : Vec3.Zero),
                Attached = (bool?)n["attached"] ?? false,
                Anchor = n["anchor"] is JsonArray av ? ToVec(av) : Vec3.Zero,
                AnchorNormal = n["anchorNormal"] is JsonArray an ? ToVec(an).Normalized() : Vec3.UnitZ,
                ContactPoint = n["contactPoint"] is JsonArray cp ? ToVec(cp) : Vec3.Zero,
                ContactNormal = n["contactNormal"] is JsonArray cn ? ToVec(cn).Normalized() : -Vec3.UnitZ,
                Sink = Dbl(n["sink"]),
                Conform = (bool?)n["conform"] ?? false,
            });
        }
        if (pieces.Count == 0) return;
        // A stale saved whole is not reused; otherwise the attached insertions are.
        var stale = (bool?)t["composedStale"] ?? false;
        p.RestoreInserts(Get(rc), pieces, stale
            ? null : pieces.Where(i => i.Attached).ToList());
    }

    /// <summary>
    /// Writes the rotation as W, X, Y, Z, the order ReadInserts reads it back.
    /// </summary>
    private static JsonObject Insert(InsertedPiece i, string mesh)
    {
        var r = i.Pose.Rotation;
        return new JsonObject
        {
            ["id"] = i.Id.ToString("D"),
            ["name"] = i.Name,
            ["sourcePath"] = i.SourcePath,
            ["mesh"] = mesh,
            ["importDiagonal"] = Num(i.ImportDiagonal),
            ["rotation"] = new JsonArray(Num(r.W), Num(r.X), Num(r.Y), Num(r.Z)),
            ["scale"] = Num(i.Pose.Scale),
            ["translation"] = Vec(i.Pose.Translation),
            ["attached"] = i.Attached,
            ["anchor"] = Vec(i.Anchor),
            ["anchorNormal"] = Vec(i.AnchorNormal),
            ["contactPoint"] = Vec(i.ContactPoint),
            ["contactNormal"] = Vec(i.ContactNormal),
            ["sink"] = Num(i.Sink),
            ["conform"] = i.Conform,
        };
    }

    // --- Generic serialization of placed-feature lists ---------------
    // Properties are read/written by name and declared type, in a fixed order.
    // An unknown or type-mismatched value is simply skipped, so a project saved
    // by a different version still opens.

    private static PropertyInfo[] Props(Type t) =>
        _props.GetOrAdd(t, static type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(pi => pi.CanRead && pi.GetSetMethod() is not null && pi.GetIndexParameters().Length == 0)
            .OrderBy(pi => pi.Name == nameof(StoneSeat.Diameter) ? 0 : 1)
            .ThenBy(pi => pi.Name, StringComparer.Ordinal)
            .ToArray());

    /// <summary>
    /// Writes every public read/write property of each feature's runtime type; a value ToJson
    /// cannot express, or a null, is left out and so keeps its default on reading.
    /// </summary>
    private static JsonArray Features<T>(IEnumerable<T> list) where T : PlacedFeature
    {
        var arr = new JsonArray();
        foreach (var f in list)
        {
            var values = new JsonObject();
            foreach (var pi in Props(f.GetType()))
            {
                var n = ToJson(pi.GetValue(f));
                if (n != null) values[pi.Name] = n;
            }
            var entry = new JsonObject { ["type"] = f.GetType().Name, ["values"] = values };
            // Waypoints are written apart because ToJson handles no lists.
            if (f is Branch b)
                entry["waypoints"] = new JsonArray(b.Waypoints.Select(w => (JsonNode)Vec(w)).ToArray());
            arr.Add(entry);
        }
        return arr;
    }

    /// <summary>
    /// Creates a fresh T per entry and sets the properties found under "values", in Props order,
    /// which puts Diameter first and the rest by name. Each property is converted on its own: a
    /// FormatException, InvalidOperationException, ArgumentException or TargetInvocationException
    /// is swallowed, so one bad value leaves just that property at its default.
    /// </summary>
    private static void ReadFeatures<T>(JsonNode? node, ICollection<T> into,
        Func<Guid, PlacedFeature?>? resolve = null) where T : PlacedFeature, new()
    {
        if (node is not JsonArray arr) return;
        foreach (var entry in arr.OfType<JsonObject>())
        {
            var f = new T();
            if (entry["values"] is JsonObject values)
                foreach (var pi in Props(typeof(T)))
                    if (values.TryGetPropertyValue(pi.Name, out var n) && n != null)
                        try
                        {
                            var v = FromJson(n, pi.PropertyType, resolve);
                            // A null result is assigned only to reference-type properties, for
                            // example a feature reference that could not be resolved; a value-type
                            // property keeps its default.
                            if (v != null || !pi.PropertyType.IsValueType) pi.SetValue(f, v);
                        }
                        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentException or TargetInvocationException) { }

            // Only three-number arrays count as waypoints; others are dropped.
            if (f is Branch b && entry["waypoints"] is JsonArray wp)
                b.SetWaypoints(wp.OfType<JsonArray>().Where(x => x.Count == 3).Select(ToVec));
            into.Add(f);
        }
    }

    /// <summary>
    /// Pairs JSON entries with branches by index, which holds because ReadFeatures adds exactly one
    /// branch per JSON object, in order, to a list that started empty. Only branches still without
    /// a parent are looked up, now against the full list and never against themselves.
    /// </summary>
    private static void RelinkBranches(JsonNode? node, IList<Branch> branches)
    {
        if (node is not JsonArray arr) return;
        var entries = arr.OfType<JsonObject>().ToList();
        for (var i = 0; i < Math.Min(entries.Count, branches.Count); i++)
        {
            if (branches[i].Parent != null) continue;
            if (entries[i]["values"]?["Parent"] is JsonValue v
                && v.TryGetValue<string>(out var s) && Guid.TryParse(s, out var id))
                branches[i].Parent = branches.FirstOrDefault(b => b.Id == id && !ReferenceEquals(b, branches[i]));
        }
    }

    /// <summary>
    /// Feature references are stored as their Id in "D" form, enums by name, doubles through Num;
    /// any other type returns null and is not written.
    /// </summary>
    private static JsonNode? ToJson(object? v) => v switch
    {
        double d => Num(d),
        int n => JsonValue.Create(n),
        bool b => JsonValue.Create(b),
        string s => JsonValue.Create(s),
        Vec3 p => Vec(p),
        Guid g => JsonValue.Create(g.ToString("D")),
        Enum e => JsonValue.Create(e.ToString()),
        PlacedFeature f => JsonValue.Create(f.Id.ToString("D")),
        _ => null,
    };

    /// <summary>
    /// The inverse of ToJson for the declared property type. A mismatched node makes GetValue or
    /// Parse throw, which ReadFeatures catches; enums parse case-insensitively. A resolved feature
    /// is returned only if it fits the property type, otherwise null.
    /// </summary>
    private static object? FromJson(JsonNode v, Type t, Func<Guid, PlacedFeature?>? resolve)
    {
        if (t == typeof(double)) return v.GetValue<double>();
        if (t == typeof(int)) return v.GetValue<int>();
        if (t == typeof(bool)) return v.GetValue<bool>();
        if (t == typeof(string)) return v.GetValue<string>();
        if (t == typeof(Vec3)) return ToVec(v.AsArray());
        if (t == typeof(Guid)) return Guid.Parse(v.GetValue<string>());
        if (t.IsEnum) return Enum.Parse(t, v.GetValue<string>(), true);
        if (typeof(PlacedFeature).IsAssignableFrom(t))
        {
            var target = resolve?.Invoke(Guid.Parse(v.GetValue<string>()));
            return target != null && t.IsInstanceOfType(target) ? target : null;
        }
        return null;
    }

    /// <summary>
    /// JSON has no literal for NaN or infinity, so those are written as 0.
    /// </summary>
    private static JsonValue Num(double d) => JsonValue.Create(double.IsFinite(d) ? d : 0.0);

    private static JsonArray Vec(Vec3 v) => new(Num(v.X), Num(v.Y), Num(v.Z));

    /// <summary>
    /// An array of any other length gives Vec3.Zero rather than throwing.
    /// </summary>
    private static Vec3 ToVec(JsonArray a) => a.Count == 3 ? new(Dbl(a[0]), Dbl(a[1]), Dbl(a[2])) : Vec3.Zero;

    // Corrupt or out-of-range numbers fall back to a harmless value instead of
    // leaving NaN in the project.
    private static double Dbl(JsonNode? n, double fallback = 0) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : fallback;

    // --- Mesh --------------------------------------------------------
    // A small header followed by the raw vertex and index arrays.

    private static void WriteMesh(Stream s, Mesh m)
    {
        // Header is magic, vertex count and index count as Int32; the writer is disposed before
        // the raw arrays so its header bytes reach the stream first. The arrays then go out as the
        // in-memory bytes of the Vec3 and int lists.
        using (var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(MeshMagic);
            w.Write(m.Vertices.Count);
            w.Write(m.Indices.Count);
        }
        s.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(m.Vertices)));
        s.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(m.Indices)));
    }

    /// <summary>
    /// Rejects negative counts, an index count not a multiple of 3, and counts over the fixed caps
    /// before allocating anything.
    /// </summary>
    private static Mesh ReadMesh(Stream s)
    {
        int vc, ic;
        using (var r = new BinaryReader(s, Encoding.UTF8, leaveOpen: true))
        {
            if (r.ReadInt32() != MeshMagic) throw new InvalidDataException(Loc.T("Un maillage du projet est illisible."));
            vc = r.ReadInt32();
            ic = r.ReadInt32();
        }
        if (vc < 0 || ic < 0 || ic % 3 != 0 || vc > 400_000_000 || ic > 1_200_000_000)
            throw new InvalidDataException(Loc.T("Un maillage du projet est abîmé."));

        var vertices = new List<Vec3>(vc);
        // SetCount gives the list its length without filling it, and ReadExactly then fills it
        // straight from the stream, throwing if the stream ends early.
        CollectionsMarshal.SetCount(vertices, vc);
        s.ReadExactly(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(vertices)));

        var indices = new List<int>(ic);
        CollectionsMarshal.SetCount(indices, ic);
        var span = CollectionsMarshal.AsSpan(indices);
        s.ReadExactly(MemoryMarshal.AsBytes(span));
        // The uint cast makes negative indices fail too: -1 becomes 4294967295, which is never
        // below vc.
        foreach (var idx in span)
            if ((uint)idx >= (uint)vc) throw new InvalidDataException(Loc.T("Un maillage du projet est abîmé."));

        return new Mesh(vertices, indices);
    }

    // --- Hollow ------------------------------------------------------

    private static void WriteHollow(Stream s, HollowResult h)
    {
        // Checks whether only solid voxels carry data: if every non-solid voxel has distance 0 and
        // label 0, just the solid voxels' values are kept. With 1000 voxels and 120 solid, that is
        // 120 floats and 120 ints instead of 1000 of each.
        var g = h.Grid;
        var n = g.Count;

        // Dense when nothing outside the solid voxels carries a distance or a label.
        var dense = true;
        var solid = 0;
        for (long i = 0; i < n; i++)
        {
            if (h.Solid[i]) solid++;
            else if (h.Distance[i] != 0f || h.CavityLabels[i] != 0) dense = false;
        }

        // This field order must match ReadHollow exactly; the Solid and Cavity flags are
        // bit-packed.
        using (var w = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(HollowMagic);
            w.Write(g.Origin.X);
            w.Write(g.Origin.Y);
            w.Write(g.Origin.Z);
            w.Write(g.Size);
            w.Write(g.NX);
            w.Write(g.NY);
            w.Write(g.NZ);
            w.Write(h.CavityCount);
            w.Write(h.SolidVolume);
            w.Write(h.CavityVolume);
            w.Write(h.WallThickness);
            w.Write(h.MaxThickness);
            w.Write(PackBits(h.Solid));
            w.Write(PackBits(h.Cavity));
            w.Write(dense);
        }

        if (dense)
        {
            // Only the solid voxels need their distance and label kept.
            var dist = new float[solid];
            var labels = new int[solid];
            var k = 0;
            for (long i = 0; i < n; i++)
                if (h.Solid[i])
                {
                    dist[k] = h.Distance[i];
                    labels[k] = h.CavityLabels[i];
                    k++;
                }
            // The dense form is the solid count, then the distances, then the labels of solid
            // voxels in grid order; ReadHollow scatters them back onto the set Solid bits.
            s.Write(BitConverter.GetBytes(solid));
            s.Write(MemoryMarshal.AsBytes(dist.AsSpan()));
            s.Write(MemoryMarshal.AsBytes(labels.AsSpan()));
        }
        else
        {
            s.Write(MemoryMarshal.AsBytes(h.Distance.AsSpan()));
            s.Write(MemoryMarshal.AsBytes(h.CavityLabels.AsSpan()));
        }

        // Body shells follow as a count and one mesh blob each; the inner shell is not stored,
        // since ReadHollow rebuilds it by merging these.
        using var tail = new BinaryWriter(s, Encoding.UTF8, leaveOpen: true);
        tail.Write(h.BodyShells.Count);
        foreach (var shell in h.BodyShells)
            WriteMesh(s, shell);
    }

    /// <summary>
    /// Rejects non-positive dimensions, more than 200,000,000 voxels, and a voxel size that is not
    /// positive; !(voxel &gt; 0) also catches NaN.
    /// </summary>
    private static HollowResult ReadHollow(Stream s)
    {
        using var r = new BinaryReader(s, Encoding.UTF8, leaveOpen: true);
        if (r.ReadInt32() != HollowMagic) throw new InvalidDataException(Loc.T("L'évidage enregistré est illisible."));
        var origin = new Vec3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        var voxel = r.ReadDouble();
        var nx = r.ReadInt32();
        var ny = r.ReadInt32();
        var nz = r.ReadInt32();
        var count = (long)nx * ny * nz;
        if (nx <= 0 || ny <= 0 || nz <= 0 || count > 200_000_000 || !(voxel > 0))
            throw new InvalidDataException(Loc.T("L'évidage enregistré est abîmé."));
        var grid = new VoxelGrid(origin, voxel, nx, ny, nz);

        var cavityCount = r.ReadInt32();
        var solidVolume = r.ReadDouble();
        var cavityVolume = r.ReadDouble();
        var wall = r.ReadDouble();
        var maxThickness = r.ReadDouble();
        var solid = UnpackBits(r, count);
        var cavity = UnpackBits(r, count);

        var dense = r.ReadBoolean();

        // Both arrays start zeroed, so in the dense form every voxel not solid keeps distance 0
        // and label 0.
        var distance = new float[count];
        var labels = new int[count];
        if (dense)
        {
            var solidCount = r.ReadInt32();
            // The count must fit the grid before the arrays are sized from it.
            if (solidCount < 0 || solidCount > count) throw new InvalidDataException(Loc.T("L'évidage enregistré est abîmé."));
            var dist = new float[solidCount];
            var lab = new int[solidCount];
            s.ReadExactly(MemoryMarshal.AsBytes(dist.AsSpan()));
            s.ReadExactly(MemoryMarshal.AsBytes(lab.AsSpan()));
            var k = 0;
            for (long i = 0; i < count && k < solidCount; i++)
                if (solid[i]) { distance[i] = dist[k]; labels[i] = lab[k]; k++; }
        }
        else
        {
            s.ReadExactly(MemoryMarshal.AsBytes(distance.AsSpan()));
            s.ReadExactly(MemoryMarshal.AsBytes(labels.AsSpan()));
        }

        // The shell count is capped before the list is allocated; each shell is then read with
        // ReadMesh's own checks.
        var shellCount = r.ReadInt32();
        if (shellCount < 0 || shellCount > 100_000) throw new InvalidDataException(Loc.T("L'évidage enregistré est abîmé."));
        var shells = new List<Mesh>(shellCount);
        for (var i = 0; i < shellCount; i++)
            shells.Add(ReadMesh(s));

        return new HollowResult
        {
            Grid = grid,
            Solid = solid,
            Distance = distance,
            Cavity = cavity,
            CavityLabels = labels,
            CavityCount = cavityCount,
            InnerShell = MeshTools.Merge(shells),
            BodyShells = shells,
            SolidVolume = solidVolume,
            CavityVolume = cavityVolume,
            WallThickness = wall,
            MaxThickness = maxThickness,
        };
    }

    /// <summary>
    /// Bit i goes to byte i &gt;&gt; 3 at position i &amp; 7, lowest bit first: 10 flags take 2
    /// bytes, and flag 9 is bit 1 of byte 1.
    /// </summary>
    private static byte[] PackBits(bool[] a)
    {
        var b = new byte[(a.Length + 7) / 8];
        for (long i = 0; i < a.Length; i++)
            if (a[i]) b[i >> 3] |= (byte)(1 << (int)(i & 7));
        return b;
    }

    private static bool[] UnpackBits(BinaryReader r, long count)
    {
        // count is at most 200,000,000 here, so the byte count fits the int cast. ReadBytes
        // returns fewer bytes at end of stream, and the check below turns that into an error.
        var b = r.ReadBytes((int)((count + 7) / 8));
        if (b.Length * 8L < count) throw new InvalidDataException(Loc.T("L'évidage enregistré est incomplet."));
        var a = new bool[count];
        for (long i = 0; i < count; i++)
            a[i] = (b[i >> 3] & (1 << (int)(i & 7))) != 0;
        return a;
    }
}
