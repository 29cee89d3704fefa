/*
 * Builds the notes view's display options rows by hand: a text size stepper, font choice rows with
 * a checkmark, and toggle cells. It also handles glyph content, the drag of a note item and the
 * caret blink. Brushes and fonts are bound through dynamic resources, so a theme change restyles
 * them. Click handlers act only when IsLeftClick accepts the press. A drag needs the press point
 * and id held in _notePressAt and _notePressId; moving past a 6 pixel threshold starts a move
 * drag, while a release or a lost left button discards them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using WelsaTor.Components;
using Lanbelix.Core;
using Lanbelix.Core.Services;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;

namespace WelsaTor.Views;

// Rows of the display options popup, glyph content, the note drag and the caret blink.
public partial class NotesView : UserControl
{
    /// <summary>
    /// The stepper never stores a size itself; it passes size minus or plus one to apply, so any
    /// limit on the range is up to apply. For example, size 14.6 shows "15px", and A− calls
    /// apply(13.6).
    /// </summary>
    private Control SizeRow(double size, Action<double> apply)
    {
        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto") };
        row.Children.Add(Ui.Label(Tr.L("Schriftgröße", "Text size"), 14));
        var stepper = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stepper.Children.Add(StepButton("A−", () => apply(size - 1)));
        // The value is rounded for display only; Math.Round's default rounds 14.5 to 14.
        var value = Ui.Mono($"{(int)Math.Round(size)}px", 12, "B.TextDim");
        value.VerticalAlignment = VerticalAlignment.Center; value.Width = 34;
        value.TextAlignment = TextAlignment.Center;
        stepper.Children.Add(value);
        stepper.Children.Add(StepButton("A+", () => apply(size + 1)));
        Grid.SetColumn(stepper, 1);
        row.Children.Add(stepper);
        return row;
    }

    private Border StepButton(string caption, Action onClick)
    {
        var mark = new TextBlock
        {
            Text = caption, FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The ! indexer binds the property to the resource rather than copying its current value,
        // so the font follows later resource changes.
        mark[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("F.Mono");
        var button = new Border
        {
            Width = 30, Height = 24, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
            Child = mark,
        };
        button[!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface2");
        button[!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Border");
        // onClick runs only when IsLeftClick returns true for this button and press.
        button.PointerPressed += (_, e) => { if (IsLeftClick(button, e)) onClick(); };
        return button;
    }

    private Control FontRow(string label, bool active, Action onClick)
    {
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), Margin = new Thickness(0,1) };
        var name = Ui.Label(label, 13.5); name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);
        // Only the active font gets a checkmark, and inactive rows leave column 1 empty.
        if (active)
        {
            var check = Ui.Glyph(_state.Theme, "checkmark", 13, new SolidColorBrush(_state.Theme.Primary));
            check.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }
        // A transparent background, unlike none, makes the whole padded area take hover and
        // pointer presses.
        var host = new Border { Padding = new Thickness(8,5), CornerRadius = new CornerRadius(7),
            Background = Brushes.Transparent, Child = grid };
        Ui.Hoverable(host, "Transparent", "B.Surface2");
        host.PointerPressed += (_, e) => { if (IsLeftClick(host, e)) onClick(); };
        return host;
    }

    private static Control ToggleCell(bool isOn, Action<bool> onChange)
    {
        var toggle = Ui.Toggle(isOn, onChange);
        toggle.VerticalAlignment = VerticalAlignment.Center;
        // Only the column is set, so the caller must add the toggle to a grid with a second
        // column, such as "*,Auto".
        Grid.SetColumn(toggle, 1);
        return toggle;
    }

    // Notebook swatch palette.
    private static readonly string[] NbColors = { "ff2d78", "22e6ff", "7a1ce0", "6a7098", "34c759", "ff9f0a" };
    private static readonly SolidColorBrush TerminalText =
        new(Color.Parse("#33ff7a"));
    private static readonly SolidColorBrush TerminalBg =
        new(Color.Parse("#05080a"));
    // Replace the content with a centered glyph with an explicit size.
    internal static void SetGlyphContent(ContentControl host, string glyph, double size = 15)
    {
        // An existing TextBlock is reused, so repeated calls update only its text and size; any
        // other content is replaced.
        if (host.Content is not TextBlock mark)
        {
            mark = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            host.Content = mark;
        }
        mark.Text = glyph;
        mark.FontSize = size;
        mark[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("F.Icons");
    }

    private async void OnNoteItemMoved(object? sender, PointerEventArgs e)
    {
        if (_notePressAt is not { } pressed) return;
        string? id = _notePressId;
        if (id is null) return;
        // If the left button is no longer down, the pending press is dropped without a drag.
        if (!(e.GetCurrentPoint(NotesScroll).Properties.IsLeftButtonPressed))
        {
            _notePressAt = null; _notePressId = null; return;
        }
        var pos = e.GetPosition(NotesScroll);
        // Movement under 6 pixels on both axes still counts as a press. For example, 5 right and 3
        // down stays put, while 7 right starts the drag.
        if (Math.Abs(pos.Y - pressed.Y) < 6 && Math.Abs(pos.X - pressed.X) < 6) return;
        // These are cleared before awaiting, so move events during the drag cannot start a second
        // one.
        _notePressAt = null; _notePressId = null;

        var data = new DataObject();
        // The drag carries only the note id, under NoteDragFormat.
        data.Set(NoteDragFormat, id);
        NotesList.Classes.Add("dragging");
        try
        {
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        }
        finally
        {
            // Running in finally removes the dragging style and drop marks even when the drag
            // throws.
            NotesList.Classes.Remove("dragging");
            ClearDropMarks();
        }
    }

    private void OnNoteItemReleased(object? sender, PointerReleasedEventArgs e)
    {
        _notePressAt = null; _notePressId = null;
    }

    // A drag leaving the list clears the drop marker.
    private void OnNotesDragLeave(object? sender, DragEventArgs e) => ClearDropMarks();

    // The block cursor only blinks while the body box has focus.
    private void OnCaretTick(object? sender, EventArgs e)
    {
        // Hiding the caret here stops it from staying frozen on screen after focus leaves.
        if (!BodyBox.IsFocused) { BlockCaret.IsVisible = false; return; }
        BlockCaret.IsVisible = !BlockCaret.IsVisible;
    }

    // Toggling must reset the cycle, otherwise the next click would pick up the stale index.
    private void OnFormatToggled(object? sender, EventArgs e) => _fmtIndex = -1;
}
