/*
 * Switches the note editor between a terminal look and a classic look, toggles focus mode, and
 * builds the format popup, the heading flyout and the display options popup. Display preferences
 * live in _state.Prefs. Each setter writes the preference, calls SavePrefs, reapplies the look
 * through ApplyTerminalMode, RenderPreview or UpdatePreviewTheme, and then rebuilds the options
 * panel. The format popup keeps its rows in _fmtRows and the highlighted row in _fmtIndex.
 * OpenFormatMenu fills both, HighlightFormatRow and StepFormatSelection move the highlight, and
 * ApplyFormatSelection closes the menu before it inserts markdown.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Theme;
using WelsaTor.Views.Sheets;

namespace WelsaTor.Views;

// Editor-side behavior: the terminal source look, one-tap classic/terminal
// switch, zen focus mode, the format popup (Word/Notes style) and markdown
// insertion with selection wrapping.

public partial class NotesView
{
    // Editor terminal look vs. the classic dark editor. A pure display
    // switch over the same chips and markdown; the note text is untouched,
    // so switching back and forth loses nothing.
    public void ApplyTerminalMode()
    {
        bool terminal = _state.Prefs.TerminalMode;
        // Runs before the caret brush check below, so that check reads the brush as
        // ApplyCaretSettings left it.
        ApplyCaretSettings();
        if (terminal)
        {
            SourcePane.Background = TerminalBg;
            BodyBox.Foreground = TerminalText;
            // A drawn block stays the only caret; the line caret takes the terminal colour.
            if (BodyBox.CaretBrush != Brushes.Transparent) BodyBox.CaretBrush = TerminalText;
        }
        else
        {
            SourcePane.Background = null; // back to theme representation tokens
            BodyBox.Foreground = new SolidColorBrush(EditorTextColor());
        }
        // Medium weight is used only in light appearance outside terminal mode; terminal mode and
        // dark appearance both use Normal.
        BodyBox.FontWeight = _state.EffectiveAppearance == Appearance.Light && !terminal
            ? FontWeight.Medium
            : FontWeight.Normal;
    }

    /// <summary>
    /// Dark appearance takes the theme's own Text colour. Any other appearance builds a dark
    /// AppTheme with the current accent and density and takes its Canvas colour, so the classic
    /// editor text keeps the same colour in every appearance.
    /// </summary>
    private Color EditorTextColor() => _state.EffectiveAppearance == Appearance.Dark
        ? _state.Theme.Text
        : new AppTheme(Appearance.Dark, _state.Accent, _state.Density).Canvas;

    private void OnTerminalToggle(object? sender, PointerPressedEventArgs e)
    {
        // The preference is flipped and saved before the look is reapplied, so the shown mode and
        // the stored one always agree.
        _state.Prefs.TerminalMode = !_state.Prefs.TerminalMode;
        _state.SavePrefs();
        ApplyTerminalMode();
    }

    private void OnFocusModePressed(object? sender, RoutedEventArgs e)
    {
        _state.SetFocusMode(!_state.FocusMode);
        // The button's active class follows _state.FocusMode as read back after SetFocusMode, not
        // the value that was requested.
        BtnFocusMode.Classes.Set("active", _state.FocusMode);
    }

    private void OpenFormatMenu()
    {
        // Any menu that is already open is removed first, so NotesRoot holds at most one format
        // popup and _fmtRows is refilled from empty.
        CloseFormatMenu();
        bool sel = HasSelection;
        _fmtRows.Clear();

        // The item stack moves into the popup; the menu itself is built fresh
        // each time so nothing is reparented twice.
        var stack = new StackPanel { Spacing = 1, Margin = new Thickness(6) };
        foreach (MarkdownFormat fmt in Enum.GetValues<MarkdownFormat>())
        {
            // Without a selection every format is enabled. With a selection, only the formats that
            // MarkdownFormats.WrapsSelection accepts stay enabled.
            bool enabled = !sel || MarkdownFormats.WrapsSelection(fmt);
            var label = new TextBlock
            {
                Text = MarkdownFormats.Label(fmt),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Disabled rows get the muted brush and no pointer handlers.
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(
                enabled ? "B.Text" : "B.TextMute"));
            var row = new Border
            {
                Child = label,
                Padding = new Thickness(10, 7),
                CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent,
            };
            // The index is read before the Add, so it equals this row's position in _fmtRows,
            // which the closures below rely on.
            int index = _fmtRows.Count;
            if (enabled)
            {
                row.PointerEntered += (_, _) => HighlightFormatRow(index);
                row.PointerPressed += (_, ev) =>
                {
                    if (IsLeftClick(row, ev)) ApplyFormatSelection();
                };
            }
            _fmtRows.Add((fmt, row, enabled));
            stack.Children.Add(row);
        }

        var frame = new Border
        {
            Child = stack,
            Width = 232,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
        };
        frame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("B.Surface"));
        frame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("B.Border"));

        // With AnchorAndGravity placement, these offsets are measured from BodyBox, so the popup
        // opens just under the caret.
        var offset = CaretPointInBody();
        _fmtMenu = new Popup
        {
            Child = frame,
            PlacementTarget = BodyBox,
            Placement = PlacementMode.AnchorAndGravity,
            HorizontalOffset = offset.X,
            VerticalOffset = offset.Y,
            IsLightDismissEnabled = true,
            OverlayDismissEventPassThrough = false, // clicks outside close only
        };
        NotesRoot.Children.Add(_fmtMenu);
        _fmtMenu.Closed += OnFormatToggled;
        _fmtMenu.IsOpen = true;
        // FindIndex returns -1 when no row is enabled. HighlightFormatRow(-1) then highlights
        // nothing, and ApplyFormatSelection ignores the -1.
        HighlightFormatRow(_fmtRows.FindIndex(r => r.Enabled));
        // Keyboard focus stays with the editor rather than moving into the popup.
        BodyBox.Focus();
    }

    private void HighlightFormatRow(int index)
    {
        _fmtIndex = index;
        for (int i = 0; i < _fmtRows.Count; i++)
        {
            var row = _fmtRows[i].Row;
            if (i == index) row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("B.AccentSoft"));
            else row.Background = Brushes.Transparent;
        }
    }

    private void StepFormatSelection(int direction)
    {
        if (_fmtRows.Count == 0) return;
        int i = _fmtIndex;
        for (int s = 0; s < _fmtRows.Count; s++)
        {
            // The extra "+ Count" keeps the wrap from going negative. With 5 rows, stepping -1
            // from index 0 gives ((-1 % 5) + 5) % 5 = 4. The loop runs at most Count times, so
            // when no row is enabled the highlight stays where it was.
            i = ((i + direction) % _fmtRows.Count + _fmtRows.Count) % _fmtRows.Count;
            if (!_fmtRows[i].Enabled) continue;
            HighlightFormatRow(i);
            return;
        }
    }

    private void ApplyFormatSelection()
    {
        // Covers the -1 left by CloseFormatMenu and by a menu that has no enabled row.
        if (_fmtIndex < 0 || _fmtIndex >= _fmtRows.Count) return;
        var (fmt, _, enabled) = _fmtRows[_fmtIndex];
        // The menu is closed before the insertion, so the popup is gone when the text changes.
        CloseFormatMenu();
        if (enabled) InsertMarkdown(fmt);
    }

    private void CloseFormatMenu()
    {
        if (_fmtMenu is null) return;
        _fmtMenu.IsOpen = false;
        NotesRoot.Children.Remove(_fmtMenu);
        _fmtMenu = null;
        // Resets to -1 so that a later ApplyFormatSelection does nothing until a new menu is
        // opened.
        _fmtIndex = -1;
    }

    // Where the caret sits in the editor, as a point in the editor's own
    // coordinates for the format popup to open at.
    private Point CaretPointInBody()
    {
        // Uses the first TextPresenter in the editor's visual tree. Before the template is applied
        // there is none, and the fallback point below is used.
        var presenter = BodyBox.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        var layout = presenter?.TextLayout;
        if (layout is not null)
        {
            // The caret index is clamped to the text length so the hit test stays in range.
            int at = Math.Clamp(BodyBox.CaretIndex, 0, (BodyBox.Text ?? "").Length);
            Rect r = layout.HitTestTextPosition(at);
            // Uses the bottom-left corner of the caret's rectangle, moved into BodyBox
            // coordinates. Negative values are clamped to 0, and 4 pixels are added to drop below
            // the line.
            if (presenter!.TranslatePoint(r.BottomLeft, BodyBox) is { } c)
                return new Point(Math.Max(0, c.X), Math.Max(0, c.Y) + 4);
        }
        // A fixed point, used when there is no layout or when the point cannot be translated.
        return new Point(24, 40);
    }

    private void OnFmtBold(object? sender, RoutedEventArgs e) => InsertMarkdown(MarkdownFormat.Bold);
    private void OnFmtItalic(object? sender, RoutedEventArgs e) => InsertMarkdown(MarkdownFormat.Italic);
    private void OnFmtCode(object? sender, RoutedEventArgs e) => InsertMarkdown(MarkdownFormat.Code);
    private void OnFmtQuote(object? sender, RoutedEventArgs e) => InsertMarkdown(MarkdownFormat.Quote);

    private void OnFmtHeading(object? sender, RoutedEventArgs e)
    {
        var flyout = new MenuFlyout();
        // The open menu takes focus and the editor drops its selection, so it is put back first.
        var (selStart, selEnd) = (BodyBox.SelectionStart, BodyBox.SelectionEnd);
        for (int level = 1; level <= 3; level++)
        {
            // Relies on Heading1 to Heading3 being consecutive enum values. For example, level 2
            // gives Heading1 + 1.
            MarkdownFormat fmt = MarkdownFormat.Heading1 + level - 1;
            // For level 2 in English, the header reads "##  Heading 2".
            var item = new MenuItem { Header = $"{new string('#', level)}  {Tr.L("Überschrift", "Heading")} {level}" };
            // The selection captured before the flyout opened is restored, and only then does
            // InsertMarkdown read it.
            item.Click += (_, _) => { (BodyBox.SelectionStart, BodyBox.SelectionEnd) = (selStart, selEnd); InsertMarkdown(fmt); };
            flyout.Items.Add(item);
        }
        flyout.ShowAt(BtnHeading);
    }

    private void ApplyHeading(int level)
    {
        string prefix = new string('#', level) + " ";
        string placeholder = Tr.L("Überschrift", "Heading");
        if (HasSelection)
        {
            ApplyLinePrefix(prefix);
        }
        else
        {
            // Passes the placeholder's offset and length within the inserted text. For level 2 in
            // English these are 3 (for "## ") and 7 (for "Heading").
            InsertBlock(prefix + placeholder, prefix.Length, placeholder.Length);
        }
    }

    private void OnFmtCheckbox(object? sender, RoutedEventArgs e)
    {
        // A checkbox is inserted only at a bare caret; with a selection the button does nothing.
        if (HasSelection) return;
        InsertMarkdown(MarkdownFormat.Checkbox);
    }

    private void RefreshAiButton() => BtnAi.IsVisible = _state.HasAnthropicKey;

    private async void OnFmtLink(object? sender, RoutedEventArgs e)
    {
        if (HasSelection) return;
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        string body = BodyBox.Text ?? "";
        // The caret position is captured before the await, because the link sheet takes focus
        // while it is open.
        int pos = Math.Clamp(BodyBox.CaretIndex, 0, body.Length);
        var link = await LinkSheet.Ask(w);
        if (link is null) return;
        // The body is read again after the sheet closes and the position is clamped into it again,
        // in case the text changed meanwhile. With pos 5 and a 12-character link, the caret ends
        // at 17.
        string current = BodyBox.Text ?? "";
        SetBody(current.Insert(Math.Clamp(pos, 0, current.Length), link),
            pos + link.Length, pos + link.Length);
    }

    private async void OnFmtList(object? sender, RoutedEventArgs e)
    {
        if (HasSelection) return;
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        int depth = await ListSheet.Ask(w, _listDepth, BuildPalette());
        // A depth of 0 from the sheet means nothing is inserted. Any other depth is kept in
        // _listDepth and offered as the default the next time.
        if (depth == 0) return;
        _listDepth = depth;
        InsertBlock(ListSheet.Markdown(depth), 0, 0); // a block, never mid-line
    }

    private void SetEditorFont(double size)
    {
        // Editor sizes are clamped to 10–24 before they are applied and saved.
        _state.Prefs.EditorFontSize = Prefs.Clamp(size, 10, 24);
        BodyBox.FontSize = _state.Prefs.EditorFontSize;
        _state.SavePrefs();
        RefreshDisplayOptions();
    }

    private void SetPreviewFont(double size)
    {
        // Preview sizes are clamped to 11–30, and the preview is re-rendered so the new size
        // shows.
        _state.Prefs.PreviewFontSize = Prefs.Clamp(size, 11, 30);
        _state.SavePrefs();
        RenderPreview();
        RefreshDisplayOptions();
    }

    // The preview's own light/dark look; the app theme behind it stays.
    private void SetPreviewDark(bool dark)
    {
        string value = dark ? "dark" : "light";
        // Returns early when the value is unchanged, which skips the save and the re-render.
        if (_state.Prefs.PreviewAppearance == value) return;
        _state.Prefs.PreviewAppearance = value;
        _state.SavePrefs();
        UpdatePreviewTheme();
        RenderPreview();
    }

    private void OnPvAppearanceToggle(object? sender, RoutedEventArgs e) => SetPreviewDark(!PreviewIsDark);

    private void OnDisplayOptionsPressed(object? sender, RoutedEventArgs e)
    {
        // A second press closes the open popup. Otherwise the popup is created once, reused
        // afterwards, and refreshed before it opens.
        if (_displayPopup?.IsOpen == true)
        {
            _displayPopup.IsOpen = false;
            return;
        }
        _displayPopup ??= CreateDisplayPopup();
        RefreshDisplayOptions();
        _displayPopup.IsOpen = true;
    }

    private Popup CreateDisplayPopup()
    {
        var popup = new Popup
        {
            PlacementTarget = BtnDisplay,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            VerticalOffset = 8,
            IsLightDismissEnabled = true,
            Child = new ContentControl(),
        };
        // The popup is added to EditorRoot so that it sits in the visual tree before it opens.
        EditorRoot.Children.Add(popup);
        return popup;
    }

    private void RefreshDisplayOptions()
    {
        // The panel is rebuilt on every change, so checked states and sizes reflect the current
        // prefs.
        // A popup shows a child swapped in while it is open without its styles, so the panel is
        // swapped inside a host that stays.
        if (_displayPopup?.Child is ContentControl host) host.Content = BuildDisplayOptionsPanel();
    }

    // Editor options while the editor shows and preview options while the
    // preview shows; plus Terminal-Modus beside the editor options.
    internal Control BuildDisplayOptionsPanel()
    {
        // Editor controls show in every mode except Preview. Preview controls show in Preview mode
        // and in Split mode when the companion pane is the preview. For example, Split with any
        // other companion shows only the editor section.
        bool editorCtl = _state.EditorMode != EditorMode.Preview;
        bool previewCtl = _state.EditorMode == EditorMode.Preview
            || (_state.EditorMode == EditorMode.Split && _state.SplitCompanion == SplitCompanion.Preview);

        var stack = new StackPanel { Spacing = 12, Width = 248 };
        if (editorCtl)
        {
            stack.Children.Add(Ui.SectionLabel(Tr.L("Editor", "Editor")));
            stack.Children.Add(SizeRow(_state.Prefs.EditorFontSize, SetEditorFont));
            // Each font row is checked when its key matches the saved editor font. Picking one
            // saves it, applies the font family to the editor and rebuilds the panel so the check
            // mark moves.
            foreach (var (key, name) in SelectableFonts.Editor)
            {
                stack.Children.Add(FontRow(name, key == _state.Prefs.EditorMonoFont, () =>
                {
                    _state.Prefs.EditorMonoFont = key;
                    _state.SavePrefs();
                    BodyBox.FontFamily = SelectableFonts.EditorFamily(key);
                    RefreshDisplayOptions();
                }));
            }
            stack.Children.Add(new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
                Children =
                {
                    Ui.Label(Tr.L("Terminal-Modus", "Terminal mode")),
                    ToggleCell(_state.Prefs.TerminalMode, on =>
                    {
                        _state.Prefs.TerminalMode = on;
                        _state.SavePrefs();
                        ApplyTerminalMode();
                        RefreshDisplayOptions();
                    }),
                },
            });
        }
        // The divider appears only when both sections are shown.
        if (editorCtl && previewCtl) stack.Children.Add(Ui.Hairline());
        if (previewCtl)
        {
            stack.Children.Add(Ui.SectionLabel(Tr.L("Vorschau", "Preview")));
            stack.Children.Add(SizeRow(_state.Prefs.PreviewFontSize, SetPreviewFont));
            foreach (var (key, name) in SelectableFonts.Reading)
            {
                // Picking a reading font saves it and re-renders the preview, because the preview
                // reads this preference when it renders.
                stack.Children.Add(FontRow(name, key == _state.Prefs.PreviewReadingFont, () =>
                {
                    _state.Prefs.PreviewReadingFont = key;
                    _state.SavePrefs();
                    RenderPreview();
                    RefreshDisplayOptions();
                }));
            }
        }

        var frame = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = stack,
            BoxShadow = BoxShadows.Parse("0 12 30 0 #55000000"),
        };
        // Dynamic resource bindings let the panel follow later theme changes without being
        // rebuilt.
        frame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("B.Surface"));
        frame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("B.Border"));
        return frame;
    }
}
