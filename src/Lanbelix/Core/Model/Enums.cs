/*
 * Converts model enums to and from the strings used for persistence (Raw) and to localized display
 * text and icon names (Localized). Each Raw parser falls back to a fixed default for an unknown
 * string instead of throwing, so unrecognised stored values still load. Raw strings must stay
 * stable for stored data to read back, but the Localized text is only for display. The two arrays
 * in Localized set the order of filter chips and of list sections.
 */
using System;
using System.Linq;

namespace Lanbelix.Core.Model;

// Raw-Strings für die Persistenz.
public static class Raw
{
    public static string Of(Priority p) => p.ToString();
    public static Priority ToPriority(string s) => Enum.TryParse(s, out Priority v) ? v : Priority.Niedrig;

    /// <summary>
    /// Relies on GroupRaw listing every group, because First throws for a value that has no entry.
    /// </summary>
    public static string Of(TodoGroup g) => GroupRaw.First(x => x.G == g).L;
    /// <summary>
    /// Matches the exact German label. For example, "Nächste Woche" gives NaechsteWoche. The Any
    /// check alone decides between the looked-up group and the Ohne fallback.
    /// </summary>
    public static TodoGroup ToGroup(string s) => GroupRaw.FirstOrDefault(x => x.L == s).G is var g && GroupRaw.Any(x => x.L == s) ? GroupRaw.First(x => x.L == s).G : TodoGroup.Ohne;

    /// <summary>
    /// Any value other than Light and Dark is written as "system", and ToAppearance maps every
    /// unknown string back to System.
    /// </summary>
    public static string Of(Appearance a) => a == Appearance.Light ? "light" : a == Appearance.Dark ? "dark" : "system";
    public static Appearance ToAppearance(string s) => s == "light" ? Appearance.Light : s == "dark" ? Appearance.Dark : Appearance.System;

    public static string Of(Accent a) => a.ToString();
    /// <summary>
    /// "Magenta" is still read as Lanbelix, so both spellings load the same accent; anything
    /// unrecognised becomes System.
    /// </summary>
    public static Accent ToAccent(string s) => s is "Lanbelix" or "Magenta" ? Accent.Lanbelix : s == "Nord" ? Accent.Nord : Accent.System;

    public static string Of(Density d) => d.ToString();
    /// <summary>
    /// Only the exact string "Kompakt" restores compact density; any other string, including
    /// lowercase "kompakt", becomes Komfortabel.
    /// </summary>
    public static Density ToDensity(string s) => s == "Kompakt" ? Density.Kompakt : Density.Komfortabel;

    /// <summary>
    /// This Of and the SplitCompanion one write the enum name in lowercase, so Source becomes
    /// "source", which matches the keys their parsers switch on.
    /// </summary>
    public static string Of(EditorMode m) => m.ToString().ToLowerInvariant();
    public static EditorMode ToEditorMode(string s) => s switch { "source" => EditorMode.Source, "preview" => EditorMode.Preview, _ => EditorMode.Split };

    public static string Of(SplitCompanion c) => c.ToString().ToLowerInvariant();
    public static SplitCompanion ToSplitCompanion(string s) => s switch { "tasks" => SplitCompanion.Tasks, "planner" => SplitCompanion.Planner, "calendar" => SplitCompanion.Calendar, _ => SplitCompanion.Preview };

    public static string Of(AppLanguage l) => l switch { AppLanguage.De => "de", AppLanguage.En => "en", _ => "system" };
    public static AppLanguage ToLanguage(string s) => s switch { "de" => AppLanguage.De, "en" => AppLanguage.En, _ => AppLanguage.System };

    public static string Of(CaretShape c) => c == CaretShape.Block ? "block" : "line";
    public static CaretShape ToCaretShape(string s) => s == "block" ? CaretShape.Block : CaretShape.Line;

    /// <summary>
    /// The written key is camelCase "highContrast", but the parser only tests for "accent", so
    /// every other string restores HighContrast.
    /// </summary>
    public static string Of(CaretColorMode c) => c == CaretColorMode.Accent ? "accent" : "highContrast";
    public static CaretColorMode ToCaretColorMode(string s) => s == "accent" ? CaretColorMode.Accent : CaretColorMode.HighContrast;

