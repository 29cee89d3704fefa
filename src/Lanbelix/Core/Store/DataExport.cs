namespace Lanbelix.Core.Store;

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
}
