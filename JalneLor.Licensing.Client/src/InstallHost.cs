using System.Diagnostics;
using System.Globalization;
using JalneLor.Licensing.Core.Updates;

namespace JalneLor.Licensing.Client;

/// <summary>
/// Raptor CAD's side of the install contract that <c>RaptorFab3dSetup.exe</c> writes
/// (see docs/standalone-install.md).
///
/// Kept behind one small object: the install root, the health report and the setup
/// executable are all defined by an installed build we do not control. Confining them here
/// means a path change is a one-class edit rather than a codebase-wide search.
///
/// <para><see cref="Detect()"/> returns <c>null</c> when the process is not running from a
/// standalone install, and <see cref="StartUpdate"/> returns false when no setup executable
/// is present: there is nothing to report against and no setup to launch.</para>
/// </summary>
public sealed class InstallHost
{
    /// <summary>The install root (the directory with RaptorFab3dSetup.exe).</summary>
    public string Root { get; }

    /// <summary>Absolute path of the setup executable this build was installed by.</summary>
    public string Launcher => Path.Combine(Root, "RaptorFab3dSetup.exe");

    /// <summary>
    /// The version this build runs as, taken from the name of the directory it runs from.
    /// <c>null</c> when that directory name is not a version.
    /// </summary>
    public string? InstalledVersion { get; }

    /// <summary>
    /// Private so every instance comes from Detect: Root is always a detected install root, never
    /// an arbitrary path.
    /// </summary>
    private InstallHost(string root, string? version)
    {
        Root = root;
        InstalledVersion = version;
    }

    /// <summary>
    /// Detects the install from the running process's base directory and the
    /// <c>JALNELOR_HOME</c> environment variable.
    /// </summary>
    public static InstallHost? Detect() =>
        Detect(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("JALNELOR_HOME"));

    /// <summary>
    /// Overload for tests — the run directory is a parameter rather than <c>AppContext.
    /// BaseDirectory</c>, and the env variable is a parameter rather than the ambient one.
    /// </summary>
    public static InstallHost? Detect(string appBaseDirectory, string? homeVariable)
    {
        // Root detection comes first. Without a root there is nothing to report against, so no
        // version parsing is attempted.
        var root = InstallPaths.DetectRoot(appBaseDirectory, homeVariable);
        if (root is null) return null;

        // Only a directory whose name parses as a version carries an install version.
        var dirName = Path.GetFileName(appBaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Trailing separators are trimmed first, so a base directory such as "C:\App\2.1.0\" gives
        // the name "2.1.0" instead of an empty file name. A name that does not parse still yields
        // a host, with InstalledVersion null.
        return new InstallHost(root,
            Versions.TryParse(dirName, out _) ? Versions.Normalize(dirName) : null);
    }

    /// <summary>
    /// First-launch health report: this version is running. Best-effort — read-only or
    /// locked states are tolerated without disturbing the launch that already happened.
    /// </summary>
    public void ReportHealthy(string version)
    {
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception from
        // the write still reaches the caller.
        try { InstallPaths.WriteHealthy(Root, version); }
        catch (IOException) { }          // read-only volume, locked by AV mid-scan
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Hands an accepted update off to the setup executable, because only a process outside
    /// this install can replace running files. <paramref name="offer"/> must be an accepted
    /// one — the target version travels as <c>--update</c>.</summary>
    /// <returns>True if the setup process was started. False means no installer is present or
    /// the process could not be launched; the caller can then tell the user instead.</returns>
    public bool StartUpdate(UpdateOffer offer, int waitForPid)
    {
        // Checked on every call rather than cached from Detect, so a launcher removed after
        // detection gives false instead of a launch attempt.
        if (!File.Exists(Launcher)) return false;
        // Runs Launcher as an executable directly, not through the shell's file associations.
        var psi = new ProcessStartInfo(Launcher) { UseShellExecute = false };
        // ArgumentList, not Arguments: each element is escaped by the runtime, so no
        // surface value can be split into extra tokens or re-quoted.
        foreach (var a in new[] { "--update", offer.Version, "--release", offer.Id,
                                  "--wait-pid", waitForPid.ToString(CultureInfo.InvariantCulture) })
            psi.ArgumentList.Add(a);
        // The started process is neither kept nor awaited. Setup runs on its own and receives
        // waitForPid as --wait-pid so it can wait for that process.
        return Process.Start(psi) is not null;
    }
}
