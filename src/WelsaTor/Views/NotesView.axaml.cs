/*
 * Editor and preview behaviour of the notes view. The constructor wires the shared AppState and
 * applies the editor preferences. It then builds the list, the selection, the splitters, note
 * dragging, the tunnelled shortcut handler and the right-click menu. Copy, cut and paste in the
 * editor read the text and selection, then write the result back through SetBody. One key handler
 * sends keys to the format menu while it is open and otherwise to find, format and preview
 * commands. Preview copying gathers text from every SelectableTextBlock under PreviewPanel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Lanbelix.Core;
using System.Linq;
using System.Threading.Tasks;
using Markdig.Syntax;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia.Input.Platform;

namespace WelsaTor.Views;

/// <summary>
/// Notizenbereich: Markdown-Editor mit Vorschau.
/// </summary>
public partial class NotesView : UserControl
{
    /// <summary>
    /// Width limits for the note list, and limits for the editor split written as fractions between
    /// 0 and 1.
    /// </summary>
    private const double ListDefaultWidth = 300, ListMinWidth = 200, ListMaxWidth = 560;
    private const double EditorSplitMin = 0.2, EditorSplitMax = 0.8;

    private readonly AppState _state;

    private GridSplitter? _listSplitter, _editorSplitter;
    private string? _loadedNoteId;
    private bool _findVisible, _findInPreview;   // Suchleiste: Quelltext oder gerenderte Vorschau
    /// <summary>
    /// Together with _findIndex this holds the current search hits and which hit is active.
    /// </summary>
    private readonly List<int> _findMatches = new();
    private int _findIndex;
    private MarkdownFormat? _lastFormat;
    private string _rowsSignature = "";
    private string _search = "";
    private string? _pendingDeleteNote;
    private bool _loading;
    private int _listDepth = 2;
    private int _caretLine = 1;
    private Control? _activeBlock;
    private string _previewNoteId = "";
    private int? _followedBlock;
    private string _rowIds = "";
    private CancellationTokenSource? _caretDebounce;
    private TextPresenter? _bodyPresenter;
    private DispatcherTimer? _caretBlink;

    private readonly TranslateTransform _tocTranslate = new();
    private bool _tocDragging;
    private Point _tocDragStart;
    private double _tocStartX, _tocStartY;
    private DispatcherTimer? _navSettle;
    public const string NoteDragFormat = "lanbelix/note-id";
    private Point? _notePressAt;
    private string? _notePressId;

    private Popup? _fmtMenu;   // kleines Textformat-Menü
    /// <summary>
    /// Each row of the format menu keeps its format and whether it can be chosen; _fmtIndex starts
    /// at -1, meaning no row is marked yet.
    /// </summary>
    private readonly List<(MarkdownFormat Format, Border Row, bool Enabled)> _fmtRows = new();
    private int _fmtIndex = -1;

    private Popup? _displayPopup;


    public NotesView(AppState state)
    {
        _state = state;
        // InitializeComponent must run first, because every later step touches named controls such
        // as BodyBox.
        InitializeComponent();
        StaticLocalization.Apply(this);
        BodyBox.FontSize = _state.Prefs.EditorFontSize;
        BodyBox.FontFamily = Lanbelix.Core.Theme.SelectableFonts.EditorFamily(_state.Prefs.EditorMonoFont);
        BodyBox.PropertyChanged += OnBodyBoxPropertyChanged;
        ApplyIconGlyphs();
        ApplyCaretSettings();
        UpdatePreviewTheme();
        UpdateCaretStatus();
        UpdateToolbarEnabled();
        RefreshAll();
        LoadSelection();
        InstallSplitters();
        InstallNoteDrag();
        // Editormodus / Terminaldarstellung
        SetEditorMode(_state.EditorMode);
        ApplyTerminalMode();
        // Tunnel routing lets this view see KeyDown before the focused TextBox does, so Ctrl+L,
        // Ctrl+F and F3 reach OnEditorShortcut before the editor can consume them.
        AddHandler(KeyDownEvent, OnEditorShortcut, RoutingStrategies.Tunnel);
        InstallEditorContextMenu();
    }

    /// <summary>
    /// True only when the popup exists and is open; it is null until the menu has been created.
    /// </summary>
    private bool FormatMenuOpen => _fmtMenu is { IsOpen: true };

    /// <summary>
    /// The find bar has separate fields for source and preview, and _findInPreview picks which one
    /// the search code uses.
    /// </summary>
    private TextBox FindField => _findInPreview ? PvFindBox : FindBox;

    private TextBlock FindStatusLabel => _findInPreview ? PvFindStatus : FindStatus;

    // ---------------------------------------------------------------------------
    // Editor-Kontextmenü (Rechtsklick im Texteditor):
    //
    //   Ausschneiden · Kopieren · Einfügen · Alles auswählen · Markdown …
    //
    // „Markdown …“ öffnet das Format-Menü.
    // ---------------------------------------------------------------------------
    private void InstallEditorContextMenu()
    {
        // The async actions are started with a discard, so the menu closes at once and does not
        // wait for the clipboard.
        var entries = new List<MenuEntry>
        {
            new() { Title = Tr.L("Ausschneiden", "Cut"),        Icon = "scissors", Action = () => _ = EditorClipboard(cut: true) },
            new() { Title = Tr.L("Kopieren", "Copy"),           Icon = "doc.on.doc", Action = () => _ = EditorClipboard(cut: false) },
            new() { Title = Tr.L("Einfügen", "Paste"),          Icon = "doc.text", Action = () => _ = EditorPasteAsync() },
            MenuEntry.Separator(),
            new() { Title = Tr.L("Alles auswählen", "Select all"), Icon = "checkmark.square", Action = () => BodyBox.SelectAll() },
            MenuEntry.Separator(),
            new() { Title = Tr.L("Markdown …", "Markdown …"),      Icon = "pencil",   Action = () => OpenFormatMenu() }
        };
        BodyBox.ContextMenu = ThemedMenu.Menu(_state.Theme, entries);
    }

    /// <summary>Kopiert die Auswahl in die Zwischenablage; beim Ausschneiden wird sie
    /// anschließend aus dem Text entfernt.</summary>
    private async Task EditorClipboard(bool cut)
    {
        // SelectionEnd can lie before SelectionStart when the user selects backwards, so both are
        // put in order; for example 10 and 4 give the range 4..10, six characters.
        int start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        int end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        // An empty selection does nothing, and the clipboard is left untouched.
        if (end <= start) return;
        string body = BodyBox.Text ?? "";
        string span = body.Substring(start, end - start);
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(span);
        // Cutting only removes text when the editor is writable; in a read-only editor the
        // selection is still copied. If the clipboard await let the body change, the span is
        // left where it is, since start and end belong to the old text.
        if (cut && !BodyBox.IsReadOnly && (BodyBox.Text ?? "") == body)
        {
            // The removed range is joined up and the caret collapses at its start: cutting 5..11
            // from "Hello world" leaves "Hello" with the caret at 5.
            SetBody(body[..start] + body[end..], start, start);
        }
    }

    private async Task EditorPasteAsync()
    {
        // A read-only editor returns before the clipboard is read.
        if (BodyBox.IsReadOnly) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } pasteboard) return;
        string? text = await pasteboard.GetTextAsync();
        // A null or empty clipboard text leaves the body unchanged.
        if (text is not { Length: > 0 }) return;
        // Body and selection are read after the await, so the paste applies to the text as it is
        // at that moment.
        string body = BodyBox.Text ?? "";
        int start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        int end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        string insert = text;
        // The selection is replaced and the caret lands after the insert: "abc" with 1..2 selected
        // and "XY" pasted gives "aXYc" with the caret at 3.
        SetBody(body[..start] + insert + body[end..], start + insert.Length, start + insert.Length);
    }

    private void OnEditorShortcut(object? sender, KeyEventArgs e)
    {
        // Only the Control modifier counts as the command key here.
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        // While the format menu is open, arrows move the marked row, Enter or Space apply it, and
        // Escape or Ctrl+L close it.
        if (FormatMenuOpen)
        {
            // Solange das Menü offen ist, übernimmt es die Tasten; jede andere Taste schließt es.
            switch (e.Key)
            {
                case Key.Left: case Key.Up:
                    StepFormatSelection(-1); e.Handled = true; return;
                case Key.Right: case Key.Down:
                    StepFormatSelection(+1); e.Handled = true; return;
                case Key.Enter: case Key.Space:
                    ApplyFormatSelection(); e.Handled = true; return;
                case Key.Escape:
                    CloseFormatMenu(); e.Handled = true; return;
                case Key.L:
                    if (cmd) { CloseFormatMenu(); e.Handled = true; return; }
                    break;
            }
            // Any other key closes the menu and is not marked handled, so it still goes through
            // the shortcuts below and on to the editor.
            CloseFormatMenu();
        }

        // Strg+F — suchen
        if (cmd && e.Key == Key.F && SelectedNote() != null) { ShowFindBar(); e.Handled = true; return; }
        // Strg+L — Format-Menü, nur im beschreibbaren Editor.
        if (cmd && e.Key == Key.L && EditorRoot.IsVisible && !BodyBox.IsReadOnly) { OpenFormatMenu(); e.Handled = true; return; }
        // Strg+. — letztes Markdown-Format wiederholen.
        if (cmd && e.Key == Key.OemPeriod) { RepeatLastFormat(); e.Handled = true; return; }
        // F3 moves to the next hit and Shift+F3 to the previous one.
        if (e.Key == Key.F3 && _findVisible) { FindStep(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1); e.Handled = true; return; }
        if (e.Key == Key.Escape && _findVisible) { CloseFindBar(); e.Handled = true; return; }
        // Vorschau: Strg+A markiert alles, Strg+C kopiert; im Suchfeld der Vorschau gelten sie dem Feld.
        if (cmd && (e.Key is Key.A or Key.C) && PreviewHasFocus() && !PvFindBox.IsFocused)
        {
            if (e.Key == Key.A) SelectWholePreview();
            else _ = CopyPreviewAsync();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Visits every selectable block in the preview's visual tree, in tree order; the copy and
    /// select-all commands depend on that order.
    /// </summary>
    private IEnumerable<SelectableTextBlock> PreviewTextBlocks() =>
        PreviewPanel.GetVisualDescendants().OfType<SelectableTextBlock>();

    private void SelectWholePreview()
    {
        foreach (var block in PreviewTextBlocks())
            block.SelectAll();
    }

    /// <summary>Kopiert die markierten Vorschau-Texte; ohne Markierung den ganzen Text.</summary>
    private async Task CopyPreviewAsync()
    {
        // If any block has a selection, only the selected parts are copied; otherwise the full
        // text of every block is copied, with blocks separated by a blank line.
        var parts = new List<string>();
        foreach (var block in PreviewTextBlocks())
        {
            string selected = block.SelectedText;
            if (!string.IsNullOrEmpty(selected)) parts.Add(selected);
        }
        if (parts.Count == 0)
        {
            foreach (var block in PreviewTextBlocks())
            {
                if (!string.IsNullOrEmpty(block.Text)) parts.Add(block.Text);
            }
        }
        // A preview with no text copies nothing.
        if (parts.Count == 0) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(string.Join("\n\n", parts));
    }
}
