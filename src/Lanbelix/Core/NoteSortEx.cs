/*
 * Maps each NoteSort value to localized menu text: a field name and a label for the chosen sort
 * direction, both picked through Tr.L in German or English.
 */
using Lanbelix.Core;
using Lanbelix.Core.Model;

namespace Lanbelix.Core;

/// <summary>Anzeigenamen der Sortierfelder für das Sortierung-Menü.</summary>
public static class NoteSortEx
{
    /// <summary>
    /// Updated, Title and Size have their own labels; any other value, including the manual order,
    /// gets the drag label.
    /// </summary>
    public static string Label(this NoteSort s) => s switch
    {
        NoteSort.Updated => Tr.L("Änderungsdatum", "Date modified"),
        NoteSort.Title => Tr.L("Name", "Name"),
        NoteSort.Size => Tr.L("Größe", "Size"),
        _ => Tr.L("Manuell (Ziehen)", "Manual (drag)"),
    };

    /// <summary>
    /// The title labels are arrows shared by both languages. The fallback returns an empty string,
    /// so manual ordering shows no direction text.
    /// </summary>
    public static string DirectionLabel(this NoteSort s, bool ascending) => s switch
    {
        NoteSort.Updated => ascending
            ? Tr.L("Älteste zuerst", "Oldest first")
            : Tr.L("Neueste zuerst", "Newest first"),
        NoteSort.Title => ascending ? "A → Z" : "Z → A",
        NoteSort.Size => ascending
            ? Tr.L("Kleinste zuerst", "Smallest first")
            : Tr.L("Größte zuerst", "Largest first"),
        _ => "",
    };
}
