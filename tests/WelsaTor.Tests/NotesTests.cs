/*
 * Headless Avalonia tests drive the notes screen through a Harness built with seeded notebooks and
 * notes. They act on named controls by raising routed events directly, and call Harness.Settle so
 * queued UI work runs before asserting. Checks cover both what is visible (rows, editors, preview)
 * and what is stored (h.State, its Db and Prefs). Every test builds its own Harness, so no test
 * depends on state changed by another.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using WelsaTor.Views;
using WelsaTor.Views.Sheets;
using Xunit;

namespace WelsaTor.Tests;

public class NotesTests
{
    /// <summary>
    /// Title and body editors are looked up by control name each time, so a test sees the current
    /// instance after the view reloads.
    /// </summary>
    private static TextBox Body(Harness h) => h.Find<TextBox>("BodyBox");
    private static TextBox Title(Harness h) => h.Find<TextBox>("TitleBox");

    [AvaloniaFact]
    public void StartsOnTheSeededNotesArea()
    {
        var h = new Harness();
        var notebooks = (IEnumerable<NotebookRow>)h.Find<ItemsControl>("NotebookList").ItemsSource!;
        // Compared as an ordered sequence of (name, note count) pairs, so both the seeded order
        // and the counts must match.
        Assert.Equal(new[] { ("Arbeit", 3), ("Persönlich", 1), ("Ideen", 1), ("Archiv", 0) }, notebooks.Select(n => (n.Name, n.Count)));
        Assert.Equal("Wochennotiz – KW 28", h.Rows.First().Title);
        Assert.True(h.Rows.First().IsSelected);
        Assert.Equal("Wochennotiz – KW 28", Title(h).Text);
        Assert.StartsWith("# Wochennotiz", Body(h).Text);
        var preview = h.Find<StackPanel>("PreviewPanel");
        // The preview's first child holds the rendered title, so the preview follows the initially
        // selected note.
        Assert.Equal("Wochennotiz – KW 28", ((SelectableTextBlock)preview.Children[0]).Inlines!.Text);
    }

    [AvaloniaFact]
    public void PickingANotebookShowsItsNotes()
    {
        var h = new Harness();
        // Presses the notebook's label text inside the list, then checks both the filtered rows
        // and the persisted selection.
        h.Press(h.Find<ItemsControl>("NotebookList").GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Persönlich"));
        Assert.Equal(new[] { "Leseliste" }, h.Rows.Select(r => r.Title));
        Assert.Equal("Leseliste", Title(h).Text);
        Assert.Equal("nb-persoenlich", h.State.Prefs.SelectedNotebookId);
    }

    /// <summary>
    /// Simulates dropping a dragged note onto the row showing targetTitle, carrying only the note
    /// id in NotesView's drag format.
    /// </summary>
    private static void DropOn(Harness h, string draggedId, string targetTitle, bool above)
    {
        var list = h.Find<ItemsControl>("NotesList");
        var container = list.GetVisualDescendants().OfType<ContentPresenter>().First(c => (c.DataContext as NoteRow)?.Title == targetTitle);
        var data = new DataObject();
        data.Set(NotesView.NoteDragFormat, draggedId);
        // A point 2 px from the top counts as "above" and 2 px from the bottom as "below"; for a
        // 40 px row, below is y = 38.
        var at = new Point(10, above ? 2 : container.Bounds.Height - 2);
        container.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, container, at, KeyModifiers.None));
        Harness.Settle();
    }

    [AvaloniaFact]
    public void SortOrderAndManualDragOrder()
    {
        var h = new Harness();
        // Sorting takes two menu picks, first the field and then the direction.
        void Sort(string entry) { h.Press(h.Find<Border>("SortButton")); h.Menu(entry); }
        Sort("Name");
        Sort("A → Z");
        Assert.Equal(new[] { "Design-Kritik – 08. Juli", "Roadmap – Q3", "Wochennotiz – KW 28" }, h.Rows.Select(r => r.Title));
        // Outside the manual order a drop changes nothing.
        DropOn(h, "wochennotiz-kw-28", "Design-Kritik – 08. Juli", above: true);
        Assert.Equal("Design-Kritik – 08. Juli", h.Rows.First().Title);

        Sort("Manual (drag)");
        // Prefs.Load reads the saved settings, so choosing Manual must be persisted and not only
        // held in memory.
        Assert.Equal(nameof(NoteSort.Manual), Prefs.Load().NotesSort);
        DropOn(h, "design-kritik-08-juli", "Wochennotiz – KW 28", above: true);
        // Dropping Design-Kritik above Wochennotiz moves it to the front.
        Assert.Equal(new[] { "Design-Kritik – 08. Juli", "Wochennotiz – KW 28", "Roadmap – Q3" }, h.Rows.Select(r => r.Title));
        DropOn(h, "design-kritik-08-juli", "Roadmap – Q3", above: false);
        // Dropping the same note below Roadmap then moves it from first to last.
        Assert.Equal(new[] { "Wochennotiz – KW 28", "Roadmap – Q3", "Design-Kritik – 08. Juli" }, h.Rows.Select(r => r.Title));
        // The stored note order matches the displayed manual order.
        Assert.Equal(new[] { "wochennotiz-kw-28", "roadmap-q3", "design-kritik-08-juli" }, h.State.Db.Notes().Take(3).Select(n => n.Id));
    }

    [AvaloniaFact]
    public void ArrowKeysWalkTheListAndLoadAfterAPause()
    {
        var h = new Harness();
        var list = h.Find<ItemsControl>("NotesList");
        // Down moves the selection from the first to the second row at once, before any delayed
        // load runs.
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Down });
        Assert.Equal("roadmap-q3", h.State.SelectedNoteId);
        Assert.True(h.Rows.ElementAt(1).IsSelected);
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.End });
        // The pause gives the pending load time to fire, after which the editor shows the last
        // note.
        Thread.Sleep(300);
        Harness.Settle();
        Assert.Equal("Design-Kritik – 08. Juli", Title(h).Text);
        list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Home });
        Assert.Equal("wochennotiz-kw-28", h.State.SelectedNoteId);
    }

    [AvaloniaFact]
    public void NewNoteTitleAndBodyAreSaved()
    {
        var h = new Harness();
        h.Press(h.Find<Border>("NewNoteButton"));
        // The new note joins the three seeded Arbeit notes.
        Assert.Equal(4, h.Rows.Count());
        Assert.Equal("New note", Title(h).Text);

        Title(h).Text = "Einkauf";
        // Enter commits the title, so the Escape below reverts the edit to "Einkauf" and not to
        // "New note".
        Title(h).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Harness.Settle();
        Title(h).Text = "verworfen";
        Title(h).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.Equal("Einkauf", Title(h).Text);

        Body(h).Text = "Milch **und** Brot";
        // Settle lets the body edit reach the store before it is read back.
        Harness.Settle();
        var stored = h.State.Db.Notes().Single(n => n.Title == "Einkauf");
        Assert.Equal("Milch **und** Brot", stored.Body);
        // The row excerpt drops the ** markers, while the preview below renders "und" as a bold
        // run.
        Assert.Equal("Milch und Brot", h.Rows.First(r => r.Id == stored.Id).Excerpt);
        var preview = (SelectableTextBlock)h.Find<StackPanel>("PreviewPanel").Children[0];
        Assert.Contains(preview.Inlines!.OfType<Avalonia.Controls.Documents.Run>(), r => r.Text == "und" && r.FontWeight == FontWeight.Bold);
    }

    [AvaloniaFact]
    public void DeleteAsksOnceThenNoMoreWhenOptedOut()
    {
        var h = new Harness();
        // The first noterow is Wochennotiz, the note that is expected to be gone afterwards.
        var row = h.Find<ItemsControl>("NotesList").GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("noterow"));
        row.RaiseEvent(new ContextRequestedEventArgs());
        h.Menu("Delete");
        var sheet = h.Sheet<ConfirmSheet>();
        // Ticking the sheet's only checkbox opts out of future confirmations, shown by
        // ConfirmDeleteNote turning false.
        sheet.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Harness.Click(Harness.Button(sheet, "Delete"));
        Assert.Equal(2, h.Rows.Count());
        Assert.False(h.State.Prefs.ConfirmDeleteNote);
        Assert.DoesNotContain(h.State.Db.Notes(), n => n.Id == "wochennotiz-kw-28");

        // With the opt-out in place, the second delete must remove a row (2 → 1) without opening
        // another sheet.
        int sheets = h.Opened.Count;
        h.Find<ItemsControl>("NotesList").GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("noterow"))
            .RaiseEvent(new ContextRequestedEventArgs());
        h.Menu("Delete");
        Assert.Single(h.Rows);
        Assert.Equal(sheets, h.Opened.Count);
    }

    [AvaloniaFact]
    public void NewNotebookWithNameAndColour()
    {
        var h = new Harness();
        h.Press(h.Find<Border>("AddNotebookButton"));
        var sheet = h.Sheet<NotebookSheet>();
        Harness.Field(sheet, "Notebook").Text = "Reisen";
        // "#34C759" is stored as "34c759", lower case and without the '#'.
        Harness.Field(sheet, "ff2d78").Text = "#34C759";
        Harness.Click(Harness.Button(sheet, "Save"));
        var nb = h.State.Notebooks.Single(n => n.Name == "Reisen");
        Assert.Equal("34c759", nb.ColorHex);
        Assert.Equal(nb.Id, h.State.SelectedNotebookId);
        // The new notebook becomes the selected one and starts with no notes.
        Assert.Empty(h.Rows);
    }

    [AvaloniaFact]
    public void AvatarIsScaledAndShown()
    {
        var h = new Harness();
        // A 400×200 image is encoded as PNG; three arbitrary bytes make Encode return null.
        var big = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(400, 200));
        using var png = new MemoryStream();
        big.Save(png);
        string stored = Lanbelix.Core.Store.NotebookAvatar.Encode(png.ToArray())!;
        Assert.Null(Lanbelix.Core.Store.NotebookAvatar.Encode([1, 2, 3]));
        h.State.SetNotebookAvatar("nb-ideen", stored);
        var image = h.State.NotebookAvatarImage(h.State.Notebooks.Single(n => n.Id == "nb-ideen"))!;
        // The avatar comes back at 128×64, keeping the 2:1 aspect ratio.
        Assert.Equal(new PixelSize(128, 64), image.PixelSize);
        h.Notes.RefreshAll();
        Harness.Settle();
        Harness.Settle();
        // After the refresh and two settle passes, exactly one Image appears in the notebook list,
        // for nb-ideen.
        Assert.Single(h.Find<ItemsControl>("NotebookList").GetVisualDescendants().OfType<Image>());
    }
}
