using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Lanbelix.Core.Sync;

/// <summary>
/// Minimal client for the Anthropic Messages API — just enough to ask for
/// summaries and the "What's new" lead. No SDK; a single non-streaming
/// request. Failures that are worth showing reach the caller as
/// <see cref="AnthropicException"/>s carrying a user-facing message.
/// </summary>
public static class AnthropicClient
{
    public const string Model = "claude-opus-5";

    /// <summary>
    /// One shared client for all calls. The five-minute timeout covers waiting for a whole
    /// non-streaming reply, and hitting it surfaces as a TaskCanceledException in the catch below.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>LANBELIX_ANTHROPIC_URL points the client at another endpoint, such as a stand-in on this machine.</summary>
    static string Endpoint => Environment.GetEnvironmentVariable("LANBELIX_ANTHROPIC_URL") is { Length: > 0 } url
        ? url : "https://api.anthropic.com/v1/messages";
    const string Version = "2023-06-01";
    const int DefaultMaxTokens = 16000;

    /// <summary>
    /// One user message, answered once; returns the concatenated text of the
    /// reply. Non-streaming is the right fit: a summary is short, the caller
    /// always awaits the whole thing, and nothing watches it arrive.
    /// </summary>
    public static async Task<string> Complete(
        string apiKey, string system, string user, int maxTokens = DefaultMaxTokens,
        CancellationToken ct = default)
    {
        if (apiKey.Length == 0)
            throw new AnthropicException(Tr.L(
                "Kein Anthropic-API-Schlüssel hinterlegt. Einstellungen → KI.",
                "No Anthropic API key set. Settings → AI."));

        var body = new JsonObject
        {
            ["model"] = Model,
            ["max_tokens"] = maxTokens,
            ["system"] = system,
            ["messages"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["content"] = user,
            }),
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response;
        string raw;
        try
        {
            request.Headers.Add("x-api-key", apiKey);
            request.Headers.Add("anthropic-version", Version);
            response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that an error reply's text is still
            // there for ErrorMessage.
            raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A timeout and caller cancellation both arrive here as TaskCanceledException, so both
            // are reported as a failed connection.
            throw new AnthropicException(Tr.L(
                "Verbindung fehlgeschlagen: " + e.Message,
                "Connection failed: " + e.Message));
        }
        // The response is disposed once the status is checked. Parsing after this only uses raw,
        // which was already read.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var msg = ErrorMessage(raw);
                throw new AnthropicException(Tr.L(
                    $"Anthropic-Fehler ({(int)response.StatusCode}): {msg}",
                    $"Anthropic error ({(int)response.StatusCode}): {msg}"));
            }
        }

        JsonObject? root;
        // Valid JSON that is not an object, such as an array or a literal, also ends up as null
        // and gets the same message.
        try { root = JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { root = null; }
        if (root == null)
            throw new AnthropicException(Tr.L(
                "Unerwartete Antwort vom Server.",
                "Unexpected response from the server."));

        // A refusal is checked before collecting text, so a declined request never gets reported
        // as an empty answer.
        if (root["stop_reason"]?.ToString() == "refusal")
        {
            // A refusal explains itself in stop_details; say so rather than
            // reporting "no text" for a request that was actively declined.
            var why = root["stop_details"]?["explanation"]?.ToString() ?? "";
            throw new AnthropicException(why.Length > 0
                ? Tr.L("Die Anfrage wurde abgelehnt: " + why, "The request was declined: " + why)
                : Tr.L("Die Anfrage wurde abgelehnt.", "The request was declined."));
        }

        var sb = new StringBuilder();
        // Only blocks of type "text" are joined, in order, and other block types are skipped. A
        // missing content array leaves the builder empty.
        if (root["content"] is JsonArray blocks)
            foreach (var block in blocks)
                if (block?["type"]?.ToString() == "text")
                    sb.Append(block["text"]?.ToString() ?? "");
        // A reply of only whitespace trims to empty and is treated as no text.
        var text = sb.ToString().Trim();
        if (text.Length == 0)
            throw new AnthropicException(Tr.L(
                "Die KI hat keinen Text zurückgegeben.",
                "The AI returned no text."));
        return text;
    }

    /// <summary>
    /// The API's own error message when the body has one, otherwise a trimmed
    /// slice of the raw body — an HTML error page from a proxy is still more
    /// worth showing than an empty string.
    /// </summary>
    static string ErrorMessage(string raw)
    {
        try
        {
            var msg = JsonNode.Parse(raw)?["error"]?["message"]?.ToString();
            if (!string.IsNullOrEmpty(msg)) return msg;
        }
        catch (System.Text.Json.JsonException) { }
        // The raw body is capped at 400 characters. A 1,000-character proxy page shows its first
        // 400.
        return raw.Length <= 400 ? raw : raw[..400];
    }
}
