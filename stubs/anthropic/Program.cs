// Plain stand-in for the Anthropic Messages API (it cannot think). POST /v1/messages refuses a
// request without an x-api-key header with the API's error body; otherwise it answers a message
// whose text is the last user message in upper case.
//   dotnet run --project stubs/anthropic -- --urls http://127.0.0.1:5090
//   LANBELIX_ANTHROPIC_URL=http://127.0.0.1:5090/v1/messages points the program at it.
AnthropicStub.Server.Build(args).Run();
