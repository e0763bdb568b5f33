/*
 * One pairing between a parent device and a child device through a relay. The parent creates the
 * pairing with a random Id and a random secret that reaches the child only inside the invitation;
 * everything sent through the relay is sealed with AES-GCM under that secret, so the relay stores
 * what it cannot read. Each device proves itself to the relay with a random key of its own, and the
 * relay takes one child per pairing. The parent publishes rules under rising revisions; the child
 * sends short status messages that the parent reads as ChildReport.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace IxleTro.Core;

/// <summary>
/// Revision is the newest rules revision this device published (parent) or enforces (child);
/// Received is the newest child message the parent has read.
/// </summary>
public sealed record FamilyLink(Uri Relay, string Id, string Secret, string Key, bool IsParent, long Revision = 0, long Received = 0, string ChildReport = "")
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

    private sealed record SealedRules(long Revision, byte[] Data);
    private sealed record Message(long Sequence, string Kind, byte[] Data);

    /// <summary>The parent side; the relay must be an absolute https address.</summary>
    public static FamilyLink Create(string relay) => new(Address(relay), RandomHex(16), RandomHex(32), RandomHex(32), true);

    /// <summary>The relay address, Id and secret in one copyable code.</summary>
    public string Invite() => $"{Relay}#{Id}.{Secret}";

    /// <summary>The child side from the parent's invitation; a damaged code throws FormatException or ArgumentException.</summary>
    public static FamilyLink Join(string invitation)
    {
        invitation = invitation.Trim();
        var at = invitation.LastIndexOf('#');
        var parts = invitation[(at + 1)..].Split('.');
        if (at < 0 || parts.Length != 2 || Convert.FromHexString(parts[0]).Length != 16 || Convert.FromHexString(parts[1]).Length != 32)
            throw new FormatException("The invitation is damaged.");
        return new(Address(invitation[..at]), parts[0], parts[1], RandomHex(32), false);
    }

    /// <summary>The parent registers the pairing; the child joins it, and a second child is refused.</summary>
    public async Task Register() => (await Send(HttpMethod.Put, IsParent ? "" : "/child")).Dispose();

    /// <summary>The relay refuses a revision that is not above its newest.</summary>
    public async Task Publish(FamilyRules rules, long revision) =>
        (await Send(HttpMethod.Put, "/rules", new SealedRules(revision, Seal(JsonSerializer.SerializeToUtf8Bytes(rules), $"rules/{revision}")))).Dispose();

    /// <summary>
    /// On the child, the newest rules when their revision is above Revision, keeping the apps of
    /// current, since app paths belong to each PC; on the parent, the newest message of each kind
    /// as one line of ChildReport, and no rules.
    /// </summary>
    public async Task<(FamilyLink Link, FamilyRules? Rules)> Receive(FamilyRules current)
    {
        if (!IsParent)
        {
            using var response = await Send(HttpMethod.Get, "/rules");
            if (response.StatusCode == HttpStatusCode.NoContent) return (this, null);
            var published = await response.Content.ReadFromJsonAsync<SealedRules>() ?? throw new JsonException("No rules were sent.");
            if (published.Revision <= Revision) return (this, null);
            var rules = FamilyRules.Checked(JsonSerializer.Deserialize<FamilyRules>(Open(published.Data, $"rules/{published.Revision}")));
            return (this with { Revision = published.Revision }, rules with { Applications = current.Applications });
        }
        using var reply = await Send(HttpMethod.Get, "/messages");
        var messages = await reply.Content.ReadFromJsonAsync<Message[]>() ?? [];
        var report = messages.GroupBy(message => message.Kind).Select(kind => kind.MaxBy(message => message.Sequence)!)
            .OrderBy(message => message.Sequence).Select(message => Encoding.UTF8.GetString(Open(message.Data, message.Kind)));
        return (this with { ChildReport = string.Join("\n", report), Received = messages.Select(message => message.Sequence).DefaultIfEmpty(Received).Max() }, null);
    }

    /// <summary>The parent lets the relay drop the messages it received; the child reports the revision it enforces.</summary>
    public async Task Acknowledge() => (await Send(HttpMethod.Post, "/acknowledge", new { Value = IsParent ? Received : Revision })).Dispose();

    /// <summary>A sealed message of a kind ("device", "usage", "safety") from the child for the parent.</summary>
    public async Task SendStatus(string text, string kind) =>
        (await Send(HttpMethod.Post, "/messages", new Message(0, kind, Seal(Encoding.UTF8.GetBytes(text), kind)))).Dispose();

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(Relay, $"pairings/{Id}{path}")) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", Key);
        var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }

    // The pairing and the subject are authenticated with the data, so the relay can't move a
    // message to another pairing, kind or revision.
    private byte[] Seal(byte[] plaintext, string subject) => RuleBackup.Encrypt(Convert.FromHexString(Secret), plaintext, Encoding.UTF8.GetBytes($"{Id}/{subject}"));

    private byte[] Open(byte[] data, string subject) => RuleBackup.Decrypt(Convert.FromHexString(Secret), data, Encoding.UTF8.GetBytes($"{Id}/{subject}"));

    private static Uri Address(string relay)
    {
        var uri = new Uri(relay.Trim(), UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Enter the relay’s https address.");
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    private static string RandomHex(int bytes) => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));
}
