using System;
using System.IO;

namespace Lanbelix.Core;

/// <summary>
/// Optionales Tracing, an mit <c>LANBELIX_UI_LOG=1</c>; ins Temp-Verzeichnis.
/// Ohne Umgebungsvariable ist jeder Aufruf ein No-op — Release-Nutzende schreiben nichts.
/// Jeder Eintrag wird mit Zeit und Thread angehängt.
/// </summary>
public static class UiLog
{
    // Einmal berechnet statt bei jedem Aufruf.
    private static readonly string? LogPath =
        System.Environment.GetEnvironmentVariable("LANBELIX_UI_LOG") == "1"
            ? Path.Combine(Path.GetTempPath(), "lanbelix-ui.log")
            : null;
    /// <summary>
    /// Serialises appends from several threads so lines from concurrent callers don't interleave
    /// within the file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Fixed for the process lifetime because the environment variable is read once at type
    /// initialisation.
    /// </summary>
    public static bool Enabled => LogPath is not null;

    public static void Note(string message)
    {
        // Returns before the line is formatted, so a disabled log costs no string building.
        if (LogPath is null) return;
        // Example line: "14:03:07.512 [t01] message", with the thread id padded to at least two
        // digits.
        var line = $"{DateTime.Now:HH:mm:ss.fff} [t{System.Environment.CurrentManagedThreadId:D2}] {message}{System.Environment.NewLine}";
        lock (Gate)
            try
            {
                // Opens and closes the file on every entry, so a hang leaves every line written
                // before it on disk.
                File.AppendAllText(LogPath, line);
            }
            catch (IOException)
            {
                /* Diagnose ist best-effort: kurzzeitig gesperrte Datei kostet den Eintrag, nicht das Tippen. */
            }
    }
}
