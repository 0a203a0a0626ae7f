using System.Globalization;
using System.Windows;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;

namespace JalneLor.App;

/// <summary>The program's start: the language, the splash while the main window loads, then the window.</summary>
public partial class App : Application
{
    /// <summary>The program's own folder under the user's application data (licence, sessions, logs, settings).</summary>
    public static string DataFolder { get; } = CreateDataFolder();

    private static string CreateDataFolder()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneLor");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static readonly object LogGate = new();

    /// <summary>Appends an error to the log file, never throwing.</summary>
    public static void Log(Exception ex) => Write("journal.log", ex.ToString());

    /// <summary>Appends a timing note to the performance log.</summary>
    public static void LogPerf(string message) => Write("performances.log", message);

    private static void Write(string file, string text)
    {
        try
        {
            lock (LogGate)
                File.AppendAllText(Path.Combine(DataFolder, file),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLanguage.Apply();
        var splash = new SplashWindow(TimeSpan.FromSeconds(1.5));
        bool cancelled = false;
        splash.Cancelled += () => { cancelled = true; Shutdown(); };
        splash.Show();
        splash.Status = Loc.T("Préparation de l'atelier…");
        // The splash paints first; the window is then built while it shows, and reads the
        // command-line files itself.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        if (cancelled) return;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        await splash.CloseWithFadeAsync();
    }
}

/// <summary>The interface language chosen in the account screen, kept in the data folder and applied at start.</summary>
public static class AppLanguage
{
    private static string FilePath => Path.Combine(App.DataFolder, "langue.txt");

    /// <summary>Saves the language for the next start; may throw IOException or UnauthorizedAccessException.</summary>
    public static void Save(string lang) => File.WriteAllText(FilePath, lang);

    /// <summary>Reads the saved language into <see cref="Loc"/> and the licensing client's texts.</summary>
    public static void Apply()
    {
        string? saved = null;
        try { if (File.Exists(FilePath)) saved = File.ReadAllText(FilePath).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(ex); }
        Loc.Lang = Loc.Parse(saved) ?? Loc.Lang;
        ClientText.Language = Loc.Lang;
        ClientText.Culture = Loc.Culture;
    }
}
