using System.Globalization;

namespace JalneLor.Licensing.Core.Updates;

/// <summary>
/// Arborescence canonique d'installation versionnée : un répertoire par version +
/// lanceur stable (le raccourci Démarrer pointe dessus, les mises à jour remplacent
/// le contenu de <c>versions/&lt;v&gt;</c> sans rien casser qui tourne).
/// </summary>
public static class InstallPaths
{
    public const string LauncherExe = "RaptorFab3dSetup.exe";
    public const string AppExe = "JalneLor.exe";
    public const string StateFile = "state.json";
    public const string VersionsDir = "versions";
    public const string HealthDir = "health";
    public const string LogsDir = "logs";
    public const string ManifestFile = ".manifest";
    public const string HomeVariable = "JALNELOR_HOME";

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "RaptorFab3d");

    public static string VersionDir(string root, string version) =>
        Path.Combine(root, VersionsDir, version);

    public static string HealthFile(string root, string version) =>
        Path.Combine(root, HealthDir, version + ".ok");

    /// <summary>Racine d'installation si le processus tourne depuis <c>versions/&lt;v&gt;/</c>
    /// sous une racine contenant <c>state.json</c> + lanceur.</summary>
    public static string? DetectRoot(string? appBaseDirectory, string? homeVariable)
    {
        var candidates = new[] { homeVariable, Parent(Parent(appBaseDirectory)) };
        foreach (var c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            var root = Path.GetFullPath(c);
            if (File.Exists(Path.Combine(root, StateFile)) &&
                File.Exists(Path.Combine(root, LauncherExe)) &&
                IsUnder(appBaseDirectory, Path.Combine(root, VersionsDir)))
                return root;
        }
        return null;
    }

    private static string? Parent(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return null;
        var d = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return d.Length == 0 ? null : new DirectoryInfo(d).Parent?.FullName;
    }

    private static bool IsUnder(string? path, string dir)
    {
        var p = Path.GetFullPath(path!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Marque une version comme confirmée bonne (appelé par l'app elle-même,
    /// depuis l'emplacement versionné réel).</summary>
    public static void WriteHealthy(string root, string version)
    {
        Directory.CreateDirectory(Path.Combine(root, HealthDir));
        var marker = HealthFile(root, version);
        var tmp = marker + ".tmp";
        File.WriteAllText(tmp, DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            .ToString(CultureInfo.InvariantCulture));
        if (File.Exists(marker)) File.Delete(marker);
        File.Move(tmp, marker);
    }
}
