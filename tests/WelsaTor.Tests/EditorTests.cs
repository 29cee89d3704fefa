using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core.Model;
using WelsaTor.Views.Sheets;
using Xunit;

namespace WelsaTor.Tests;

public class EditorTests
{
    private static TextBox Body(Harness h) => h.Find<TextBox>("BodyBox");

    private static void Select(TextBox box, int start, int end)
    {
        box.Focus();
        box.CaretIndex = end;
        box.SelectionStart = start;
        box.SelectionEnd = end;
        Harness.Settle();
    }

    [AvaloniaFact]
    public void SourceSplitAndPreviewModes()
    {
        var h = new Harness();
        Harness.Click(h.Find<Button>("SegPreview"));
        Assert.False(h.Find<Panel>("SourcePane").IsVisible);
        Assert.True(h.Find<Grid>("PreviewPane").IsVisible);
        Assert.Equal(0.35, h.Find<StackPanel>("ToolbarRow").Opacity);
        Assert.Equal(EditorMode.Preview, h.State.EditorMode);
        Harness.Click(h.Find<Button>("SegSplit"));
        Assert.True(h.Find<Panel>("SourcePane").IsVisible && h.Find<Grid>("PreviewPane").IsVisible);
        // Split pressed again goes back to the source alone.
        Harness.Click(h.Find<Button>("SegSplit"));
        Assert.False(h.Find<Grid>("PreviewPane").IsVisible);
        Assert.Equal("source", h.State.Settings.EditorMode);
    }

    [AvaloniaFact]
    public void PreviewFollowsTheCaretAndSwitchesLightAndDark()
    {
        var h = new Harness();
        var scroll = h.Find<ScrollViewer>("PreviewScroll");
        Assert.Equal(0, scroll.Offset.Y);
        Select(Body(h), Body(h).Text!.Length - 5, Body(h).Text!.Length - 5);
        Thread.Sleep(600);
        Harness.Settle();
        Assert.True(scroll.Offset.Y > 0);

        Assert.True(h.Find<Border>("PreviewBack").Background is SolidColorBrush { Color.R: < 128 });
        Harness.Click(h.Find<Button>("BtnPvAppearance"));
        Assert.Equal("light", h.State.Prefs.PreviewAppearance);
        Assert.True(h.Find<Border>("PreviewBack").Background is SolidColorBrush { Color.R: > 128 });
        var heading = (SelectableTextBlock)h.Find<StackPanel>("PreviewPanel").Children[0];
        Assert.True(heading.Foreground is SolidColorBrush { Color.R: < 128 });
    }

    [AvaloniaFact]
    public void FindInTheEditorStepsAndWrapsAround()
    {
        var h = new Harness();
        Body(h).Focus();
        h.Key(Key.F, RawInputModifiers.Control);
        Assert.True(h.Find<Border>("FindBar").IsVisible);
        var box = h.Find<TextBox>("FindBox");
        // Typed letter by letter, the query keeps the first match after where the search began.
        var status = h.Find<TextBlock>("FindStatus");
        foreach (char letter in "sync") { box.Text += letter; Harness.Settle(); Assert.StartsWith("1/", status.Text); }
        Assert.Equal("1/2", status.Text);
        Assert.Equal("Sync", Body(h).SelectedText);
        h.Key(Key.Enter);
        Assert.Equal("2/2", status.Text);
        h.Key(Key.Enter);
        Assert.Equal("1/2", status.Text);
        h.Key(Key.Enter, RawInputModifiers.Shift);
        Assert.Equal("2/2", status.Text);
        h.Key(Key.F3);
        Assert.Equal("1/2", status.Text);
        box.Text = "gibtsnicht";
        Harness.Settle();
        Assert.Equal("0 matches", status.Text);
        h.Key(Key.Escape);
        Assert.False(h.Find<Border>("FindBar").IsVisible);
    }

    [AvaloniaFact]
    public void FindInThePreviewMarksTheMatchingBlocks()
    {
        var h = new Harness();
        Harness.Click(h.Find<Button>("SegPreview"));
        h.Find<StackPanel>("PreviewPanel").Focus();
        h.Key(Key.F, RawInputModifiers.Control);
        Assert.True(h.Find<Border>("PvFindBar").IsVisible);
        Assert.False(h.Find<Border>("FindBar").IsVisible);
        var query = h.Find<TextBox>("PvFindBox");
        query.Text = "editor";
        Harness.Settle();
        query.Focus();
        h.Key(Key.A, RawInputModifiers.Control);
        Assert.Equal("editor", query.SelectedText);
        // The intro paragraph, the table row "Editor-Prototyp" is in another note: one paragraph here.
        Assert.Equal("1/1", h.Find<TextBlock>("PvFindStatus").Text);
        var marked = (SelectableTextBlock)h.Find<StackPanel>("PreviewPanel").Children[1];
        Assert.NotNull(marked.Background);
    }

