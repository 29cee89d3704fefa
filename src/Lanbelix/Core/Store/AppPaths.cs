namespace Lanbelix.Core.Store;

/// <summary>
/// Pfade getrennt: Daten (Fundus, Anhänge) unter XDG_DATA_HOME,
/// Konfiguration unter XDG_CONFIG_HOME.
/// </summary>
public static class AppPaths
{
    /// <summary>Vorgegebenes Basisverzeichnis; gesetzt vor dem ersten Zugriff.</summary>
    private static string? _baseOverride;

    public static void OverrideBaseDir(string dir)
    {
        _baseOverride = dir;
        Directory.CreateDirectory(dir);
    }

    /// <summary>LANBELIX_BASE_DIR lenkt Daten und Konfiguration um;
    /// ein per OverrideBaseDir gesetzter Ort hat Vorrang.</summary>
    private static string? EnvOverride =>
        Environment.GetEnvironmentVariable("LANBELIX_BASE_DIR") is { Length: > 0 } b
            ? b : null;

    private static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>XDG mit Fallback: auf Windows gehören die Daten nach %APPDATA%.</summary>
    private static string Xdg(string variable, string fallback) =>
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v
                ? v : Path.Combine(Home, fallback));

    public static string BaseDir
    {
        get
        {
            // An explicit override comes first, then LANBELIX_BASE_DIR, then the platform default.
            string dir = _baseOverride ?? EnvOverride
                ?? Path.Combine(Xdg("XDG_DATA_HOME", ".local/share"), "lanbelix");
            // The folder is created on every read, so callers can write to it straight away.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ConfigDir
    {
        get
        {
            // Under an override, configuration and data share a single folder.
            string dir = _baseOverride ?? EnvOverride
                ?? Path.Combine(Xdg("XDG_CONFIG_HOME", ".config"), "lanbelix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string WorkspacePath => Path.Combine(BaseDir, "Fundus.lanbelix");

    /// <summary>Wurzel der Anhangs-Dateien.</summary>
    public static string AttachmentsDir
    {
        get
        {
            string dir = Path.Combine(BaseDir, "Attachments");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
    public static string PrefsPath => Path.Combine(ConfigDir, "prefs.json");
    public static string LegacyJsonPath => Path.Combine(ConfigDir, "welsator.json");

    /// <summary>Normaler Dateidialog-Ort: Dokumente-Ordner, sonst das
    /// Home-Verzeichnis.</summary>
    public static string DocumentsDir
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments);
            // A German-named Documents folder is tried first; if neither folder exists, Home is
            // returned.
            string docs = Path.Combine(Home, "Dokumente");
            if (!Directory.Exists(docs)) docs = Path.Combine(Home, "Documents");
            return Directory.Exists(docs) ? docs : Home;
        }
    }
}
