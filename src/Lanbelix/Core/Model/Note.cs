/*
 * Holds one note with its tags and Markdown body, and derives list data from the body: checkbox
 * counts, a one-line excerpt and a tag string. Copy gives the clone its own tag list, so editing
 * the clone's tags leaves the original's tags unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanbelix.Core.Model;

// Eine Notiz. Created/Updated als Double-Zeitstempel.
public sealed class Note
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string NotebookId { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string Body { get; set; } = "";
    public string Type { get; set; } = "markdown";  // "markdown" | "todo"
    public double Created { get; set; }
    public double Updated { get; set; }
    public bool IsTodo => Type == "todo";
    public bool HidePreview { get; set; }
    public string FilePath { get; set; } = "";   // verknüpfte Datei im Dateisystem
    public bool IsFileLinked => FilePath.Length > 0;

    public Note Copy()
    {
        var n = (Note)MemberwiseClone();
        n.Tags = new List<string>(Tags);
        return n;
    }

    // Erledigungs-Fortschritt der Body-TODOs (eingerückte Aufgaben zählen mit)
    public (int Done, int Total) TaskProgress()
    {
        int done = 0, total = 0;
        // Lines are trimmed and lowercased first, so indented and "- [X] " items count too. For
        // example, "- [x] a\n  - [ ] b" gives (1, 2). A space after the bracket is required.
        foreach (var raw in Body.Split('\n'))
        {
            string l = raw.Trim().ToLowerInvariant();
            if (l.StartsWith("- [ ] ") || l.StartsWith("- [] ")) { total++; continue; }
            if (l.StartsWith("- [x] ")) { total++; done++; }
        }
        return (done, total);
    }

    public string Excerpt()
    {
        foreach (var raw in Body.Split('\n'))
        {
            string l = raw.Trim();
            if (l.Length == 0) continue;
            // Strips leading heading hashes, so a line of only "#" is skipped. It then removes
            // bold, underscore and backtick markers from the first line that has text left.
            l = l.TrimStart('#').Trim();
            if (l.Length > 0)
                return l.Replace("**", "").Replace("_", "").Replace("`", "");
        }
        return "";
    }

    // Tag-Text je Notiz ("#tag", durch zwei Leerzeichen getrennt).
    public string TagString => string.Join("  ", Tags.Select(t => "#" + t));
}
