/*
 * Switches the note editor between source, split and preview layouts, adds the two draggable
 * column splitters, sets the toolbar glyphs and redraws the Markdown preview. SetEditorMode does
 * most of the work: it shows or hides the panes, sizes the PanesGrid columns from the saved split
 * fraction, marks the active segment and calls RenderPreview. The editor splitter's drag handler
 * saves a new fraction and then calls SetEditorMode again. RenderPreview rebuilds the preview with
 * a Palette from BuildPalette, then either highlights preview-search matches or scrolls to the
 * block under the caret. OnAiPressed sends the selection, or the whole body, to AiEditSheet and
 * puts the answer back into the text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Theme;
using WelsaTor.Views.Sheets;

namespace WelsaTor.Views;

// Editor modes, splitters, glyphs and the rendered preview.

public partial class NotesView
{
    public void SetEditorMode(EditorMode mode)
    {
        _state.EditorMode = mode;
        SourcePane.IsVisible = mode != EditorMode.Preview;
        PreviewPane.IsVisible = mode != EditorMode.Source;
        // A missing saved fraction gives 0.5, and any stored value is kept between EditorSplitMin
        // and EditorSplitMax.
        double fraction = Math.Clamp(_state.Settings.EditorSplitFraction ?? 0.5, EditorSplitMin, EditorSplitMax);
        var cols = PanesGrid.ColumnDefinitions;
        // Column 0 is the source, column 1 holds the splitter and column 2 is the preview. In
        // split mode the star widths are fraction and 1 - fraction, so 0.6 gives 0.6* and 0.4*, a
        // 60/40 share of the width left after column 1. In a single mode the visible column gets
        // 1* and the hidden one gets zero pixels.
        cols[0].Width = mode == EditorMode.Preview ? new GridLength(0) : new GridLength(mode == EditorMode.Split ? fraction : 1, GridUnitType.Star);
        cols[2].Width = mode == EditorMode.Source ? new GridLength(0) : new GridLength(mode == EditorMode.Split ? 1 - fraction : 1, GridUnitType.Star);
        // _editorSplitter stays null until InstallSplitters has run, so this step is skipped
        // before then.
        if (_editorSplitter != null) _editorSplitter.IsVisible = mode == EditorMode.Split;
        SegSource.Classes.Set("active", mode == EditorMode.Source);
        SegSplit.Classes.Set("active", mode == EditorMode.Split);
        SegPreview.Classes.Set("active", mode == EditorMode.Preview);
        UpdateToolbarState();
        // Called last so the preview is drawn after its pane is shown; RenderPreview returns at
        // once when the preview is hidden.
        RenderPreview();
    }

    /// <summary>Ziehbare Trenner: Notizliste ↔ Editor und Quelle ↔ Vorschau; die Breiten bleiben gespeichert.</summary>
    private void InstallSplitters()
    {
        // Without a saved width the list uses ListDefaultWidth, and the width is clamped to the
        // same bounds that MinWidth and MaxWidth then apply to dragging.
        NotesRoot.ColumnDefinitions[1].Width = new GridLength(Math.Clamp(_state.Settings.NoteListWidth ?? ListDefaultWidth, ListMinWidth, ListMaxWidth));
        NotesRoot.ColumnDefinitions[1].MinWidth = ListMinWidth;
        NotesRoot.ColumnDefinitions[1].MaxWidth = ListMaxWidth;
        // The splitter sits on the right edge of column 1, the note list, as a 4-pixel transparent
        // strip.
        _listSplitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(_listSplitter, 1);
        NotesRoot.Children.Add(_listSplitter);
        _listSplitter.DragCompleted += (_, _) =>
        {
            // The width is saved only when a drag ends, using the laid-out ActualWidth.
            _state.Settings.NoteListWidth = NotesRoot.ColumnDefinitions[1].ActualWidth;
            _state.Settings.Save(_state.Db);
        };

        _editorSplitter = new GridSplitter { Width = 5, Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns };
        // This binds Background to what Ui.Res gives for "B.Border", which replaces the
        // transparent brush set just above.
        _editorSplitter[!GridSplitter.BackgroundProperty] = Ui.Res("B.Border");
        Grid.SetColumn(_editorSplitter, 1);
        PanesGrid.Children.Add(_editorSplitter);
        _editorSplitter.DragCompleted += (_, _) =>
        {
            // The split is stored as a share of the pixel widths, so left 600 and right 400 give
            // 0.6. If both are zero the handler returns to avoid dividing 0 by 0.
            double left = PanesGrid.ColumnDefinitions[0].ActualWidth, right = PanesGrid.ColumnDefinitions[2].ActualWidth;
            if (left + right <= 0) return;
            _state.Settings.EditorSplitFraction = Math.Clamp(left / (left + right), EditorSplitMin, EditorSplitMax);
            _state.Settings.Save(_state.Db);
            // Calling SetEditorMode again turns the columns back into star widths from the stored,
            // clamped fraction.
            SetEditorMode(_state.EditorMode);
        };
    }

    private void ApplyIconGlyphs()
    {
        // Each pair is a toolbar or find-bar button and the glyph it shows, drawn at 15 ×
        // Icons.SizeFactor.
        foreach (var (button, glyph) in new (ContentControl, string)[]
        {
            (BtnBold, Icons.Bold), (BtnItalic, Icons.Italic), (BtnCode, Icons.Code), (BtnHeading, Icons.Heading),
            (BtnLink, Icons.Link), (BtnList, Icons.List), (BtnCheckbox, Icons.Checkbox), (BtnQuote, Icons.Quote),
            (BtnAi, Icons.Sf("wand.and.stars")), (BtnFocusMode, Icons.Focus), (BtnDisplay, Icons.Sf("slider.horizontal.3")),
            (BtnPvFollow, Icons.FollowCaret), (FindPrev, Icons.Sf("chevron.up")), (FindNext, Icons.Sf("chevron.down")),
            (FindClose, Icons.Sf("xmark")), (PvFindPrev, Icons.Sf("chevron.up")), (PvFindNext, Icons.Sf("chevron.down")),
            (PvFindClose, Icons.Sf("xmark")),
        })
            SetGlyphContent(button, glyph, 15 * Icons.SizeFactor);
        AddNotebookGlyph.Text = Icons.Sf("plus");
        NewNoteGlyph.Text = Icons.Sf("pencil");
        SortGlyph.Text = Icons.Sf("chevron.up.chevron.down");
        TerminalGlyph.Text = Icons.Terminal;
    }

    /// <summary>
    /// Any stored appearance other than "dark" renders the preview light.
    /// </summary>
    private bool PreviewIsDark => _state.Prefs.PreviewAppearance == "dark";

    /// <summary>Die Vorschau folgt dem Cursor nur, wenn sie neben dem Editor steht.</summary>
    private bool PreviewFollowsCaretNow => _state.Prefs.PreviewFollowsCaret && PreviewPane.IsVisible && SourcePane.IsVisible;

    private void UpdatePreviewTheme()
    {
        // The preview background follows the preview's own light/dark choice, not the app theme,
        // but uses the app's accent and density.
        PreviewBack.Background = new SolidColorBrush(new AppTheme(PreviewIsDark ? Appearance.Dark : Appearance.Light, _state.Accent, _state.Density).Surface);
        SetGlyphContent(BtnPvAppearance, PreviewIsDark ? Icons.DarkMode : Icons.LightMode, 15 * Icons.SizeFactor);
        BtnPvFollow.Classes.Set("active", _state.Prefs.PreviewFollowsCaret);
    }

    /// <summary>Farben der Vorschau aus ihrem eigenen Hell/Dunkel, Schriften aus den Prefs.</summary>
    private Palette BuildPalette()
    {
        // This builds the same AppTheme as UpdatePreviewTheme, so the text colours match the
        // preview background. New brushes are created on each call.
        var t = new AppTheme(PreviewIsDark ? Appearance.Dark : Appearance.Light, _state.Accent, _state.Density);
        // If ReadingFamily gives null, headings and body text use FontFamily.Default. The mono
        // font has no such fallback here.
        var reading = SelectableFonts.ReadingFamily(_state.Prefs.PreviewReadingFont) ?? FontFamily.Default;
        return new Palette
        {
            Text = new SolidColorBrush(t.Text), TextDim = new SolidColorBrush(t.TextDim), TextMute = new SolidColorBrush(t.TextMute),
            Primary = new SolidColorBrush(t.Primary), Border = new SolidColorBrush(t.Border), Surface2 = new SolidColorBrush(t.Surface2),
            CodeBg = new SolidColorBrush(t.CodeBg), Display = reading, Body = reading,
            Mono = SelectableFonts.EditorFamily(_state.Prefs.EditorMonoFont),
        };
    }

    /// <summary>
    /// Zeichnet die Vorschau der gewählten Notiz. Treffer der Vorschau-Suche werden hinterlegt, der
    /// aktive kommt ins Bild; sonst folgt sie dem Block unter dem Cursor.
    /// </summary>
    private void RenderPreview()
    {
        // Nothing is redrawn while the preview is hidden; SetEditorMode redraws it when the
        // preview is shown again.
        if (!PreviewPane.IsVisible) return;
        var note = SelectedNote();
        string body = note?.Body ?? "";
        // The font scale is relative to 15, so a PreviewFontSize of 18 renders at 1.2. Later steps
        // index the returned blocks and PreviewPanel.Children by the same position, with bounds
        // checks against the child count.
        var blocks = MarkdownRenderer.Render(PreviewPanel, body, BuildPalette(), _state.Prefs.PreviewFontSize / 15.0);
        // An empty id marks that no note was selected.
        _previewNoteId = note?.Id ?? "";
        _activeBlock = null;
        var soft = this.Res<IBrush>("B.AccentSoft");
        // An open preview search takes precedence over following the caret. The return below skips
        // caret following and leaves _followedBlock unchanged.
        if (_findVisible && _findInPreview && _findMatches.Count > 0)
        {
            // _findMatches holds child indices. Indices beyond the rendered children are skipped.
            foreach (int i in _findMatches.Where(i => i < PreviewPanel.Children.Count))
                Highlight(PreviewPanel.Children[i], soft);
            // _findIndex must be a valid position in _findMatches. The current match is painted
            // with the caution brush on top of the accent one.
            if (_findMatches[_findIndex] < PreviewPanel.Children.Count)
            {
                _activeBlock = PreviewPanel.Children[_findMatches[_findIndex]];
                Highlight(_activeBlock, this.Res<IBrush>("B.CautionSoft"));
                // Posting at Background priority lets the new children be laid out before
                // BringIntoView runs. The lambda reads _activeBlock when it runs, not when it was
                // posted.
                Dispatcher.UIThread.Post(() => _activeBlock?.BringIntoView(), DispatcherPriority.Background);
            }
            return;
        }
        if (!PreviewFollowsCaretNow) { _followedBlock = null; return; }
        // Blocks are compared with _caretLine - 1, so a _caretLine of 5 picks the last block whose
        // Line is 4 or less. A caret above the first block gives -1, and no block is followed.
        int at = blocks.FindLastIndex(b => b.Line <= _caretLine - 1);
        _followedBlock = at >= 0 ? at : null;
        if (at >= 0 && at < PreviewPanel.Children.Count)
        {
            _activeBlock = PreviewPanel.Children[at];
            Dispatcher.UIThread.Post(() => _activeBlock?.BringIntoView(), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Only TextBlock, Panel and Border get a background; any other control is left as it is. A
    /// null brush clears the highlight.
    /// </summary>
    private static void Highlight(Control block, IBrush? brush)
    {
        switch (block)
        {
            case TextBlock t: t.Background = brush; break;
            case Panel p: p.Background = brush; break;
            case Border b: b.Background = brush; break;
        }
    }

    /// <summary>KI-Bearbeitung der Auswahl, sonst der ganzen Notiz; die Antwort ersetzt den Text.</summary>
    private async void OnAiPressed(object? sender, RoutedEventArgs e)
    {
        // Nothing happens without an owning Window, a selected note, or while the body is
        // read-only.
        if (TopLevel.GetTopLevel(this) is not Window w || SelectedNote() == null || BodyBox.IsReadOnly) return;
        string body = BodyBox.Text ?? "";
        // The selection can run backwards, so start and end are put in order first.
        int start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd), end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        bool onSelection = end > start;
        // An empty selection means the whole body is edited, range 0 to its length.
        if (!onSelection) (start, end) = (0, body.Length);
        var result = await AiEditSheet.Ask(w, _state, body[start..end], onSelection);
        if (result == null) return;
        string current = BodyBox.Text ?? "";
        // start and end were taken before the await. If the text is now shorter than end, the
        // answer is dropped instead of slicing out of range.
        if (end > current.Length) return;
        // The inserted answer is left selected: with start 10 and a 5-character result the
        // selection is 10 to 15.
        SetBody(current[..start] + result + current[end..], start, start + result.Length);
    }
}
