// Part of the Anthropic stand-in (see Program.cs).
using System.Text.Json.Nodes;

namespace AnthropicStub;

public static class Server
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        app.MapPost("/v1/messages", (HttpRequest req, JsonObject body) =>
        {
            if (req.Headers["x-api-key"].ToString().Length == 0)
                return Results.Json(new JsonObject
                {
                    ["type"] = "error",
                    ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "x-api-key header is required" },
                }, statusCode: 401);
            string text = (body["messages"] as JsonArray)?.LastOrDefault()?["content"]?.ToString() ?? "";
            // The id is always msg_stub and usage is missing; the real API returns unique ids and
            // token usage.
            return Results.Json(new JsonObject
            {
                ["id"] = "msg_stub",
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = body["model"]?.ToString(),
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text.ToUpperInvariant() }),
                ["stop_reason"] = "end_turn",
            });
        });
        return app;
    }
}
