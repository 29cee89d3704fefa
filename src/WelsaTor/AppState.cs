/*
 * Holds the program's live state over one Database. Settings are exposed as typed properties that
 * save on every set, and Prefs load and save on their own. Notes and notebooks are read into lists
 * at construction and re-read by Reload. A notebook write re-fetches the whole notebook list,
 * while note edits change list objects in place and upsert them with their list index as position.
 * Views subscribe to Changed and receive a property name telling them what to refresh.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Services;
using Lanbelix.Core.Store;
using Lanbelix.Core.Theme;

namespace WelsaTor;

/// <summary>
/// Der Zustand des Programms: der geöffnete Fundus, Prefs und Einstellungen, die Notizen und
/// Notizbücher im Speicher und die Dienste der Core (Kalender, Cloud, Tresor), die er nur hält
/// und weiterreicht.
/// </summary>
public sealed class AppState
{
    public Database Db { get; }
    public Prefs Prefs { get; }
    public SettingsData Settings { get; }
    public CloudService Cloud { get; }
    public DavService Dav { get; }
    public VaultService Vault { get; }

    /// <summary>Meldet eine Änderung mit dem Namen der Eigenschaft ("View", "FocusMode", "Theme", "Notes").</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// The order of this list is the note order: a note's index is what Save and CreateNote store
    /// as its position.
    /// </summary>
    private List<Note> _notes;
    private List<Notebook> _notebooks;
    /// <summary>
    /// Keyed by the stored Base64 string itself, so a changed avatar gets a new entry and a failed
    /// decode is cached as null; entries stay for the lifetime of the state.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> _avatars = new();

    public AppState(Database db)
    {
        Db = db;
        Prefs = Prefs.Load();
        Settings = SettingsData.Load(db);
        Cloud = new CloudService(db);
        Dav = new DavService(db);
        // Vault takes Cloud, so Cloud must exist first.
        Vault = new VaultService(db, Cloud);
        // Sets the chosen language here as well as in the Language setter, so the stored language
        // applies from the start.
        LocState.Chosen = Raw.ToLanguage(Settings.Language);
        _notes = db.Notes();
        _notebooks = db.Notebooks();
        // Builds the theme without applying it; App.OpenWorkspace calls ApplyTheme to install it.
        Theme = MakeTheme();
    }

    public void SavePrefs() => Prefs.Save();

    private void SaveSettings() => Settings.Save(Db);

    private void Raise(string what) => Changed?.Invoke(what);

    // MARK: — Darstellung

    public AppTheme Theme { get; private set; }

    private AppTheme MakeTheme() => new(EffectiveAppearance, Accent, Density);

    /// <summary>Baut das Theme neu und legt es in die Anwendung.</summary>
    public void ApplyTheme()
    {
        // Rebuilt rather than changed, since appearance, accent and density are all constructor
        // inputs. Raise follows Apply so listeners see the installed theme.
        Theme = MakeTheme();
        Theme.Apply();
        Raise("Theme");
    }

    public Appearance Appearance
    {
        get => Raw.ToAppearance(Settings.Appearance);
        // This setter and those for Accent and Density store the raw value, save the settings and
        // reapply the theme, in that order.
        set { Settings.Appearance = Raw.Of(value); SaveSettings(); ApplyTheme(); }
    }

    /// <summary>System aufgelöst nach der Einstellung des Betriebssystems.</summary>
    public Appearance EffectiveAppearance => Appearance != Appearance.System ? Appearance
        : Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark
            ? Appearance.Dark : Appearance.Light;

    public Accent Accent
    {
        get => Raw.ToAccent(Settings.Accent);
        set { Settings.Accent = Raw.Of(value); SaveSettings(); ApplyTheme(); }
    }

    public Density Density
    {
        get => Raw.ToDensity(Settings.Density);
        set { Settings.Density = Raw.Of(value); SaveSettings(); ApplyTheme(); }
    }

    public AppLanguage Language
    {
        get => Raw.ToLanguage(Settings.Language);
        // Changing the language does not rebuild the theme; it updates LocState and raises
        // "Language".
        set { Settings.Language = Raw.Of(value); SaveSettings(); LocState.Chosen = value; Raise("Language"); }
    }

    public EditorMode EditorMode
    {
        get => Raw.ToEditorMode(Settings.EditorMode);
        set { Settings.EditorMode = Raw.Of(value); SaveSettings(); }
    }

    /// <summary>
    /// A missing setting is passed to Raw.ToSplitCompanion as the empty string.
    /// </summary>
    public SplitCompanion SplitCompanion => Raw.ToSplitCompanion(Settings.SplitCompanion ?? "");

    public string ProfileFirstName
    {
        get => Settings.ProfileFirstName ?? "";
        set { Settings.ProfileFirstName = value; SaveSettings(); }
    }

    public string ProfileLastName
    {
        get => Settings.ProfileLastName ?? "";
        set { Settings.ProfileLastName = value; SaveSettings(); }
    }

    // MARK: — Bereiche

    private AppViewKind _view = AppViewKind.Notes;

    public AppViewKind View
    {
        get => _view;
        set { _view = value; Raise("View"); }
    }

    public bool FocusMode { get; private set; }

    public void SetFocusMode(bool on)
    {
        FocusMode = on;
        Raise("FocusMode");
    }

    public int CaretLine { get; private set; } = 1;
    public int CaretColumn { get; private set; } = 1;

    /// <summary>
    /// Caret updates raise no Changed event.
    /// </summary>
    public void SetCaret(int line, int column) => (CaretLine, CaretColumn) = (line, column);

    // MARK: — Notizbücher

    public IReadOnlyList<Notebook> Notebooks => _notebooks;

    public string SelectedNotebookId
    {
        // An empty stored id falls back to the first notebook, or to "" when there is none. The
        // fallback is not written back to Prefs.
        get => Prefs.SelectedNotebookId.Length > 0 ? Prefs.SelectedNotebookId : _notebooks.FirstOrDefault()?.Id ?? "";
        set { Prefs.SelectedNotebookId = value; SavePrefs(); }
    }

    private Notebook? FindNotebook(string id) => _notebooks.FirstOrDefault(n => n.Id == id);

    private void Store(Notebook nb)
    {
        Db.UpsertNotebook(nb);
        // Re-reading after each upsert keeps the list in whatever order Db.Notebooks returns.
        _notebooks = Db.Notebooks();
    }

    /// <summary>Legt ein Notizbuch an; seine Id, leer bei leerem Namen.</summary>
    public string AddNotebook(string name)
    {
        // A blank name creates nothing. Otherwise the id is "nb-" plus 12 hex characters of a new
        // GUID, and the notebook goes to the end. The fourth notebook (Count 3), for example,
        // takes palette entry 3 modulo the palette length.
        if (name.Trim().Length == 0) return "";
        var nb = new Notebook
        {
            Id = "nb-" + Guid.NewGuid().ToString("N")[..12], Name = name.Trim(), Position = _notebooks.Count,
            ColorHex = SeedData.NotebookPalette[_notebooks.Count % SeedData.NotebookPalette.Length],
        };
        Store(nb);
        return nb.Id;
    }

    public void SetNotebookColor(string id, string hex)
    {
        // Unknown ids are ignored. The color is normalized, so "#A1B2C3" is stored as "a1b2c3".
        if (FindNotebook(id) is { } nb) { nb.ColorHex = hex.TrimStart('#').ToLowerInvariant(); Store(nb); }
    }

    public void SetNotebookAvatar(string id, string avatar)
    {
        if (FindNotebook(id) is { } nb) { nb.Avatar = avatar; Store(nb); }
    }

    public void MoveNotebookToFolder(string id, string folderId)
    {
        if (FindNotebook(id) is { } nb) { nb.FolderId = folderId; Store(nb); }
    }

    public Bitmap? NotebookAvatarImage(Notebook notebook)
    {
        if (notebook.Avatar.Length == 0) return null;
        // Decodes once per distinct stored string; later calls, including for a null result, hit
        // the cache.
        if (!_avatars.TryGetValue(notebook.Avatar, out var image))
            _avatars[notebook.Avatar] = image = NotebookAvatar.Decode(notebook.Avatar);
        return image;
    }

    // MARK: — Notizen

    public IReadOnlyList<Note> Notes => _notes;

    public string SelectedNoteId
    {
        get => Settings.SelectedNoteId;
        set { Settings.SelectedNoteId = value; SaveSettings(); }
    }

    public Note? SelectedNote => _notes.FirstOrDefault(n => n.Id == SelectedNoteId);

    public bool IsHelpNote(Note note) => note.NotebookId == Notebook.HelpId;

    /// <summary>Von Hand ordnen geht nur in der manuellen Sortierung.</summary>
    public bool CanReorderNotes => Prefs.NotesSort == nameof(NoteSort.Manual);

    private void Save(Note note)
    {
        // The position is the note's index in _notes, so the list must already hold the note in
        // its intended place.
        Db.UpsertNote(note, _notes.IndexOf(note));
        // Eine mit einer Datei verknüpfte Notiz schreibt ihre Datei mit.
        if (note.IsFileLinked)
        {
            // The database write has already happened, so a failed file write is only logged.
            try { File.WriteAllText(note.FilePath, note.Body); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { UiLog.Note($"file write failed: {e.Message}"); }
        }
    }

    public Note CreateNote(string type = "markdown")
    {
        var now = Database.Now;
        var note = new Note
        {
            Id = Guid.NewGuid().ToString("N"), Title = Tr.L("Neue Notiz", "New note"), Type = type,
            NotebookId = SelectedNotebookId, Created = now, Updated = now,
        };
        // The new note goes to the top, which shifts every other note by one. All positions are
        // therefore rewritten inside one transaction.
        _notes.Insert(0, note);
        Db.Transaction(() =>
        {
            for (int i = 0; i < _notes.Count; i++) Db.UpsertNote(_notes[i], i);
        });
        // Selecting through the property also saves the settings.
        SelectedNoteId = note.Id;
        return note;
    }

    public void UpdateNoteTitle(string id, string title, bool keepDate)
    {
        if (_notes.FirstOrDefault(n => n.Id == id) is not { } note) return;
        note.Title = title;
        // keepDate lets a title change leave Updated as it is.
        if (!keepDate) Touch(note);
        Save(note);
    }

    public void UpdateSelectedBody(string body)
    {
        // An unchanged body skips both Touch and Save, so Updated does not move.
        if (SelectedNote is not { } note || note.Body == body) return;
        note.Body = body;
        // Example: if Now is 100.0 and a seeded Updated is 150.0, Touch sets 150.001.
        Touch(note);
        Save(note);
    }

    /// <summary>
    /// An edit always moves the time forward, also past a seeded time later today, so that the
    /// cloud sync (the newer version wins) takes it.
    /// </summary>
    private static void Touch(Note note) => note.Updated = Math.Max(Database.Now, note.Updated + 0.001);

    public void DeleteNote(string id)
    {
        // Removes the note from the list and the database. The positions of later notes are not
        // renumbered.
        _notes.RemoveAll(n => n.Id == id);
        Db.Delete("note", id);
        if (SelectedNoteId == id) SelectedNoteId = "";
    }

    /// <summary>Neue Reihenfolge der genannten Notizen; die übrigen behalten ihre Plätze dahinter.</summary>
    public void ReorderNotes(List<string> ids)
    {
        // Every id must name a loaded note, since First throws otherwise. Example: notes A, B, C,
        // D with ids [C, A] become C, A, B, D.
        var moved = ids.Select(id => _notes.First(n => n.Id == id)).ToList();
        _notes = moved.Concat(_notes.Where(n => !ids.Contains(n.Id))).ToList();
        Db.Transaction(() =>
        {
            // Only positions are written, inside one transaction.
            for (int i = 0; i < _notes.Count; i++) Db.SetNotePosition(_notes[i].Id, i);
        });
    }

    /// <summary>Öffnet .md-Dateien als mit ihnen verknüpfte Notizen; eine schon offene wird nur gewählt.</summary>
    public void OpenFiles(IEnumerable<string> paths)
    {
        // Matches .md case-insensitively and skips paths that do not exist.
        foreach (var raw in paths.Where(p => p.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && File.Exists(p)))
        {
            // The full path lets a file reached by a relative path match the FilePath of an
            // already linked note.
            string path = Path.GetFullPath(raw);
            var note = _notes.FirstOrDefault(n => n.FilePath == path);
            if (note == null)
            {
                // CreateNote inserts the note at the top of the selected notebook, saves it and
                // selects it; path and title are set afterwards.
                note = CreateNote();
                note.FilePath = path;
                note.Title = Path.GetFileNameWithoutExtension(path);
            }
            // The body is re-read from disk even for an already open note, replacing the in-memory
            // text without touching Updated.
            note.Body = File.ReadAllText(path);
            Db.UpsertNote(note, _notes.IndexOf(note));
            // Selects the note's notebook before the note itself.
            SelectedNotebookId = note.NotebookId;
            SelectedNoteId = note.Id;
        }
        // One "Notes" event after the loop, even when no path qualified.
        Raise("Notes");
    }

    /// <summary>Nach einem Cloud-Sync: die Listen neu aus dem Fundus.</summary>
    public void Reload()
    {
        // Replaces both lists wholesale, so Note objects held elsewhere are no longer the ones in
        // the list.
        _notes = Db.Notes();
        _notebooks = Db.Notebooks();
        Raise("Notes");
    }

    // MARK: — Aufgaben, Planer

    public List<Todo> Todos() => Db.Todos();

    public List<PlannerEvent> PlannerEvents() => Db.Events();

    // MARK: — Tresor

    public List<(string Name, int Count)> VaultFolders => Vault.Folders();

    public bool SaveCredential(Credential c) => Vault.Save(c);

    public void DeleteCredential(string id) => Vault.Delete(id);

    // MARK: — KI

    public bool HasAnthropicKey => AiEdit.HasKey(Db);

    public void SetAnthropicKey(string key)
    {
        // A blank key removes the stored entry; otherwise the trimmed key is stored.
        if (key.Trim().Length == 0) Db.DeleteMeta(AiEdit.KeyMeta);
        else Db.SetMeta(AiEdit.KeyMeta, key.Trim());
        Raise("AnthropicKey");
    }

    public Task<string> RunAiEdit(string instruction, string source) => AiEdit.Run(Db, instruction, source);
}
