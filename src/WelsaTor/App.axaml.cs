/*
 * Starts the desktop application. It opens the workspace and loads any Markdown files given on the
 * command line. It then shows the main window and has SingleInstance hand files from later
 * launches to this instance's state.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Lanbelix.Core.Store;

namespace WelsaTor;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Öffnet den Fundus (ein neuer bekommt die Beispieldaten) und den Zustand darauf.</summary>
    public static AppState OpenWorkspace()
    {
        // Checked before the Database is opened, so seeding depends on whether the file existed at
        // startup.
        bool fresh = !File.Exists(AppPaths.WorkspacePath);
        var db = new Database(AppPaths.WorkspacePath);
        if (fresh) SeedData.Seed(db);
        var state = new AppState(db);
        state.ApplyTheme();
        return state;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var state = OpenWorkspace();
            state.OpenFiles(Program.MarkdownPaths(desktop.Args ?? []));
            var window = new MainWindow(state);
            desktop.MainWindow = window;
            // Posted to the UI thread because the listener calls back from elsewhere, and state
            // and window may only be touched there.
            SingleInstance.Listen(files => Dispatcher.UIThread.Post(() =>
            {
                state.OpenFiles(files);
                window.Activate();
            }));
            // Listening stops when the desktop lifetime exits.
            desktop.Exit += (_, _) => SingleInstance.Stop();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
