/*
 * Defines the exception used for cloud requests. It holds an error kind, HTTP status and server
 * message, and builds its text from these when constructed: HTTP errors include the status and any
 * server message, transport errors get a fixed message, and every other kind reads as an invalid
 * response.
 */
namespace Lanbelix.Core.Sync;

public enum CloudErrorKind { Transport, Http, Invalid }

public sealed class CloudException : Exception
{
    public CloudErrorKind Kind { get; }
    public int StatusCode { get; }
    public string ServerMessage { get; }
    public CloudException(CloudErrorKind kind, int status = 0, string serverMessage = "") : base(Describe(kind, status, serverMessage))
    { Kind = kind; StatusCode = status; ServerMessage = serverMessage; }

    /// <summary>
    /// Invalid, and any kind not listed, fall to the last arm.
    /// </summary>
    private static string Describe(CloudErrorKind kind, int status, string msg) => kind switch
    {
        CloudErrorKind.Http => msg.Length > 0 ? Tr.L($"Serverfehler {status} ({msg})", $"Server error {status} ({msg})") : Tr.L($"Serverfehler {status}", $"Server error {status}"),
        CloudErrorKind.Transport => Tr.L("Server nicht erreichbar", "Server unreachable"),
        _ => Tr.L("Ungültige Serverantwort", "Invalid server response"),
    };
}
