/*
 * Plain stand-in for a local Ollama server, for tests and trials on this machine: no model runs
 * here. It answers Ollama's non-streaming generate call on Ollama's default loopback port with a
 * reply made from the prompt it gets, its lines after the first read back as short sentences.
 * Start it with `dotnet run --project stubs/ollama`.
 */
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/generate", (Generate request) =>
{
    var lines = request.Prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1);
    return Results.Ok(new { model = request.Model, response = string.Join(" ", lines.Select(line => "In short: " + line)), done = true });
});

app.Run("http://localhost:11434");

record Generate(string Model, string Prompt, bool Stream);
