namespace Lanbelix.Core.Store;

using Lanbelix.Core.Model;

/// <summary>Seed data so a fresh workspace isn't empty. The timestamps are calendar-based
/// (today minus a number of days, at a fixed time of day).</summary>
public static class SeedData
{
    /// <summary>
    /// These are six hex colors without a leading #. The first three equal the colors of the first
    /// three seeded notebooks, while nb-archiv uses a value that is not in this list.
    /// </summary>
    public static readonly string[] NotebookPalette =
        ["ff2d78", "22e6ff", "7a1ce0", "34c759", "ff9f0a", "5e5ce6"];

    /// <summary>
    /// These are plain lowercase tag names, and every tag used by the seeded notes comes from this
    /// set.
    /// </summary>
    public static readonly string[] Tags =
        ["wichtig", "editor", "roadmap", "meeting", "lesen", "ideen"];

    /// <summary>
    /// Position 0 to 3 sets the order. The Id values are the NotebookId strings that the seeded
    /// notes use, so renaming one here needs the same change in Notes().
    /// </summary>
    public static List<Notebook> Notebooks() =>
    [
        new Notebook { Id = "nb-arbeit",     Name = "Arbeit",     ColorHex = "ff2d78", Position = 0 },
        new Notebook { Id = "nb-persoenlich", Name = "Persönlich", ColorHex = "22e6ff", Position = 1 },
        new Notebook { Id = "nb-ideen",      Name = "Ideen",      ColorHex = "7a1ce0", Position = 2 },
        new Notebook { Id = "nb-archiv",     Name = "Archiv",     ColorHex = "6a7098", Position = 3 },
    ];

    /// A timestamp for "today − days ago" at hour:minute.
    private static double At(int daysAgo, int hour, int minute)
    {
        // The time starts from local midnight, so At(2, 14, 30) run on the 10th gives the 8th at
        // 14:30 local time, which ToUnix then converts.
        var day = DateTime.Now.Date.AddDays(-daysAgo).AddHours(hour).AddMinutes(minute);
        return Database.ToUnix(day);
    }

    public static List<Note> Notes()
    {
        // Created and Updated share one timestamp, and the tags are copied into a new List so each
        // note owns its own list.
        static Note N(string id, string title, string nb, string[] tags, double at, string body) =>
            new() { Id = id, Title = title, NotebookId = nb, Tags = tags.ToList(), Created = at, Updated = at, Body = body };

        // Raw string literals remove the indentation of the closing delimiter from every line, so
        // the leading spaces seen here are not part of any Body.
        return
        [
            N("wochennotiz-kw-28", "Wochennotiz – KW 28", "nb-arbeit", ["editor", "roadmap"], At(0, 9, 12), """
            # Wochennotiz – KW 28

            Fokus dieser Woche: **Editor-Prototyp** fertigstellen und die _Sync-Logik_ sauber dokumentieren.

            ## Ziele

            - [x] Markdown-Parser evaluieren
            - [x] Split-View-Layout bauen
            - [ ] Offline-Sync skizzieren
            - [ ] Theme-Umschalter testen

            ## Architektur

            Wir setzen auf ein lokales Format. Jede Notiz ist eine `.md`-Datei mit YAML-Frontmatter — kein Backend nötig.

            > Kein Lock-in. Der Nutzer besitzt seine Daten — immer.

            ### Beispiel

            ```js
            const note = parse(source)
            render(note.body)
            ```

            Mehr dazu im [Konzeptpapier](#).

            ---

            Nächster Schritt: Feedback von **@lea** einholen.
            """),
            N("roadmap-q3", "Roadmap – Q3", "nb-arbeit", ["roadmap"], At(1, 10, 0), """
            # Roadmap – Q3

            Drei große Themen für das Quartal:

            1. **Sync** – konfliktfreie Zusammenführung
            2. **Editor** – Live-Vorschau & Slash-Befehle
            3. **Mobile** – zuerst nur Lesen

            ## Meilensteine

            | Woche | Ziel |
            | --- | --- |
            | KW 28 | Editor-Prototyp |
            | KW 30 | Sync-Alpha |
            | KW 34 | Beta |

            > Prioritäten werden im Wochenreview justiert.
            """),
            N("design-kritik-08-juli", "Design-Kritik – 08. Juli", "nb-arbeit", ["meeting"], At(2, 14, 30), """
            # Design-Kritik – 08. Juli

            **Teilnehmer:** Lea, Jonas, Mara

            ## Punkte

            - Kontrast im Light-Theme prüfen
            - Icons der Command-Palette vereinheitlichen
            - [ ] Empty-States gestalten
            - [ ] Onboarding-Flow skizzieren

            ## Entscheidungen

            Wir bleiben bei **Split-View** als Standard, WYSIWYG kommt später.
            """),
            N("leseliste", "Leseliste", "nb-persoenlich", ["lesen"], At(4, 11, 0), """
            # Leseliste

            ## Bücher

            - Der Klang der Zeit
            - Range — David Epstein

            ## Artikel

            - [ ] Local-First Software
            - [ ] CRDTs verständlich erklärt
            - [x] Die Markdown-Spezifikation
            """),
            N("ideen-dump", "Ideen-Dump", "nb-ideen", ["ideen"], At(6, 16, 0), """
            # Ideen-Dump

            - Verknüpfte Notizen mit `[[wikilinks]]`
            - Tägliche Notiz per Shortcut
            - Export nach PDF

            _Roh und unsortiert — später aufräumen._
            """),
        ];
    }

