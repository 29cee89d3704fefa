/*
 * Hosts the in-process stubs on ports chosen at start and reports their real address; also runs
 * the CalDAV server's start script once per process.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Lanbelix.Tests;

/// <summary>The servers the service tests talk to: the stubs in-process on free loopback ports,
/// Radicale through stubs/radicale/start.sh.</summary>
public static class Servers
{
    public const string CalDav = "http://127.0.0.1:5232/";
    public const string CalDavUser = "anna", CalDavPassword = "anna-geheim";

    public static async Task<(WebApplication App, string Url)> Start(WebApplication app)
    {
        // Port 0 lets the OS pick a free port; the bound address is only known after StartAsync
        // and is read from IServerAddressesFeature.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, url);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at build time; two folders up is the
    /// repository root that holds stubs.
    /// </summary>
    public static string Root([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>
    /// Lazy runs the script once, even with concurrent callers, and keeps a failed result, so every
    /// later EnsureRadicale throws without retrying.
    /// </summary>
    private static readonly Lazy<bool> Radicale = new(() =>
    {
        using var p = Process.Start("bash", Path.Combine(Root(), "stubs", "radicale", "start.sh"));
        p.WaitForExit();
        return p.ExitCode == 0;
    });

    public static void EnsureRadicale()
    {
        if (!Radicale.Value) throw new InvalidOperationException("Radicale did not start (apt-get install radicale)");
    }
}