    [AvaloniaFact]
    public void ToolbarWrapsASelectionOrInsertsAPlaceholder()
    {
        var h = new Harness();
        var body = Body(h);
        body.Text = "Hallo Welt";
        Select(body, 6, 10);
        Harness.Click(h.Find<Button>("BtnBold"));
        Assert.Equal("Hallo **Welt**", body.Text);
        Assert.Equal("Welt", body.SelectedText);

        Select(body, 0, 0);
        Harness.Click(h.Find<Button>("BtnItalic"));
        Assert.Equal("*italic*Hallo **Welt**", body.Text);
        Assert.Equal("italic", body.SelectedText);

        // A block goes onto a line of its own.
        Select(body, body.Text!.Length, body.Text.Length);
        Harness.Click(h.Find<Button>("BtnQuote"));
        Assert.EndsWith("**Welt**\n> Quote", body.Text);
        Assert.Equal("Quote", body.SelectedText);

        // Link, list and checkbox cannot wrap a selection.
        Select(body, 0, 3);
        Assert.Contains("disabled", h.Find<Button>("BtnLink").Classes);
        Harness.Click(h.Find<Button>("BtnCheckbox"));
        Assert.DoesNotContain("- [ ]", body.Text);

        // Ctrl+. repeats the last format.
        Select(body, body.Text.Length, body.Text.Length);
        h.Key(Key.OemPeriod, RawInputModifiers.Control);
        Assert.EndsWith("> Quote\n> Quote", body.Text);
        Assert.Equal(body.Text, h.State.SelectedNote!.Body);
    }

    [AvaloniaFact]
    public void HeadingMenuLinkAndListSheets()
    {
        var h = new Harness();
        var body = Body(h);
        body.Text = "Titel";
        Select(body, 5, 5);
        Harness.Click(h.Find<Button>("BtnHeading"));
        h.Menu("Heading 2");
        Assert.Equal("Titel\n## Heading", body.Text);
        Select(body, 0, 5);
        Harness.Click(h.Find<Button>("BtnHeading"));
        h.Menu("Heading 1");
        Assert.Equal("# Titel\n## Heading", body.Text);

        Select(body, body.Text.Length, body.Text.Length);
        Harness.Click(h.Find<Button>("BtnLink"));
        var link = h.Sheet<LinkSheet>();
        Harness.Field(link, "https://…").Text = "example.org";
        Harness.Field(link, "Link text").Text = "Beispiel";
        Harness.Click(Harness.Button(link, "Insert"));
        Assert.Equal("# Titel\n## Heading[Beispiel](https://example.org)", body.Text);

        Harness.Click(h.Find<Button>("BtnList"));
        var list = h.Sheet<ListSheet>();
        h.Press(list.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "3"));
        Harness.Click(Harness.Button(list, "Insert"));
        Assert.EndsWith("(https://example.org)\n- Item\n  - Sub-item\n    - Detail\n- Item", body.Text);
    }

    [AvaloniaFact]
    public void FormatPopupByKeyboard()
    {
        var h = new Harness();
        var body = Body(h);
        body.Text = "abc";
        Select(body, 0, 3);
        h.Key(Key.L, RawInputModifiers.Control);
        // With a selection only wrapping formats are offered: Bold is highlighted, Down goes to Italic.
        h.Key(Key.Down);
        h.Key(Key.Enter);
        Assert.Equal("*abc*", body.Text);
        // Escape closes without a change.
        h.Key(Key.L, RawInputModifiers.Control);
        h.Key(Key.Escape);
        Assert.Equal("*abc*", body.Text);
    }

    [AvaloniaFact]
    public void EditorContextMenuSelectsAll()
    {
        var h = new Harness();
        var body = Body(h);
        body.ContextMenu!.Open(body);
        h.Menu("Select all");
        Assert.Equal(body.Text, body.SelectedText);
        body.ContextMenu.Close();
    }

    [AvaloniaFact]
    public void DisplayOptionsFocusModeAndTerminalLook()
    {
        var h = new Harness();
        Harness.Click(h.Find<Button>("BtnDisplay"));
        var popup = h.Find<Panel>("EditorRoot").Children.OfType<Avalonia.Controls.Primitives.Popup>().Single();
        var panel = popup.Child!;
        h.Press(panel.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "A+"));
        Assert.Equal(15, h.State.Prefs.EditorFontSize);
        Assert.Equal(15, Body(h).FontSize);
        h.Press(popup.Child!.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Fira Code"));
        Assert.Equal("firacode", h.State.Prefs.EditorMonoFont);
        popup.Child!.GetVisualDescendants().OfType<ToggleSwitch>().First().IsChecked = true;
        Assert.True(h.State.Prefs.TerminalMode);
        Assert.Equal(Color.Parse("#33ff7a"), ((SolidColorBrush)Body(h).Foreground!).Color);
        popup.IsOpen = false;

        Harness.Click(h.Find<Button>("BtnFocusMode"));
        Assert.False(h.Find<Border>("NotesColumn").IsVisible);
        Assert.False(h.Find<Border>("SidebarColumn").IsVisible);
        Harness.Click(h.Find<Button>("BtnFocusMode"));
        Assert.True(h.Find<Border>("NotesColumn").IsVisible);
    }

    [AvaloniaFact]
    public async Task PreviewSelectAllAndCopy()
    {
        var h = new Harness();
        h.Find<StackPanel>("PreviewPanel").Focus();
        h.Key(Key.A, RawInputModifiers.Control);
        var blocks = h.Find<StackPanel>("PreviewPanel").GetVisualDescendants().OfType<SelectableTextBlock>().ToList();
        Assert.All(blocks, b => Assert.Equal(b.Text ?? b.Inlines!.Text, b.SelectedText));
        h.Key(Key.C, RawInputModifiers.Control);
        string? copied = await h.Window.Clipboard!.GetTextAsync();
        Assert.StartsWith("Wochennotiz – KW 28\n\nFokus dieser Woche", copied);
    }
}
