using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core;

namespace WelsaTor.Views;

// Find bar for the note editor.

public partial class NotesView
{
    // Shows the find bar, picking the target pane: the preview while it is
    // the only visible pane, the editor otherwise. A fresh selection becomes
    // the query (never a multi-line one, so search stays one line).
    public void ShowFindBar()
    {
        // The preview is the target only when it is visible and either the editor is hidden or
        // focus sits inside the preview.
        bool previewTarget = PreviewPane.IsVisible
            && (!SourcePane.IsVisible || PreviewHasFocus());
        _findInPreview = previewTarget;
        _findVisible = true;
        FindBar.IsVisible = !previewTarget;
        PvFindBar.IsVisible = previewTarget;
        if (!previewTarget)
        {
            string text = BodyBox.Text ?? "";
            int from = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
            int to = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
            // The selection is taken as the query only when it is non-empty and holds no newline.
            if (to > from && !text[from..to].Contains('\n'))
                FindBox.Text = text[from..to];
        }
        RecomputeFind();
        UpdatePreviewTheme();
        FindField.Focus();
        FindField.SelectAll();
    }

    /// <summary>
    /// This walks up from the focused element to see whether it sits anywhere inside the preview
    /// pane.
    /// </summary>
    private bool PreviewHasFocus()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        for (Visual? v = focused; v != null; v = v.GetVisualParent())
            if (ReferenceEquals(v, PreviewPane)) return true;
        return false;
    }

    private void CloseFindBar()
    {
        _findVisible = false;
        FindBar.IsVisible = false;
        PvFindBar.IsVisible = false;
        UpdatePreviewTheme();
        // The preview is re-rendered so the match highlight drawn there goes away once the bar is
        // closed.
        RenderPreview();
        if (SourcePane.IsVisible) BodyBox.Focus();
    }

    // Recomputes matches against the pane in view: block indices while
    // reading (preview match highlight + scroll), content offsets while
    // editing. The active match starts at the first one at/after the caret.
    private void RecomputeFind()
    {
        _findMatches.Clear();
        _findIndex = 0;
        string query = FindField.Text ?? "";
        if (query.Length > 0)
        {
            if (_findInPreview)
            {
                // Preview matches are block indices into the parsed body, so they only line up
                // with the rendered blocks while both parse the same note text.
                var blocks = Markdown.Parse(SelectedNote()?.Body ?? "");
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (BlockSearchText(blocks[i])
                        .Contains(query, StringComparison.OrdinalIgnoreCase)) _findMatches.Add(i);
                }
            }
            else
            {
                string text = SelectedNote()?.Body ?? "";
                // The scan resumes just past each hit, so matches never overlap. Searching "aa" in
                // "aaaa" finds offsets 0 and 2 only.
                for (int from = 0; from <= text.Length - query.Length;)
                {
                    int hit = text.IndexOf(query, from, StringComparison.OrdinalIgnoreCase);
                    if (hit < 0) break;
                    _findMatches.Add(hit);
                    from = hit + query.Length;
                }
                // The search begins at the selection's start: the match selected for the shorter
                // query is kept while the query grows. If no match lies at or after it, FindIndex
                // returns -1 and the index stays 0, so the search wraps to the first match.
                int caret = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
                int at = _findMatches.FindIndex(i => i >= caret);
                if (at > 0) _findIndex = at;
            }
        }
        UpdateFindStatus();
        // Only editor mode moves the selection. In preview mode the active match is shown by the
        // re-render below.
        if (!_findInPreview) SelectCurrentEditorMatch();
        RenderPreview();
    }

    // Selects the editor's active match so the query shows where it sits.
    private void SelectCurrentEditorMatch()
    {
        if (_findMatches.Count == 0 || !SourcePane.IsVisible) return;
        int at = _findMatches[_findIndex];
        // The length comes from FindBox, while the offsets were computed from FindField's query.
        // Both have to hold the same text for the selection to cover the match.
        int len = (FindBox.Text ?? "").Length;
        // The caret is clamped to the text length, so a match list left from an older body cannot
        // push it past the end.
        BodyBox.CaretIndex = Math.Min(at + len, (BodyBox.Text ?? "").Length);
        BodyBox.SelectionStart = at;
        BodyBox.SelectionEnd = at + len;
    }

    // A table block carries no Text; search its header and cells.
    private static string BlockSearchText(MdBlock b) => b.Kind == "table"
        ? string.Concat(b.HeaderCells.SelectMany(c => c)
            .Concat(b.RowCells.SelectMany(r => r).SelectMany(c => c))
            .Select(sp => sp.Text + " "))
        : b.Text;

    private void UpdateFindStatus()
    {
        string query = FindField.Text ?? "";
        FindStatusLabel.Text = query.Length == 0
            ? ""
            : _findMatches.Count == 0
                ? Tr.L("0 Treffer", "0 matches")
                : $"{_findIndex + 1}/{_findMatches.Count}";
        // The status turns the theme's primary colour only for a real query that found nothing. An
        // empty query keeps the dim colour.
        FindStatusLabel.Foreground = _findMatches.Count == 0 && query.Length > 0
            ? new SolidColorBrush(_state.Theme.Primary)
            : this.Res<IBrush>("B.TextDim");
    }

    private void FindStep(int direction)
    {
        if (_findMatches.Count == 0) return;
        // Adding the count before the second modulo keeps the index non-negative when stepping
        // back from 0. With 5 matches, (0 - 1) % 5 is -1, and (-1 + 5) % 5 gives 4, the last
        // match.
        _findIndex = ((_findIndex + direction) % _findMatches.Count + _findMatches.Count)
            % _findMatches.Count;
        if (!_findInPreview) SelectCurrentEditorMatch();
        UpdateFindStatus();
        RenderPreview();
    }

    private void OnFindQueryChanged(object? sender, TextChangedEventArgs e)
    {
        // Query edits made while the bar is hidden do not trigger a search. Matches are recomputed
        // when the bar opens.
        if (_findVisible) RecomputeFind();
    }

    private void OnFindBoxKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Shift+Enter steps backwards. The key is marked handled so the text box does not
                // also act on it.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) FindStep(-1);
                else FindStep(1);
                e.Handled = true;
                break;
            case Key.Escape:
                CloseFindBar();
                e.Handled = true;
                break;
        }
    }

    private void OnFindPrev(object? sender, RoutedEventArgs e) => FindStep(-1);
    private void OnFindNext(object? sender, RoutedEventArgs e) => FindStep(1);
    private void OnFindClose(object? sender, RoutedEventArgs e) => CloseFindBar();
}
