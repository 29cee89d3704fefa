using Lanbelix.Core;

namespace WelsaTor.Views;

/// Die Formate der Werkzeugleiste und des Format-Menüs, in Menü-Reihenfolge; Heading1–3 stehen
/// hintereinander.
public enum MarkdownFormat { Bold, Italic, Code, Heading1, Heading2, Heading3, Link, Quote, List, Checkbox }

public static class MarkdownFormats
{
    public static string Label(MarkdownFormat f) => f switch
    {
        MarkdownFormat.Bold => Tr.L("Fett", "Bold"),
        MarkdownFormat.Italic => Tr.L("Kursiv", "Italic"),
        MarkdownFormat.Code => "Code",
        MarkdownFormat.Heading1 => Tr.L("Überschrift 1", "Heading 1"),
        MarkdownFormat.Heading2 => Tr.L("Überschrift 2", "Heading 2"),
        MarkdownFormat.Heading3 => Tr.L("Überschrift 3", "Heading 3"),
        MarkdownFormat.Link => Tr.L("Link", "Link"),
        MarkdownFormat.Quote => Tr.L("Zitat", "Quote"),
        MarkdownFormat.List => Tr.L("Liste", "List"),
        _ => Tr.L("Aufgabe", "Checkbox"),
    };

    /// <summary>Link, Liste und Aufgabe fügen feste Bausteine ein und können keine Auswahl umschließen.</summary>
    public static bool WrapsSelection(MarkdownFormat f) =>
        f is not (MarkdownFormat.Link or MarkdownFormat.List or MarkdownFormat.Checkbox);
}