    /// <summary>
    /// Pairs each group with the German label stored for it. Both directions need one entry per
    /// group and unique labels.
    /// </summary>
    static readonly (TodoGroup G, string L)[] GroupRaw =
    {
        (TodoGroup.Heute, "Heute"), (TodoGroup.Morgen, "Morgen"), (TodoGroup.Uebermorgen, "Übermorgen"),
        (TodoGroup.Woche, "Diese Woche"), (TodoGroup.NaechsteWoche, "Nächste Woche"),
        (TodoGroup.UebernaechsteWoche, "Übernächste Woche"), (TodoGroup.Ohne, "Ohne Datum"),
    };
}

public static class Localized
{
    /// <summary>
    /// Niedrig and any unlisted value share the low label; Color below uses the same fallback.
    /// </summary>
    public static string Of(Priority p) => p switch
    {
        Priority.Hoch => Tr.L("Hoch", "High"),
        Priority.Mittel => Tr.L("Mittel", "Medium"),
        _ => Tr.L("Niedrig", "Low"),
    };

    // Prioritäts-Farbe als Hex — für SelectableTextBlock-Markup.
    public static string Color(Priority p) => p switch
    {
        Priority.Hoch => "c42b1c",
        Priority.Mittel => "8a5300",
        _ => "6a7098",
    };

    public static string Of(TodoGroup g) => g switch
    {
        TodoGroup.Heute => Tr.L("Heute", "Today"),
        TodoGroup.Morgen => Tr.L("Morgen", "Tomorrow"),
        TodoGroup.Uebermorgen => Tr.L("Übermorgen", "Day After Tomorrow"),
        TodoGroup.Woche => Tr.L("Diese Woche", "This Week"),
        TodoGroup.NaechsteWoche => Tr.L("Nächste Woche", "Next Week"),
        TodoGroup.UebernaechsteWoche => Tr.L("Übernächste Woche", "Week After Next"),
        _ => Tr.L("Ohne Datum", "No Date"),
    };

    public static string Of(Density d) => d == Density.Kompakt ? Tr.L("Kompakt", "Compact") : Tr.L("Komfortabel", "Comfortable");

    public static string Of(EditorMode m) => m switch
    {
        EditorMode.Source => Tr.L("Quelle", "Source"),
        EditorMode.Preview => Tr.L("Vorschau", "Preview"),
        _ => "Split",
    };

    public static string Of(SplitCompanion c) => c switch
    {
        SplitCompanion.Tasks => Tr.L("Aufgaben", "Tasks"),
        SplitCompanion.Planner => Tr.L("Planer", "Planner"),
        SplitCompanion.Calendar => Tr.L("Kalender", "Calendar"),
        _ => Tr.L("Vorschau", "Preview"),
    };

    public static string IconOf(SplitCompanion c) => c switch
    {
        SplitCompanion.Tasks => "checkmark.square",
        SplitCompanion.Planner => "calendar.day.timeline.left",
        SplitCompanion.Calendar => "calendar",
        _ => "doc.text",
    };

    // Reihenfolge der Filter-Chips (Ohne Datum zuerst, dann Heute, kommende Tage, Wochen)
    public static readonly TodoGroup[] ChipOrder =
        { TodoGroup.Ohne, TodoGroup.Heute, TodoGroup.Morgen, TodoGroup.Uebermorgen,
          TodoGroup.Woche, TodoGroup.NaechsteWoche, TodoGroup.UebernaechsteWoche };

    // Reihenfolge der Sektionen in der Liste (Heute zuerst, Ohne Datum zuletzt)
    public static readonly TodoGroup[] SectionOrder =
        { TodoGroup.Heute, TodoGroup.Morgen, TodoGroup.Uebermorgen,
          TodoGroup.Woche, TodoGroup.NaechsteWoche, TodoGroup.UebernaechsteWoche,
          TodoGroup.Ohne };
}
