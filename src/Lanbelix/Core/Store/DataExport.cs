namespace Lanbelix.Core.Store;

using System.Text.Json.Nodes;

/// <summary>Dateinamen und Sicherungen für Exporte.</summary>
public static class DataExport
{
    /// <summary>Ein Titel als Dateiname: Zeichen, die ein Dateisystem nicht erlaubt, werden zu '-'.</summary>
    public static string SafeName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        string name = new string(title.Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim().Trim('.');
        return name.Length == 0 ? "Lanbelix" : name;
    }

    /// <summary>Schreibt Datensätze als JSON-Liste in eine Sicherung unter Dokumente; ihr Pfad, sonst null.</summary>
    public static string? Backup(IEnumerable<CloudRecord> records)
    {
        var all = new JsonArray(records.Select(r => (JsonNode)r.ToJson()).ToArray());
        string path = Path.Combine(AppPaths.DocumentsDir, $"Lanbelix-Sicherung-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        try { File.WriteAllText(path, all.ToJsonString()); return path; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
