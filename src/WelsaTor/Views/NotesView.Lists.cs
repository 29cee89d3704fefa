using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Theme;
using WelsaTor.Views.Sheets;

namespace WelsaTor.Views;

// Notebook list, note list and the loaded note.

public partial class NotesView
{
    /// <summary>Baut Notizbuch- und Notizliste neu auf.</summary>
    public void RefreshAll()
    {
        FillNotebooks();
        FillNoteRows();
        RefreshAiButton();
    }

    private void FillNotebooks()
    {
        // Counts cover all notes of each notebook, so the search filter does not affect the
        // sidebar numbers.
        var counts = _state.Notes.GroupBy(n => n.NotebookId).ToDictionary(g => g.Key, g => g.Count());
        // The template is created once and kept across refreshes.
        NotebookList.ItemTemplate ??= new FuncDataTemplate<NotebookRow>((row, _) => BuildNotebookRow(row));
        // The help notebook is left out while the prefs hide it; its notes stay in state.
        NotebookList.ItemsSource = _state.Notebooks
            .Where(nb => !(nb.Id == Notebook.HelpId && _state.Prefs.HelpNotebookHidden))
            .Select(nb => new NotebookRow
            {
                Id = nb.Id, Name = nb.Name, Count = counts.GetValueOrDefault(nb.Id),
                IsSelected = nb.Id == _state.SelectedNotebookId, Color = new SolidColorBrush(_state.Theme.BrandColor(nb.ColorHex)),
            }).ToList();
        // The title is empty when no listed notebook matches the selection.
        NotebookTitle.Text = _state.Notebooks.FirstOrDefault(nb => nb.Id == _state.SelectedNotebookId)?.Name ?? "";
    }

    private Control BuildNotebookRow(NotebookRow? row)
    {
        // The template can be called with null data; an empty panel stands in.
        if (row == null) return new Panel();
        // This requires the row's notebook to still exist in state; First throws otherwise.
        var notebook = _state.Notebooks.First(nb => nb.Id == row.Id);
        var line = Ui.Row("Auto,*,Auto", NotebookAvatarView.Build(_state, notebook, 18, row.Color), Ui.Label(row.Name, 14, row.IsSelected),
            Ui.Mono(row.Count.ToString(), 11.5, "B.TextMute"));
        line.ColumnSpacing = 10;
        var host = new Border { Child = line, Padding = new Thickness(10, _state.Theme.NavItemPadV - 3), CornerRadius = new CornerRadius(8) };
        if (row.IsSelected) host[!Border.BackgroundProperty] = Ui.Res("B.Surface2");
        else Ui.Hoverable(host, "Transparent", "B.Surface2");
        host.PointerPressed += (_, e) =>
        {
            // Non-left clicks and clicks on the already selected notebook do nothing.
            if (!IsLeftClick(host, e) || row.Id == _state.SelectedNotebookId) return;
            // The title is committed before the selection moves away from its note.
            CommitTitle();
            _state.SelectedNotebookId = row.Id;
            RefreshAll();
            LoadSelection();
        };
        return host;
    }

    /// <summary>Erscheinungsbild, Farbe, Dichte oder Cursor sind geändert: Editor, Zeilen und Vorschau folgen sofort.</summary>
    public void ApplyTheme()
    {
        ApplyTerminalMode();
        // Clearing the signature forces FillNoteRows to rebuild. Brushes change with the theme,
        // but the signature text would not.
        _rowsSignature = "";
        RefreshAll();
        RenderPreview();
    }

