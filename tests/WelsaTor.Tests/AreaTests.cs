using System.IO.Compression;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core.Model;
using Lanbelix.Core.Sync;
using Lanbelix.Tests;
using WelsaTor.Views;
using WelsaTor.Views.Sheets;
using Xunit;

namespace WelsaTor.Tests;

public class AreaTests
{
    private static IEnumerable<string?> Texts(Control c) => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public void SettingsApplyAppearanceLanguageAndTheAiKey()
    {
        var h = new Harness();
        double NotebookRowHeight() => h.Find<ItemsControl>("NotebookList").ContainerFromIndex(0)!.Bounds.Height;
        double comfortable = NotebookRowHeight();
        h.Key(Key.OemComma, RawInputModifiers.Control);
        var page = h.Area<SettingsPage>();
        foreach (var choice in new[] { "Dark", "Compact", "Block caret" })
            h.Press(page.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == choice));
        Assert.Equal(Appearance.Dark, h.State.Appearance);
        Assert.Equal(h.State.Theme.Canvas, ((SolidColorBrush)h.Window.Background!).Color);
        // The open Notes area follows at once: light editor text, tighter rows, only the drawn block caret, also in terminal mode.
        h.Key(Key.D1, RawInputModifiers.Control);
        var body = h.Find<TextBox>("BodyBox");
        Assert.Equal(h.State.Theme.Text, ((SolidColorBrush)body.Foreground!).Color);
        Assert.True(NotebookRowHeight() < comfortable);
        h.Press(h.Find<Border>("TerminalToggle"));
        Assert.True(h.State.Prefs.TerminalMode);
        Assert.Same(Brushes.Transparent, body.CaretBrush);
        h.Key(Key.OemComma, RawInputModifiers.Control);
        h.Press(page.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Nord"));
        Assert.True(h.State.Theme.IsNord);

        var key = page.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "sk-ant-…");
        key.Text = "sk-test";
        Harness.Click(page.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Save"));
        Assert.True(h.State.HasAnthropicKey);
        Assert.True(h.Notes.FindControl<Button>("BtnAi")!.IsVisible);

        h.Press(page.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Deutsch"));
        Assert.Equal("Einstellungen", h.Window.GetVisualDescendants().OfType<TextBlock>().First().Text);
        Assert.Contains("Darstellung".ToUpperInvariant(), Texts(h.Area<SettingsPage>()));
    }

    [AvaloniaFact]
    public async Task CloudSignInSyncAndEncryptionFromSettings()
    {
        var (app, url) = await Servers.Start(CloudStub.Server.Build([]));
        await using var _ = app;
        await new CloudClient(url).Register("mara@example.org", "langes-passwort", "other");
        var h = new Harness();
        h.Key(Key.OemComma, RawInputModifiers.Control);
        h.Press(h.Area<SettingsPage>().GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Sign in …"));
        var sheet = h.Sheet<CloudAccountSheet>();
        h.Press(sheet.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Different server …"));
        Harness.Field(sheet, CloudClient.DefaultBaseUrl).Text = url;
        Harness.Field(sheet, "name@example.com").Text = "mara@example.org";
        Harness.Field(sheet, "").Text = "langes-passwort";
        Harness.Click(Harness.Button(sheet, "Sign in"));
        Harness.Until(() => !sheet.IsVisible);
        Assert.True(h.State.Cloud.SignedIn);
        Assert.Contains("Signed in as mara@example.org · " + url, Texts(h.Area<SettingsPage>()));

        h.Press(h.Area<SettingsPage>().GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Set up end-to-end encryption …"));
        var setup = h.Sheet<E2EESetupSheet>();
        foreach (var box in setup.GetVisualDescendants().OfType<TextBox>().ToList()) box.Text = "tresor-passwort";
        Harness.Click(Harness.Button(setup, "Activate"));
        Harness.Until(() => setup.GetVisualDescendants().OfType<CheckBox>().Any());
        setup.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Harness.Click(Harness.Button(setup, "Done"));
        Assert.True(h.State.Cloud.E2EEEnabled && !h.State.Cloud.Locked);
        Assert.Contains("Change passphrase …", Texts(h.Area<SettingsPage>()));

        var peek = new CloudClient(url, (await new CloudClient(url).Login("mara@example.org", "langes-passwort", "peek")).Token);
        var stored = (await peek.Sync(0, [])).Records;
        Assert.Contains(stored, r => r.Kind == "note" && CloudCrypto.IsEncrypted(r.Data));
    }

    [AvaloniaFact]
    public void VaultIsLockedWithoutTheKeyThenNewImportAndExport()
    {
        var h = new Harness();
        h.Key(Key.D5, RawInputModifiers.Control);
        var page = h.Area<VaultPage>();
        Assert.Contains(Texts(page), t => t?.StartsWith("The vault is locked") == true);
        // Locked, neither a new entry nor import or export is offered.
        Assert.DoesNotContain(page.GetVisualDescendants().OfType<Button>(), b => b.IsEffectivelyEnabled);

        h.State.Cloud.SetupE2EE("tresor-passwort").GetAwaiter().GetResult();
        page.Rebuild();
        Harness.Click(page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "New entry"));
        var editor = h.Sheet<CredentialEditor>();
        Harness.Field(editor, "Title").Text = "Bank";
        Harness.Field(editor, "Username or email").Text = "lea";
        Harness.Field(editor, "example.com").Text = "bank.example";
        Harness.Click(Harness.Button(editor, "Save"));
        Assert.Contains("bank.example", Texts(h.Area<VaultPage>()));

        string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.WriteAllText(csv, "name,url,username,password\nMail,https://mail.example,lea@mail.example,pw\n");
        Assert.Equal(1, page.ImportCsv(csv));
        File.WriteAllText(csv, "nur,quatsch\n1,2\n");
        Assert.Null(page.ImportCsv(csv));
        string json = Path.ChangeExtension(csv, ".json");
        // "Bank" has no password, so the export skips it.
        Assert.Equal(1, page.ExportJson(json));
        Assert.Contains("\"email\": \"lea@mail.example\"", File.ReadAllText(json));
    }

    [AvaloniaFact]
    public void CalendarAccountEventsAndANewEvent()
    {
        Servers.EnsureRadicale();
        var h = new Harness();
        h.Key(Key.D4, RawInputModifiers.Control);
        var page = h.Area<CalendarPage>();
        var pending = page.AddAccount(Servers.CalDav, Servers.CalDavUser, Servers.CalDavPassword);
        Harness.Until(() => pending.IsCompleted);
        Assert.StartsWith("Updated", Texts(page).First(t => t?.StartsWith("Updated") == true || t?.StartsWith("Error") == true));

        string title = "Planung " + Guid.NewGuid().ToString("N")[..6];
        Harness.Click(page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "New event"));
        var editor = h.Sheet<EventEditor>();
        Harness.Field(editor, "Title").Text = title;
        Harness.Click(Harness.Button(editor, "Save"));
        Harness.Until(() => h.State.Dav.Pending.IsCompleted && Texts(page).Contains(title));
        var ev = h.State.Dav.Events.Single(e => e.Summary == title);
        Assert.False(ev.Dirty);
        Assert.NotEmpty(ev.Etag);
    }

    [AvaloniaFact]
    public void TasksAndPlannerShowTheStoredData()
    {
        var h = new Harness();
        h.Key(Key.D2, RawInputModifiers.Control);
        var tasks = Texts(h.Area<TasksPage>()).ToList();
        Assert.True(tasks.IndexOf("TODAY") < tasks.IndexOf("Offline-Sync skizzieren"));
        Assert.True(tasks.IndexOf("THIS WEEK") < tasks.IndexOf("Sync-Alpha vorbereiten"));
        Assert.True(tasks.IndexOf("NO DATE") > tasks.IndexOf("Sync-Alpha vorbereiten"));
        h.State.Prefs.ShowWeekend = false;
        h.Key(Key.D3, RawInputModifiers.Control);
        var planner = Texts(h.Area<PlannerPage>()).ToList();
        Assert.True(planner.IndexOf("MONDAY") < planner.IndexOf("Sprint-Planung"));
        Assert.DoesNotContain("Wochenreview", planner);
    }

    [AvaloniaFact]
    public async Task AiEditReplacesTheSelection()
    {
        var (app, url) = await Servers.Start(AnthropicStub.Server.Build([]));
        await using var _ = app;
        Environment.SetEnvironmentVariable("LANBELIX_ANTHROPIC_URL", url + "/v1/messages");
        var h = new Harness();
        h.State.SetAnthropicKey("sk-test");
        var body = h.Notes.FindControl<TextBox>("BodyBox")!;
        body.Text = "eins zwei";
        body.Focus();
        body.CaretIndex = 9;
        body.SelectionStart = 5;
        body.SelectionEnd = 9;
        Harness.Click(h.Notes.FindControl<Button>("BtnAi")!);
        var sheet = h.Sheet<AiEditSheet>();
        sheet.GetVisualDescendants().OfType<TextBox>().Single().Text = "groß";
        Harness.Click(Harness.Button(sheet, "Run"));
        Harness.Until(() => !sheet.IsVisible);
        Assert.StartsWith("eins ", body.Text);
        Assert.Contains("ZWEI", body.Text);
        Assert.Equal(body.Text, h.State.SelectedNote!.Body);
    }

    [AvaloniaFact]
    public void PrintWritesAPdfOfPageImages()
    {
        var h = new Harness();
        string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        int pages = MarkdownPrint.WritePdf(pdf, "Wochennotiz", h.State.SelectedNote!.Body + "\n\n" + string.Join("\n\n", Enumerable.Repeat("Absatz", 80)),
            MarkdownPrint.PaperPalette(new Palette()), new MarkdownPrint.Options());
        Assert.True(pages >= 2);
        byte[] file = File.ReadAllBytes(pdf);
        string text = Encoding.Latin1.GetString(file);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.Contains($"/Count {pages}", text);
        // The first page image inflates to a 1190 × 1684 RGB picture with ink on it.
        int start = text.IndexOf("stream\n", text.IndexOf("/Subtype /Image")) + 7;
        int length = int.Parse(System.Text.RegularExpressions.Regex.Match(text[text.IndexOf("/Subtype /Image")..], @"/Length (\d+)").Groups[1].Value);
        using var z = new ZLibStream(new MemoryStream(file, start, length), CompressionMode.Decompress);
        using var rgb = new MemoryStream();
        z.CopyTo(rgb);
        Assert.Equal(1190 * 1684 * 3, rgb.Length);
        Assert.Contains(rgb.ToArray(), b => b < 100);
        // The xref offsets point at their objects.
        int xref = int.Parse(text[(text.LastIndexOf("startxref") + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref", text[xref..]);
    }

    [AvaloniaFact]
    public void MarkdownFilesOpenAsLinkedNotesAndEditsWriteBack()
    {
        var h = new Harness();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".md");
        File.WriteAllText(path, "# Aus der Datei\n\nText");
        h.State.OpenFiles(Program.MarkdownPaths([path, "ignored.txt"]));
        Harness.Settle();
        Assert.Equal(Path.GetFileNameWithoutExtension(path), h.Notes.FindControl<TextBox>("TitleBox")!.Text);
        Assert.Equal(path, h.Rows.First(r => r.IsSelected).GlyphTip);
        h.Notes.FindControl<TextBox>("BodyBox")!.Text = "# Aus der Datei\n\nGeändert";
        Harness.Settle();
        Assert.Equal("# Aus der Datei\n\nGeändert", File.ReadAllText(path));
        // Opening the same file again selects the note it already has.
        h.State.OpenFiles([path]);
        Assert.Single(h.State.Notes, n => n.FilePath == path);
    }
}
