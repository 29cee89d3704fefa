using Avalonia;
using Lanbelix.Core.Store;

namespace WelsaTor;

public static class Program
{
    /// <summary>.md-Pfade der Befehlszeile; ein zweiter Start reicht sie an die laufende Instanz weiter und endet.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var files = MarkdownPaths(args);
        if (SingleInstance.HandOff(files)) return;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static List<string> MarkdownPaths(IEnumerable<string> args) =>
        args.Where(a => a.EndsWith(".md", StringComparison.OrdinalIgnoreCase)).Select(Path.GetFullPath).ToList();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
