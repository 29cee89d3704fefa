using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using WelsaTor;
using WelsaTor.Views;
using WelsaTor.Views.Sheets;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WelsaTor.Tests.TestApp))]

namespace WelsaTor.Tests;

public static class TestApp
{
    /// <summary>
    /// Skia draws for real here instead of the headless stub, so bitmaps such as the avatar test's
    /// render target hold actual pixels.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>A fresh seeded workspace in its own folder, opened as the program opens it, in the main window.</summary>
public sealed class Harness
{
    public AppState State { get; }
    public MainWindow Window { get; }
    public NotesView Notes => Window.NotesView;
    public List<Window> Opened { get; } = new();

    public List<MenuItem> MenuItems { get; } = new();

    static Harness()
    {
        // Class handlers are registered once per process. Each one forwards to the harness built
        // on the same thread, so a test only sees its own windows and menu items.
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Current?.Opened.Add((Window)s!));
        Control.LoadedEvent.AddClassHandler(typeof(MenuItem), (s, _) => Current?.MenuItems.Add((MenuItem)s!));
    }

    /// <summary>Clicks the shown menu item whose text contains <paramref name="text"/>.</summary>
    public void Menu(string text)
    {
        Settle();
        // Items from menus that have closed stay in the list, so the last visible match is taken.
        // A header that is a control is matched on the text of its TextBlocks joined together.
        var item = MenuItems.Last(m => m.IsVisible && (m.Header as string ?? string.Concat(((Control)m.Header!).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text))).Contains(text));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Settle();
    }

    /// <summary>
    /// This is per thread, so tests on other threads do not receive each other's windows or menu
    /// items.
    /// </summary>
    [ThreadStatic] private static Harness? Current;

    public Harness()
    {
        Current = this;
        // Every harness gets a new, empty base folder, so prefs and the store never carry over
        // between tests. Prefs.Load reads from this same folder.
        AppPaths.OverrideBaseDir(Path.Combine(Path.GetTempPath(), "welsator-tests", Guid.NewGuid().ToString("N")));
        State = App.OpenWorkspace();
        // Tests find labels such as "Delete" or "Manual (drag)" by their English text.
        State.Language = AppLanguage.En;
        // A fixed size keeps layout, and the points the tests press or drag, the same on every
        // run.
        Window = new MainWindow(State) { Width = 1300, Height = 850 };
        Window.Show();
        Settle();
    }

    public static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        // The render tick runs layout and render passes. The second RunJobs then handles work
        // those passes queue.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// This looks in the visual tree first, then falls back to the logical tree for controls that
    /// have no visual yet. It throws if neither tree has the control.
    /// </summary>
    public T Find<T>(string name) where T : Control =>
        Window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.Name == name)
        ?? Window.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    public static void Click(Button b)
    {
        b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Settle();
    }

    public void Key(Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        Window.KeyPress(key, mods, PhysicalKey.None, null);
        Settle();
    }

    /// <summary>A left press on a control, as the pointer would give it.</summary>
    public void Press(Control c)
    {
        var root = TopLevel.GetTopLevel(c)!;
        // Bounds are read right after, so layout must be current or the centre comes out wrong.
        root.UpdateLayout();
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), root)!.Value;
        root.MouseDown(at, MouseButton.Left);
        root.MouseUp(at, MouseButton.Left);
        // The pointer is moved off the control so its hover state does not carry into the next
        // step.
        root.MouseMove(new Point(1, 1));
        Settle();
    }

    /// <summary>The sheet of type T that opened last; waits for its dialog to show.</summary>
    public T Sheet<T>() where T : Window
    {
        Settle();
        // Closed sheets stay in Opened, so only visible ones count.
        return Opened.OfType<T>().Last(w => w.IsVisible);
    }

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds, for work that waits on a server.</summary>
    public static void Until(Func<bool> done)
    {
        // This polls every 20 ms for at most 15 seconds, then fails the test.
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!done() && DateTime.UtcNow < end) { Thread.Sleep(20); Settle(); }
        Assert.True(done(), "timed out");
    }

    public T Area<T>() where T : Control => (T)Find<ContentControl>("AreaHost").Content!;

    public static TextBox Field(Window sheet, string watermark) =>
        sheet.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == watermark);

    public static Button Button(Window sheet, string label) =>
        sheet.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label);

    public IEnumerable<NoteRow> Rows => (IEnumerable<NoteRow>)Find<ItemsControl>("NotesList").ItemsSource!;
}
