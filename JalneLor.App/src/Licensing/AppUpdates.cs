using System.Diagnostics;
using System.Reflection;
using JalneLor.App.ViewModels;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core.Updates;

namespace JalneLor.App.Licensing;

/// <summary>
/// Updates for the app: the signed-offer check of <see cref="UpdateClient"/> over the licence transport, and the
/// install contract of <see cref="InstallHost"/>. Release keys come from the assembly metadata beside the licence
/// ones; with none, updates are not configured and nothing is asked of the service.
/// </summary>
public sealed class AppUpdates
{
    private readonly UpdateClient? _client;
    private readonly string? _site;

    private AppUpdates()
    {
        var meta = typeof(AppUpdates).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value ?? "");
        var keys = ReleaseKey.ParseList(meta.GetValueOrDefault("ReleaseKeys"));
        _site = meta.GetValueOrDefault("WebsiteUrl") is { Length: > 0 } site ? site.TrimEnd('/') : null;
        var license = AppLicense.Current;
        if (keys.Count > 0 && license.Transport is { } transport && license.Device is { } device)
            _client = new UpdateClient(transport, keys, AppLicense.Audience, device);
        Host = InstallHost.Detect();
    }

    /// <summary>Built once, on first use.</summary>
    public static AppUpdates Current { get; } = new();

    public bool IsConfigured => _client?.IsConfigured == true;
    public string CurrentVersion => MainViewModel.Version;
    /// <summary>The installer's side; null for a copy that was not installed by it.</summary>
    public InstallHost? Host { get; }

    public void ReportHealthy() => Host?.ReportHealthy(CurrentVersion);

    public Task<UpdateCheckResult> CheckAsync() => _client?.CheckAsync(CurrentVersion)
        ?? Task.FromResult(new UpdateCheckResult(UpdateStatus.NotConfigured, Message: JalneLor.Core.I18n.Loc.T("Mises à jour automatiques non configurées dans cette version.")));

    public Task<List<UpdateNote>> NotesAsync() => _client?.NotesAsync() ?? Task.FromResult(new List<UpdateNote>());

    private static string SnoozeFile => Path.Combine(App.DataFolder, "rappel-mise-a-jour.txt");

    /// <summary>Whether « remind me later » still holds for this version.</summary>
    public bool IsSnoozed(string version)
    {
        try
        {
            var parts = File.Exists(SnoozeFile) ? File.ReadAllText(SnoozeFile).Split('|') : [];
            return parts.Length == 2 && parts[0] == version && long.TryParse(parts[1], out var until)
                   && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < until;
        }
        catch (IOException) { return false; }
    }

    public void Snooze(string version, TimeSpan delay)
    {
        try { File.WriteAllText(SnoozeFile, version + "|" + DateTimeOffset.UtcNow.Add(delay).ToUnixTimeSeconds()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(ex); }
    }

    /// <summary>A page of the maker's site, or null when the build names no site.</summary>
    public string? Page(string path) => _site is null ? null : _site + path;

    public static void OpenInBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Hands the accepted offer to the installer, which waits for this process to end.</summary>
    public bool StartInstall(UpdateOffer offer) => Host?.StartUpdate(offer, Environment.ProcessId) ?? false;
}
