namespace Lanbelix.Core.Store;

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>App-Einzelinstanz über einen Unix-Domain-Socket, pro Workspace (Pfadhash im Namen).
/// Ein Zweitstart übergibt seine CLI-Dateien per Socket und beendet sich; die laufende Instanz
/// öffnet sie.</summary>
public static class SingleInstance
{
    private static Socket? _listener;

    /// <summary>Socket-Datei mit Pfadhash im Namen: in $XDG_RUNTIME_DIR, sonst im Temp-Verzeichnis.</summary>
    private static string SocketPath
    {
        get
        {
            // The first 12 hex digits of the SHA-256 of the workspace path give one socket per
            // path string. Two spellings of the same folder get different sockets.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppPaths.WorkspacePath)))
                .Substring(0, 12).ToLowerInvariant();
            return Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Path.GetTempPath(),
                "lanbelix-" + hash + ".sock");
        }
    }

    /// <summary>CLI-Dateien an die laufende Instanz übergeben. True ⇒ übergeben, der Aufrufer soll
    /// sich beenden; False ⇒ niemand lauscht — weiterstarten wie immer.</summary>
    public static bool HandOff(IReadOnlyList<string> paths)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
            // One path per line, with a trailing newline. The receiver trims each line and drops
            // empty ones, so an empty list still arrives as an empty batch.
            socket.Send(Encoding.UTF8.GetBytes(string.Join("\n", paths) + "\n"));
            return true;
        }
        catch (SocketException)
        {
            return false; // keine laufende Instanz
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Lauscht bis <see cref="Stop"/> (oder Programmende) und übergibt empfangene Dateien
    /// an <paramref name="onFiles"/>.</summary>
    public static void Listen(Action<List<string>> onFiles)
    {
        Socket? socket = null;
        try
        {
            // Bind fails while the socket file exists, so the file is removed first.
            try { File.Delete(SocketPath); } catch (IOException) { } // evtl. verwaiste Datei
            socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(SocketPath));
            socket.Listen(4);
            _listener = socket;
        }
        catch (Exception ex) when (ex is SocketException or IOException or PlatformNotSupportedException)
        {
            socket?.Dispose();
            return; // Einzelinstanz dann nicht erzwingbar — kein CLI-Handoff
        }
        new Thread(() =>
        {
            var buffer = new byte[8192];
            while (_listener is { } listener)
            {
                Socket connection;
                try { connection = listener.Accept(); }
                catch (SocketException) { break; }        // Socket geschlossen (Stop()/Programmende)
                catch (ObjectDisposedException) { break; }
                try
                {
                    // A single Receive of at most 8192 bytes makes up the whole message. Bytes
                    // beyond that are not read.
                    var n = connection.Receive(buffer);
                    var files = new List<string>();
                    foreach (var line in Encoding.UTF8.GetString(buffer, 0, n).Split('\n'))
                    {
                        if (line.Trim().Length > 0)
                            files.Add(line.Trim());
                    }
                    // This runs on the listener thread, not the UI thread, and it runs even for an
                    // empty batch.
                    onFiles(files);
                }
                catch (SocketException) { }            // ein kaputter Client stoppt den Listener nicht
                finally { connection.Dispose(); }
            }
        })
        {
            IsBackground = true, Name = "lanbelix-single-instance",
        }.Start();
    }

    /// <summary>Listener schließen — der Listener-Thread endet daran — und die Socket-Datei entfernen.</summary>
    public static void Stop()
    {
        // The field is cleared before disposing so the loop stops at its next check. Disposing
        // makes a pending Accept throw.
        var listener = _listener;
        _listener = null;
        try { listener?.Dispose(); } catch (ObjectDisposedException) { }
        try { File.Delete(SocketPath); } catch (IOException) { }
    }
}
