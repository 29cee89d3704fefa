using System;

namespace Lanbelix.Core.Model;

// Eine TODO-Aufgabe. Due-String: "" = kein Datum, "Heute"/"Morgen" sind
// Spezialwerte, alles andere wird unverändert angezeigt.
public sealed class Todo
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Done { get; set; }
    /// <summary>
    /// "Heute" and "Morgen" stay German in storage whatever the UI language is; LocalizedDue
    /// translates them only for display.
    /// </summary>
    public string Due { get; set; } = "";
    /// <summary>
    /// New tasks start at Mittel, whereas unparseable stored priorities load as Niedrig.
    /// </summary>
    public Priority Prio { get; set; } = Priority.Mittel;   // Mittel = Standard
    public string Tag { get; set; } = "";
    public TodoGroup Group { get; set; }
    public bool HidePreview { get; set; }

    /// <summary>
    /// Only the sentinel "Heute" counts as today; a literal date for today does not.
    /// </summary>
    public bool IsToday => Due == "Heute";

    // "Heute" bleibt intern ein Sentinel; die Anzeige ist lokalisiert.
    public string LocalizedDue() => Due switch
    {
        "" => "",
        "Heute" => Tr.L("Heute", "Today"),
        "Morgen" => Tr.L("Morgen", "Tomorrow"),
        _ => Due,
    };

    public Todo Copy() => (Todo)MemberwiseClone();
}

public enum Priority { Niedrig, Mittel, Hoch }

// Persistenz über Raw; Anzeige lokalisiert (Localized.Of), damit DE/EN sauber greift.
public enum TodoGroup
{
    /// <summary>
    /// Declaration order is not the display order; see ChipOrder and SectionOrder.
    /// </summary>
    Heute, Morgen, Uebermorgen, Woche, NaechsteWoche, UebernaechsteWoche, Ohne
}