    /// <summary>
    /// Due is free text (a day word, a clock time, a week label or empty), not a parsed date, and
    /// Done is set explicitly only on t3 and t8.
    /// </summary>
    public static List<Todo> Todos() =>
    [
        new Todo { Id = "t1", Text = "Offline-Sync skizzieren",       Group = TodoGroup.Heute, Due = "Heute",   Prio = Priority.Hoch,    Tag = "editor" },
        new Todo { Id = "t2", Text = "Feedback von Lea einholen",     Group = TodoGroup.Heute, Due = "16:00",   Prio = Priority.Mittel,  Tag = "meeting" },
        new Todo { Id = "t3", Text = "Theme-Umschalter testen",       Group = TodoGroup.Heute, Due = "Heute",   Prio = Priority.Niedrig, Tag = "editor", Done = true },
        new Todo { Id = "t4", Text = "Empty-States gestalten",        Group = TodoGroup.Woche, Due = "Do",      Prio = Priority.Mittel,  Tag = "design" },
        new Todo { Id = "t5", Text = "Onboarding-Flow skizzieren",    Group = TodoGroup.Woche, Due = "Fr",      Prio = Priority.Mittel,  Tag = "design" },
        new Todo { Id = "t6", Text = "Sync-Alpha vorbereiten",        Group = TodoGroup.Woche, Due = "KW 30",   Prio = Priority.Hoch,    Tag = "roadmap" },
        new Todo { Id = "t7", Text = "Leseliste aufräumen",           Group = TodoGroup.Ohne,  Due = "",        Prio = Priority.Niedrig, Tag = "lesen" },
        new Todo { Id = "t8", Text = "PDF-Export recherchieren",      Group = TodoGroup.Ohne,  Due = "",        Prio = Priority.Niedrig, Tag = "ideen", Done = true },
    ];

    /// (weekday, time, title, colorHex).
    private static readonly (int Day, string Time, string Title, string Color)[] EventSeed =
    {
        (0, "10:00", "Sprint-Planung",      "7a1ce0"),
        (0, "15:00", "Editor-Review",       "22e6ff"),
        (1, "11:00", "1:1 mit Lea",         "ff2d78"),
        (2, "14:00", "Design-Kritik",       "7a1ce0"),
        (3, "ganztägig", "Doku schreiben",  "22e6ff"),
        (4, "09:00", "Release-Vorbereitung", "ff2d78"),
        (4, "16:00", "Retro",               "7a1ce0"),
        (6, "ganztägig", "Wochenreview",    "22e6ff"),
    };

    /// <summary>
    /// Ids come from the position in the array, ev-0 to ev-7, so inserting or reordering EventSeed
    /// entries changes which event gets which id. Time is either HH:mm or the all-day marker and is
    /// passed through unchanged.
    /// </summary>
    public static List<PlannerEvent> Events() =>
        EventSeed.Select((e, i) => new PlannerEvent { Id = $"ev-{i}", Weekday = e.Day, Time = e.Time, Title = e.Title, ColorHex = e.Color }).ToList();

    /// Inserts the seed data with an initial sort order per section, in one transaction.
    public static void Seed(Database db)
    {
        // All inserts run inside a single db.Transaction callback. Notebooks are inserted first
        // because the notes refer to their ids.
        db.Transaction(() =>
        {
            // Notebooks take no index because their Position field already carries the order.
            foreach (var nb in Notebooks())
                db.UpsertNotebook(nb);
            var notes = Notes();
            for (var i = 0; i < notes.Count; i++)
                db.UpsertNote(notes[i], i);
            var todos = Todos();
            for (var i = 0; i < todos.Count; i++)
                db.UpsertTodo(todos[i], i);
            var events = Events();
            for (var i = 0; i < events.Count; i++)
                db.UpsertEvent(events[i], i);
        });
    }
}
