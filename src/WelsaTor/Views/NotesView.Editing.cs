/*
 * Handles note-list and editor interaction. It creates notebooks through a sheet dialog. It moves
 * through notes by keyboard with a delayed load, and reorders notes by drag and drop with a drop
 * line placed on a canvas layer. It commits or reverts titles, pushes body edits into `_state`,
 * and confirms deletes. It also switches editor modes, tracks the caret's line and column, draws a
 * custom block caret, and inserts Markdown from the toolbar. The handlers share `_state`,
 * `_loadedNoteId` and the `_loading` flag. `CommitTitle` must run before the selection changes,
 * because it writes `TitleBox` into the note that was last loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Threading;
using WelsaTor.Views.Sheets;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Services;
using System.IO.Compression;
using System.Text.Json;
using Avalonia.VisualTree;

namespace WelsaTor.Views;

// Adding and reordering notes, title and body edits, deletion, view modes, caret, toolbar state
// and Markdown insertion.
public partial class NotesView : UserControl
{
    // Legt ein neues Notizbuch an, optional direkt in einem Ordner.
    public async void OpenNewNotebook(string folderId = "")
    {
        var win = TopLevel.GetTopLevel(this) as Window; if (win == null) return;
        var res = await NotebookSheet.Ask(win, _state,
            Tr.L("Neues Notizbuch", "New notebook"), "", NbColors[0], "");
        // A null result means the dialog was cancelled, so nothing is created or refreshed.
        if (res == null) return;
        var newId = _state.AddNotebook(res.ResultName);
        // An empty id from `AddNotebook` skips color, avatar, folder and selection, yet the view
        // still refreshes below.
        if (newId.Length > 0)
        {
            _state.SetNotebookColor(newId, res.ResultColor);
            if (res.ResultAvatar.Length > 0) _state.SetNotebookAvatar(newId, res.ResultAvatar);
            // With the default empty `folderId` the notebook is not moved into any folder.
            if (folderId.Length > 0) _state.MoveNotebookToFolder(newId, folderId);
            _state.SelectedNotebookId = newId;
        }
        RefreshAll(); LoadSelection();
    }

    private void OnAddNotebookPressed(object? sender, PointerPressedEventArgs e)
        => OpenNewNotebook();

    /// <summary>
    /// Target examples: with 10 rows and index 7, PageDown gives min(9, 12) = 9. If the selected
    /// note is not in the list (idx -1), Up gives the last row and Down gives row 0.
    /// </summary>
    private void OnNoteListKey(object? sender, KeyEventArgs e)
    {
        if (NotesList.ItemsSource is not IEnumerable<NoteRow> en) return;
        var rows = en.ToList();
        if (rows.Count == 0) return;
        var idx = rows.FindIndex(r => r.Id == _state.SelectedNoteId);
        var target = e.Key switch
        {
            Key.Up       => Math.Max(0, (idx < 0 ? rows.Count : idx) - 1),
            Key.Down     => Math.Min(rows.Count - 1, idx + 1),
            Key.Home     => 0,
            Key.End      => rows.Count - 1,
            Key.PageUp   => Math.Max(0, idx - 5),
            Key.PageDown => Math.Min(rows.Count - 1, idx + 5),
            _ => -1,
        };
        // Keys outside the switch stay unhandled, so other handlers still receive them.
        if (target < 0) return;
        e.Handled = true;
        // The key is consumed even when nothing moves, such as Up on the first row.
        if (target == idx) return;
        // This still targets the previously loaded note, because `LoadSelection` is deferred by
        // the timer below.
        CommitTitle();
        // Kein Reload pro Pfeiltaste: die Notiz erst nach kurzer Ruhe laden.
        _state.SelectedNoteId = rows[target].Id;
        SyncRowSelection();
        var ctr = NotesList.ContainerFromIndex(target);
        if (ctr != null) ctr.BringIntoView();
        UiLog.Note($"keynav -> '{rows[target].Title}'");
        // Each key restarts the timer, so the note loads only after 220 ms with no further
        // navigation key; holding an arrow key skips the notes in between.
        _navSettle?.Stop();
        _navSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _navSettle.Tick += (_, _) =>
        {
            _navSettle?.Stop(); _navSettle = null;
            LoadSelection();                        // idle: gewählte Notiz nachladen
        };
        _navSettle.Start();
    }

    /// <summary>
    /// Pointer move and release are watched on the scroll viewer, while drag-over, drop and leave
    /// are handled on the list itself.
    /// </summary>
    private void InstallNoteDrag()
    {
        NotesScroll.PointerMoved += OnNoteItemMoved;
        NotesScroll.PointerReleased += OnNoteItemReleased;
        DragDrop.SetAllowDrop(NotesList, true);
        NotesList.AddHandler(DragDrop.DragOverEvent, OnNoteListDragOver);
        NotesList.AddHandler(DragDrop.DropEvent, OnNoteListDrop);
        NotesList.AddHandler(DragDrop.DragLeaveEvent, OnNotesDragLeave);
    }

    /// Zeigt die Drop-Linie nach dem nächsten Layout über der Zeile mit diesem Index.
    public void PreviewDropMark(int index)
    {
        // The row container may not exist until the next layout pass. The handler removes itself
        // first, so it runs once, and it hides the bar if the row is missing or lies outside
        // `DropLayer`.
        EventHandler? once = null;
        once = (_, _) =>
        {
            LayoutUpdated -= once;
            var ctr = NotesList.ContainerFromIndex(index);
            if (ctr == null) { DropBar.IsVisible = false; return; }
            var pt = ctr.TranslatePoint(new Point(0, 0), DropLayer);
            if (pt == null) { DropBar.IsVisible = false; return; }
            var y = pt.Value.Y - 1.5;
            if (y < 0 || y > DropLayer.Bounds.Height) { DropBar.IsVisible = false; return; }
            DropBar.Width = DropLayer.Bounds.Width;
            Canvas.SetLeft(DropBar, 0);
            Canvas.SetTop(DropBar, y - DropBar.Height / 2);
            DropBar.IsVisible = true;
        };
        LayoutUpdated += once;
    }

    private void ClearDropMarks()
    {
        DropBar.IsVisible = false;
    }

    /// Zeilen-Container + Seite unter dem Zeiger, sonst null.
    private (NoteRow Row, Control Ctr, bool Above)? RowUnder(DragEventArgs e)
    {
        // Walks up from the event source to the first control whose `DataContext` is a `NoteRow`,
        // so child elements of a row count as that row. `Above` is true in the upper half; for
        // example, y 15 in a 40-high row gives `Above`.
        var v = e.Source as Visual;
        while (v != null && !(v is Control c && c.DataContext is NoteRow)) v = v.GetVisualParent();
        if (v is not Control ctr || ctr.DataContext is not NoteRow row)
            return null;
        var y = e.GetPosition(ctr).Y;
        return (row, ctr, y < ctr.Bounds.Height / 2);
    }

    /// Setzt die Drop-Linie über oder unter den Zeilen-Container.
    private void ShowDropBar(Control host, bool above)
    {
        var pt = host.TranslatePoint(new Point(0, 0), DropLayer);
        if (pt == null) return;
        // The line sits 1.5 above the row's top or 1.5 below its bottom and is then centered.
        // Example: row at y 100, height 40, bar height 3, below gives 141.5 − 1.5 = 140.
        var y = above ? pt.Value.Y - 1.5 : pt.Value.Y + host.Bounds.Height + 1.5;
        y -= DropBar.Height / 2;
        if (y < 0 || y > DropLayer.Bounds.Height) { DropBar.IsVisible = false; return; }
        DropBar.Width = DropLayer.Bounds.Width;
        Canvas.SetLeft(DropBar, 0);
        Canvas.SetTop(DropBar, y);
        DropBar.IsVisible = true;
    }

    private void OnNoteListDragOver(object? sender, DragEventArgs e)
    {
        // The payload is the dragged note's id under `NoteDragFormat`. Any other data, or a state
        // where reordering is disabled, refuses the drop.
        var id = e.Data.Get(NoteDragFormat) as string;
        if (id == null || !_state.CanReorderNotes)
        { e.DragEffects = DragDropEffects.None; ClearDropMarks(); e.Handled = true; return; }
        // Hovering over the dragged row itself shows no line, but the effect stays Move.
        if (RowUnder(e) is { } t && t.Row.Id != id)
            ShowDropBar(t.Ctr, t.Above);
        else ClearDropMarks();
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnNoteListDrop(object? sender, DragEventArgs e)
    {
        ClearDropMarks();
        e.Handled = true;
        var id = e.Data.Get(NoteDragFormat) as string;
        if (id == null || !_state.CanReorderNotes) return;
        // A drop outside any row, or onto the dragged row itself, changes nothing.
        if (RowUnder(e) is not { } t || t.Row.Id == id) return;
        // Notiz VOR (obere Hälfte) oder NACH (untere Hälfte) der Zeile
        // unter dem Zeiger einfügen.
        var list = VisibleNotes().Select(n => n.Id).ToList();
        // Example: visible [A,B,C,D], with A dropped on C's lower half. Removing A gives [B,C,D],
        // C is at 1, and A is inserted at 2, giving [B,C,A,D]. The target index is looked up after
        // removal so the insert position is correct.
        var from = list.IndexOf(id);
        if (from < 0) return;
        list.RemoveAt(from);
        var tgt = list.IndexOf(t.Row.Id);
        if (tgt < 0) return;
        list.Insert(t.Above ? tgt : tgt + 1, id);
        // Only the ids of the visible notes are passed, in their new order.
        _state.ReorderNotes(list);
        RefreshAll();
    }

    private void OnNoteRowPressed(object? sender, PointerPressedEventArgs e)
    {
        var row = (sender as Control)?.DataContext as NoteRow; if (row == null) return;
        // The press position and id are kept as a possible drag start for the move handler.
        _notePressAt = e.GetPosition(NotesScroll);          // möglicher Drag-Start
        _notePressId = row.Id;
        // Focusing the list lets the arrow keys reach `OnNoteListKey`.
        NotesList.Focus();
        // Pressing the note that is already selected and loaded skips the reload.
        if (row.Id == _state.SelectedNoteId && _loadedNoteId == row.Id) return;
        UiLog.Note($"row pressed -> '{row.Title}'");
        CommitTitle();
        _state.SelectedNoteId = row.Id;
        LoadSelection();
        SyncRowSelection();
    }

    public void NewNote(string type = "markdown")
    {
        _state.CreateNote(type);
        RefreshAll(); LoadSelection();
        // The whole title is selected, so typing replaces it.
        TitleBox.Focus(); TitleBox.SelectAll();     // Fokus in den Titel
    }

    private void OnNewNotePressed(object? sender, PointerPressedEventArgs e)
        => NewNote();

    /// <summary>
    /// Writes `TitleBox` into the note in `_loadedNoteId`, not `SelectedNoteId`, so a changed
    /// selection that is not yet loaded still saves to the right note. An unchanged title writes
    /// nothing, and the list refresh is posted so it runs after the current event.
    /// </summary>
    public void CommitTitle()
    {
        var id = _loadedNoteId;
        if (id == null) return;
        var note = _state.Notes.FirstOrDefault(n => n.Id == id);
        if (note == null) return;
        var title = TitleBox.Text ?? "";
        if (title == note.Title) return;
        _state.UpdateNoteTitle(id, title, false);
        Dispatcher.UIThread.Post(RefreshListOnly);
    }

    private void OnTitleLostFocus(object? sender, RoutedEventArgs e)
        => CommitTitle();

    private void OnTitleKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter commits and moves focus to the body. Escape restores the stored title and discards
        // the typing. Other keys pass through.
        switch (e.Key)
        {
            case Key.Enter:
                CommitTitle();
                BodyBox.Focus();
                e.Handled = true;
                return;
            case Key.Escape:
            {   // Titel auf den gespeicherten Stand zurücksetzen
                var id = _loadedNoteId;
                if (id == null) return;
                var note = _state.Notes.FirstOrDefault(n => n.Id == id);
                if (note == null) return;
                SetIfChanged(TitleBox, note.Title);
                e.Handled = true;
                return;
            }
        }
    }

    private void OnBodyChanged(object? sender, TextChangedEventArgs e)
    {
        // While `_loading` is set, text changes come from code rather than the user and are not
        // stored.
        if (_loading || SelectedNote() == null) return;
        _state.UpdateSelectedBody(BodyBox.Text ?? "");
        RefreshListOnly();
        RenderPreview();
    }

    /// <summary>
    /// The previous flag value is restored rather than false, so a call during a load keeps the
    /// flag set.
    /// </summary>
    private void RefreshListOnly()
    {
        var wasLoading = _loading;
        _loading = true;
        try { FillNoteRows(); }
        finally { _loading = wasLoading; }
    }

    private async void OpenNoteDelete(Note note)
    {
        // The id is parked in `_pendingDeleteNote`. If confirmation is switched off in the prefs,
        // the delete runs at once.
        _pendingDeleteNote = note.Id;
        if (!_state.Prefs.ConfirmDeleteNote) { ConfirmNoteDelete(false); return; }
        var win = TopLevel.GetTopLevel(this) as Window; if (win == null) return;
        var (ok, dontAsk) = await ConfirmSheet.AskWithOptOut(win,
            Tr.L("Notiz löschen", "Delete note"),
            Tr.L("„" + note.Title + "“ wird gelöscht. Das kann nicht rückgängig gemacht werden.",
                 "“" + note.Title + "” will be deleted. This cannot be undone."),
            null);
        // Cancelling clears the pending id so a later `ConfirmNoteDelete` does nothing.
        if (!ok) { _pendingDeleteNote = null; return; }
        ConfirmNoteDelete(dontAsk);
    }

    private void ConfirmNoteDelete(bool dontAskAgain)
    {
        var id = _pendingDeleteNote;
        if (id == null) return;
        // The opt-out is saved to the prefs before the note is deleted.
        if (dontAskAgain) { _state.Prefs.ConfirmDeleteNote = false; _state.Prefs.Save(); }
        _state.DeleteNote(id);
        _pendingDeleteNote = null;
        RefreshAll(); LoadSelection();
    }

    private void OnSegSourcePressed(object? sender, RoutedEventArgs e)
        => SetEditorMode(EditorMode.Source);

    /// <summary>
    /// The split button toggles: pressing it while in split mode returns to source mode.
    /// </summary>
    private void OnSegSplitPressed(object? sender, RoutedEventArgs e)
        => SetEditorMode(_state.EditorMode == EditorMode.Split ? EditorMode.Source : EditorMode.Split);

    private void OnSegPreviewPressed(object? sender, RoutedEventArgs e)
        => SetEditorMode(EditorMode.Preview);

    private bool HasSelection => BodyBox.SelectionStart != BodyBox.SelectionEnd;

    private void OnBodyBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Caret and text changes update the status line and block caret; selection changes update
        // the toolbar buttons.
        if (e.Property == TextBox.CaretIndexProperty || e.Property == TextBox.TextProperty)
        {
            UpdateCaretStatus();
            UpdateBlockCaret();
        }
        if (e.Property == TextBox.SelectionStartProperty || e.Property == TextBox.SelectionEndProperty)
            UpdateToolbarEnabled();
    }

    private void UpdateCaretStatus()
    {
        var text = BodyBox.Text ?? "";
        var caret = Math.Clamp(BodyBox.CaretIndex, 0, text.Length);
        var line = 1;
        var lineStart = 0;
        for (var i = 0; i < caret; i++)
            if (text[i] == '\n') { line++; lineStart = i + 1; }
        _state.SetCaret(line, caret - lineStart + 1);
        CaretMoved(line);
    }

    private IBrush CaretBrush()
    {
        // Modes other than Accent use white on a dark appearance and black otherwise.
        if (Raw.ToCaretColorMode(_state.Prefs.CaretColorMode) != CaretColorMode.Accent)
            return new SolidColorBrush(_state.Theme.Appearance == Appearance.Dark ? Colors.White : Colors.Black);
        return new SolidColorBrush(_state.Theme.Primary);
    }

    /// <summary>
    /// In block shape the native caret is made transparent and `BlockCaret` is drawn on
    /// `CaretLayer`, blinking on a 0.56 s timer. In other shapes `BlockCaret` stays hidden. The old
    /// timer is stopped first, so repeated calls don't leave several timers running.
    /// </summary>
    public void ApplyCaretSettings()
    {
        var brush = CaretBrush();
        var block = Raw.ToCaretShape(_state.Prefs.CaretShape) == CaretShape.Block;
        BodyBox.CaretBrush = block ? Brushes.Transparent : brush;
        BlockCaret.Background = brush;
        BlockCaret.IsVisible = false;
        _caretBlink?.Stop();
        if (!block) return;
        // The text presenter is searched once and cached in `_bodyPresenter`.
        _bodyPresenter ??= BodyBox.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        UpdateBlockCaret();
        _caretBlink = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.56) };
        _caretBlink.Tick += OnCaretTick;
        _caretBlink.Start();
    }

    private void UpdateBlockCaret()
    {
        if (Raw.ToCaretShape(_state.Prefs.CaretShape) != CaretShape.Block) return;
        _bodyPresenter ??= BodyBox.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        var layout = _bodyPresenter?.TextLayout;
        if (layout == null) return;
        var text = BodyBox.Text ?? "";
        var caret = Math.Clamp(BodyBox.CaretIndex, 0, text.Length);
        // The caret rectangle often has zero width. In that case the width is taken as the
        // distance to the next character; at the text end or before a newline it falls back to 0.6
        // × font size (8.4 at size 14). Height falls back to 1.35 × font size.
        var rect = layout.HitTestTextPosition(caret);
        var width = rect.Width;
        if (width < 3 && caret < text.Length && text[caret] != '\n')
            width = layout.HitTestTextPosition(caret + 1).X - rect.X;
        if (width < 3) width = BodyBox.FontSize * 0.6;
        // Layout coordinates are relative to the presenter, so they are translated into
        // `CaretLayer` space.
        var origin = _bodyPresenter!.TranslatePoint(new Point(0, 0), CaretLayer) ?? new Point(0, 0);
        Canvas.SetLeft(BlockCaret, origin.X + rect.X);
        Canvas.SetTop(BlockCaret, origin.Y + rect.Y);
        BlockCaret.Width = width;
        BlockCaret.Height = rect.Height > 1 ? rect.Height : BodyBox.FontSize * 1.35;
        // The block shows only while the body has focus.
        BlockCaret.IsVisible = BodyBox.IsFocused;
    }

    private void CaretMoved(int line)
    {
        // Only line changes count, and the preview re-renders 450 ms after the last one when
        // follow mode is on. Each change cancels the previous wait, the cancelled delay's
        // exception is swallowed, and rendering is marshalled back to the UI thread.
        if (line == _caretLine) return;
        _caretLine = line;
        if (!PreviewFollowsCaretNow) return;
        _caretDebounce?.Cancel();
        var cts = new CancellationTokenSource();
        _caretDebounce = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(450, cts.Token).ConfigureAwait(false);
                if (!cts.Token.IsCancellationRequested)
                    await Dispatcher.UIThread.InvokeAsync(() => RenderPreview());
            }
            catch (OperationCanceledException) { }
        });
    }

    private void OnPvFollowPressed(object? sender, RoutedEventArgs e)
    {
        // The toggle is saved at once, then the preview theme and content are refreshed.
        _state.Prefs.PreviewFollowsCaret = !_state.Prefs.PreviewFollowsCaret;
        _state.SavePrefs();
        UpdatePreviewTheme();
        RenderPreview();
    }

    private void UpdateToolbarState()
    {
        var note = SelectedNote();
        // The toolbar is dimmed to 0.35 and ignores clicks in preview mode or when a help note is
        // selected.
        var enabled = _state.EditorMode != EditorMode.Preview && (note == null || !_state.IsHelpNote(note));
        ToolbarRow.Opacity = enabled ? 1 : 0.35;
        ToolbarRow.IsHitTestVisible = enabled;
    }

    private void UpdateToolbarEnabled()
    {
        var sel = HasSelection;
        // While text is selected, link, list and checkbox get the "disabled" style class.
        BtnLink.Classes.Set("disabled", sel);
        BtnList.Classes.Set("disabled", sel);
        BtnCheckbox.Classes.Set("disabled", sel);
    }

    private void SetBody(string newText, int selStart, int selEnd)
    {
        // The selection is set after the text, so its indexes refer to the new text.
        BodyBox.Text = newText;
        BodyBox.Focus();
        BodyBox.SelectionStart = selStart;
        BodyBox.SelectionEnd = selEnd;
    }

    private void InsertInline(string pre, string suf, string placeholder)
    {
        var text = BodyBox.Text ?? "";
        // The selection is normalized because `SelectionStart` can exceed `SelectionEnd` when
        // selecting backwards.
        var start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        var end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        if (start != end)
        {   // Auswahl umschließen
            // With a selection, the text is wrapped and stays selected inside the markers.
            // Example: "hello world" with "world" (6..11) bolded becomes "hello **world**", with
            // 8..13 selected.
            var sel = text.Substring(start, end - start);
            SetBody(text[..start] + pre + sel + suf + text[end..],
                start + pre.Length, start + pre.Length + sel.Length);
            return;
        }
        // Without a selection the placeholder is inserted and selected; for example, italic at
        // caret 0 gives "*italic*" with 1..7 selected.
        SetBody(text.Insert(start, pre + placeholder + suf),
            start + pre.Length, start + pre.Length + placeholder.Length);
    }

    private void InsertBlock(string snippet, int selOffset, int selLen)
    {
        var text = BodyBox.Text ?? "";
        var caret = Math.Clamp(BodyBox.CaretIndex, 0, text.Length);
        var shift = 0;
        // A newline is prepended when the caret is mid-line, and `shift` keeps the selection
        // offset aligned. Example: "ab", caret 2, quote gives "\n> Quote", selStart 2+1+2 = 5,
        // selecting "Quote".
        if (caret > 0 && text[caret - 1] != '\n') { snippet = "\n" + snippet; shift = 1; }
        // With `selLen` 0 the caret lands right after the inserted snippet.
        var selStart = selLen > 0 ? caret + shift + selOffset : caret + snippet.Length;
        SetBody(text.Insert(caret, snippet), selStart, selLen > 0 ? selStart + selLen : selStart);
    }

    private void ApplyLinePrefix(string prefix)
    {
        var text = BodyBox.Text ?? "";
        var start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        var end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        // Only the line holding the selection start is prefixed. `LastIndexOf` returns -1 when
        // there is no earlier newline, which gives 0, and the selection shifts by the prefix
        // length.
        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        SetBody(text.Insert(lineStart, prefix), start + prefix.Length, end + prefix.Length);
    }

    public void InsertMarkdown(MarkdownFormat f)
    {
        // Nothing is inserted while the editor is hidden or read-only, and `_lastFormat` then
        // stays unchanged.
        if (!EditorRoot.IsVisible || BodyBox.IsReadOnly) return;
        _lastFormat = f;
        switch (f)
        {
            case MarkdownFormat.Bold:
                InsertInline("**", "**", Tr.L("fett", "bold"));
                return;
            case MarkdownFormat.Italic:
                InsertInline("*", "*", Tr.L("kursiv", "italic"));
                return;
            case MarkdownFormat.Code:
                InsertInline("`", "`", "Code");
                return;
            case MarkdownFormat.Heading1:
                ApplyHeading(1);
                return;
            case MarkdownFormat.Heading2:
                ApplyHeading(2);
                return;
            case MarkdownFormat.Heading3:
                ApplyHeading(3);
                return;
            case MarkdownFormat.Link:
            {
                var text = BodyBox.Text ?? "";
                var caret = Math.Clamp(BodyBox.CaretIndex, 0, text.Length);
                // Inserts a link template and selects its "Text" part (caret+1 to caret+5).
                SetBody(text.Insert(caret, "[Text](https://)"), caret + 1, caret + 5);
                return;
            }
            case MarkdownFormat.Quote:
                // With a selection, the first selected line gets the quote prefix; otherwise a
                // quote block is inserted with its word selected.
                if (HasSelection) { ApplyLinePrefix("> "); return; }
                InsertBlock("> " + Tr.L("Zitat", "Quote"), 2, Tr.L("Zitat", "Quote").Length);
                return;
            case MarkdownFormat.List:
                InsertBlock(Tr.L("- Punkt\n  - Unterpunkt\n- Punkt", "- Item\n  - Subitem\n- Item"), 0, 0);
                return;
            case MarkdownFormat.Checkbox:
                InsertBlock("- [ ] ", 0, 0);
                return;
            default:
                return;
        }
    }

    private void RepeatLastFormat()
    {
        // Repeats the last applied format; it does nothing before any format has been used.
        if (_lastFormat is { } f) InsertMarkdown(f);
    }
}