    /// <summary>Die Notizen des gewählten Notizbuchs in der Sortierung der Prefs.</summary>
    private List<Note> VisibleNotes()
    {
        // Search matches title or body, ignoring case in the current culture. An empty search
        // keeps every note of the notebook.
        var notes = _state.Notes.Where(n => n.NotebookId == _state.SelectedNotebookId
            && (_search.Length == 0 || n.Title.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
                || n.Body.Contains(_search, StringComparison.CurrentCultureIgnoreCase)));
        bool up = _state.Prefs.NotesSortAscending;
        return CurrentSort switch
        {
            NoteSort.Title => (up ? notes.OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase)
                                  : notes.OrderByDescending(n => n.Title, StringComparer.CurrentCultureIgnoreCase)).ToList(),
            NoteSort.Size => (up ? notes.OrderBy(n => n.Body.Length) : notes.OrderByDescending(n => n.Body.Length)).ToList(),
            NoteSort.Manual => notes.ToList(),
            _ => (up ? notes.OrderBy(n => n.Updated) : notes.OrderByDescending(n => n.Updated)).ToList(),
        };
    }

    /// <summary>Die Sortierung aus den Prefs; unbekannt gilt das Änderungsdatum.</summary>
    private NoteSort CurrentSort => Enum.TryParse(_state.Prefs.NotesSort, out NoteSort sort) ? sort : NoteSort.Updated;

    private Note? SelectedNote() => _state.Notes.FirstOrDefault(n => n.Id == _state.SelectedNoteId);

    private NoteRow ToRow(Note n)
    {
        // Updated holds Unix seconds, possibly fractional: 1.5 becomes 1500 ms.
        var when = DateTimeOffset.FromUnixTimeMilliseconds((long)(n.Updated * 1000)).LocalDateTime;
        var (done, total) = n.TaskProgress();
        var notebook = _state.Notebooks.FirstOrDefault(nb => nb.Id == n.NotebookId);
        return new NoteRow
        {
            Id = n.Id, Title = n.Title.Length > 0 ? n.Title : Tr.L("Ohne Titel", "Untitled"), Excerpt = n.Excerpt(), Tags = n.TagString,
            Date = when.Date == DateTime.Today ? when.ToString("t", LocState.Culture) : when.ToString("d", LocState.Culture),
            AccentBrush = new SolidColorBrush(_state.Theme.BrandColor(notebook?.ColorHex ?? "6a7098")),
            Glyph = n.IsFileLinked ? Icons.Sf("link") : total > 0 ? Icons.Sf(done == total ? "checkmark.circle.fill" : "checklist") : "",
            GlyphBrush = new SolidColorBrush(done == total && total > 0 ? _state.Theme.Success : _state.Theme.TextMute),
            GlyphTip = n.IsFileLinked ? n.FilePath : $"{done}/{total}",
            IsSelected = n.Id == _state.SelectedNoteId,
        };
    }

    /// <summary>Füllt die Notizliste; unverändert bleibt sie stehen und nur die Auswahl folgt.</summary>
    private void FillNoteRows()
    {
        NotesList.ItemTemplate ??= new FuncDataTemplate<NoteRow>((_, _) => BuildNoteRow());
        var rows = VisibleNotes().Select(ToRow).ToList();
        // The signature covers only the displayed text, not brushes or selection. A pure selection
        // change therefore takes the fast path.
        string signature = string.Join("\n", rows.Select(r => $"{r.Id}\t{r.Title}\t{r.Date}\t{r.Excerpt}\t{r.Tags}\t{r.Glyph}"));
        // The ItemsSource check forces the first fill. With no visible notes the signature is
        // empty and would equal the initial value.
        if (signature == _rowsSignature && NotesList.ItemsSource != null) { SyncRowSelection(); return; }
        _rowsSignature = signature;
        NotesList.ItemsSource = rows;
    }

    private void SyncRowSelection()
    {
        // Before the first fill there are no rows to update.
        if (NotesList.ItemsSource is not IEnumerable<NoteRow> rows) return;
        foreach (var row in rows) row.IsSelected = row.Id == _state.SelectedNoteId;
    }

    /// <summary>Lädt die gewählte Notiz in Titel und Editor; ohne Wahl die erste sichtbare.</summary>
    public void LoadSelection()
    {
        var visible = VisibleNotes();
        // A selection that is not visible falls back to the first visible note, or to none when
        // the list is empty.
        if (!visible.Any(n => n.Id == _state.SelectedNoteId))
            _state.SelectedNoteId = visible.FirstOrDefault()?.Id ?? "";
        var note = SelectedNote();
        // _loading brackets the programmatic text writes, and the finally block resets it even if
        // a setter throws.
        _loading = true;
        try
        {
            SetIfChanged(TitleBox, note?.Title ?? "");
            SetIfChanged(BodyBox, note?.Body ?? "");
            // Editing is blocked without a note, for help notes, and for notes marked read-only in
            // the prefs.
            bool readOnly = note == null || _state.IsHelpNote(note) || _state.Prefs.ReadOnlyNotes.Contains(note.Id);
            BodyBox.IsReadOnly = TitleBox.IsReadOnly = readOnly;
            EditorRoot.IsEnabled = note != null;
            // The caret resets only when a different note is loaded, so reloading the same note
            // keeps its position.
            if (_loadedNoteId != note?.Id) BodyBox.CaretIndex = 0;
            _loadedNoteId = note?.Id;
        }
        finally { _loading = false; }
        SyncRowSelection();
        UpdateToolbarState();
        // While find is open, the matches are recomputed instead of rendering the preview here.
        if (_findVisible) RecomputeFind();
        else RenderPreview();
    }

    private static void SetIfChanged(TextBox box, string text)
    {
        if (box.Text != text) box.Text = text;
    }

    private static bool IsLeftClick(Control control, PointerPressedEventArgs e) =>
        e.GetCurrentPoint(control).Properties.IsLeftButtonPressed;

    /// <summary>Das Menü einer Notizzeile: drucken, löschen.</summary>
    private void OnNoteRowContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Requests from controls without a row, or for notes that no longer exist, are ignored and
        // left unhandled.
        if ((sender as Control)?.DataContext is not NoteRow row || _state.Notes.FirstOrDefault(n => n.Id == row.Id) is not { } note) return;
        e.Handled = true;
        var menu = ThemedMenu.Menu(_state.Theme, new List<MenuEntry>
        {
            new() { Title = Tr.L("Drucken …", "Print …"), Icon = "doc.text", Action = () => OpenPrint(note) },
            MenuEntry.Separator(),
            new() { Title = Tr.L("Löschen", "Delete"), Icon = "trash", Destructive = true, Action = () => OpenNoteDelete(note) },
        });
        menu.Open((Control)sender!);
    }

    /// <summary>Das Sortierung-Menü der Notizliste: die Felder, darunter die Richtung (Manuell hat keine).</summary>
    private void OnSortPressed(object? sender, PointerPressedEventArgs e)
    {
        var current = CurrentSort;
        // Every choice saves the prefs and rebuilds the lists.
        void Choose(NoteSort sort, bool ascending)
        {
            _state.Prefs.NotesSort = sort.ToString();
            _state.Prefs.NotesSortAscending = ascending;
            _state.SavePrefs();
            RefreshAll();
        }
        var entries = Enum.GetValues<NoteSort>().Select(sort => new MenuEntry
        {
            Title = sort.Label(), Icon = sort == current ? "checkmark" : null, Action = () => Choose(sort, _state.Prefs.NotesSortAscending),
        }).ToList();
        // Manual order has no direction, so the direction entries are omitted.
        if (current != NoteSort.Manual)
        {
            entries.Add(MenuEntry.Separator());
            // Descending is listed before ascending.
            foreach (bool ascending in new[] { false, true })
                entries.Add(new() { Title = current.DirectionLabel(ascending), Icon = ascending == _state.Prefs.NotesSortAscending ? "checkmark" : null, Action = () => Choose(current, ascending) });
        }
        ThemedMenu.Menu(_state.Theme, entries).Open(SortButton);
    }

    private async void OpenPrint(Note note)
    {
        // The print sheet needs an owning window; without one nothing happens.
        if (TopLevel.GetTopLevel(this) is Window w) await PrintSheet.Open(w, _state, note, BuildPalette());
    }

    /// <summary>Fokusmodus: Notizbücher und Liste treten zurück, der Editor bekommt die Breite.</summary>
    public void ApplyFocusMode()
    {
        bool focus = _state.FocusMode;
        SidebarColumn.IsVisible = NotesColumn.IsVisible = !focus;
        // Focus mode collapses both columns to zero, and the list's minimum width drops to zero so
        // that zero width can hold.
        NotesRoot.ColumnDefinitions[0].Width = new GridLength(focus ? 0 : 210);
        // Leaving focus mode restores the saved list width, or the default.
        NotesRoot.ColumnDefinitions[1].Width = new GridLength(focus ? 0 : _state.Settings.NoteListWidth ?? ListDefaultWidth);
        NotesRoot.ColumnDefinitions[1].MinWidth = focus ? 0 : ListMinWidth;
        if (_listSplitter != null) _listSplitter.IsVisible = !focus;
        BtnFocusMode.Classes.Set("active", focus);
    }
}
