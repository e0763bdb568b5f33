/*
 * Stand-in for the family relay that FamilyLink talks to, for tests and trials on this machine: an
 * ASP.NET Core minimal API keeping its state in memory. It keeps pairings with one parent key and
 * one child key each, the newest sealed rules and their revision, and the child's sealed messages
 * until the parent acknowledges them. It never sees what the sealed data holds. Start it with
 * `dotnet run --project stubs/relay -- --urls https://localhost:5443`; it serves HTTPS with the
 * machine's development certificate.
 */
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var pairings = new ConcurrentDictionary<string, Pairing>();

string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") && value.Length > 7 ? value[7..] : null;

// The pairing when the caller's key is the parent's (parent true) or the child's (parent false).
Pairing? Caller(string id, HttpRequest request, bool parent) =>
    pairings.TryGetValue(id, out var pairing) && Bearer(request) is { } key && key == (parent ? pairing.ParentKey : pairing.ChildKey) ? pairing : null;

app.MapPut("/pairings/{id}", (string id, HttpRequest request) =>
    Bearer(request) is { } key && pairings.GetOrAdd(id, _ => new Pairing(key)).ParentKey == key ? Results.NoContent() : Results.Conflict());

app.MapPut("/pairings/{id}/child", (string id, HttpRequest request) =>
{
    if (!pairings.TryGetValue(id, out var pairing) || Bearer(request) is not { } key) return Results.NotFound();
    lock (pairing)
    {
        pairing.ChildKey ??= key;
        return pairing.ChildKey == key ? Results.NoContent() : Results.Conflict();
    }
});

app.MapPut("/pairings/{id}/rules", (string id, HttpRequest request, SealedRules rules) =>
{
    if (Caller(id, request, true) is not { } pairing) return Results.StatusCode(403);
    lock (pairing)
    {
        if (rules.Revision <= (pairing.Rules?.Revision ?? 0)) return Results.Conflict();
        pairing.Rules = rules;
        return Results.NoContent();
    }
});

app.MapGet("/pairings/{id}/rules", (string id, HttpRequest request) =>
    Caller(id, request, false) is not { } pairing ? Results.StatusCode(403) : pairing.Rules is { } rules ? Results.Ok(rules) : Results.NoContent());

app.MapPost("/pairings/{id}/messages", (string id, HttpRequest request, Message message) =>
{
    if (Caller(id, request, false) is not { } pairing) return Results.StatusCode(403);
    lock (pairing) pairing.Messages.Add(message with { Sequence = ++pairing.LastSequence });
    return Results.NoContent();
});

app.MapGet("/pairings/{id}/messages", (string id, HttpRequest request) =>
{
    if (Caller(id, request, true) is not { } pairing) return Results.StatusCode(403);
    lock (pairing) return Results.Ok(pairing.Messages.ToArray());
});

// The parent acknowledges the messages up to a sequence number; the child, the revision it enforces.
app.MapPost("/pairings/{id}/acknowledge", (string id, HttpRequest request, Acknowledgement acknowledgement) =>
{
    if (Caller(id, request, true) is { } parent) lock (parent) parent.Messages.RemoveAll(message => message.Sequence <= acknowledgement.Value);
    else if (Caller(id, request, false) is { } child) lock (child) child.Enforced = acknowledgement.Value;
    else return Results.StatusCode(403);
    return Results.NoContent();
});

app.Run();

record SealedRules(long Revision, byte[] Data);
record Message(long Sequence, string Kind, byte[] Data);
record Acknowledgement(long Value);

class Pairing(string parentKey)
{
    public string ParentKey { get; } = parentKey;
    public string? ChildKey { get; set; }
    public SealedRules? Rules { get; set; }
    public List<Message> Messages { get; } = [];
    public long LastSequence { get; set; }
    public long Enforced { get; set; }
}
