/*
 * Handles the direct-checkout licence path: it validates an HF licence key, posts it with a device
 * identifier to the licensing API, and keeps the returned token only if Active accepts it.
 * Activate and Refresh share RequestToken, which differs only in whether rejection or network loss
 * throws or yields a token-less licence. Every call goes through Request with a timeout and a
 * non-redirecting client, and JSON bodies are read through ReadBody's size cap. Checkout and the
 * billing portal open in the default browser, and the portal URL is checked before launch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxleTro.Core;
namespace IxleTro.App;

// Native Windows checkout/portal; verified portable licence tokens only.
static class PaddlePro
{
    /// <summary>
    /// Redirects are not followed, so any 3xx reply fails EnsureSuccessStatusCode and every request
    /// stays on the configured API host.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Accepts "HF" followed by four dash-separated groups of five characters drawn from the digits
    /// and uppercase letters other than I, L, O and U; \A and \z anchor the whole string.
    /// </summary>
    private static readonly Regex KeyPattern = new(@"\AHF(?:-[0-9A-HJKMNP-TV-Z]{5}){4}\z", RegexOptions.NonBacktracking);
    /// <summary>
    /// Empty when the assembly carries no such metadata, which makes Configured false and gives
    /// Active an empty key.
    /// </summary>
    private static readonly string PublicKey = Metadata("IxleTroLicencePublicKey");
    private const string Api = "https://licensing.example/api/ixletro/licence/";
    private const string Checkout = "https://licensing.example/ixletro/pricing/#family-windows";

    public static bool Configured => !string.IsNullOrWhiteSpace(PublicKey);
    /// <summary>
    /// True only when the metadata value is "true" in any letter case; a missing or other value
    /// gives false.
    /// </summary>
    public static bool Required => string.Equals(Metadata("IxleTroRequirePaddle"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null licence is never active; otherwise the decision rests on PaddleEntitlement.IsActive
    /// against the current UTC time.
    /// </summary>
    public static bool Active(PaddleLicence licence) => licence is not null
        && PaddleEntitlement.IsActive(licence.Token, licence.Device, PublicKey, DateTimeOffset.UtcNow);

    public static void OpenCheckout() => Open(new Uri(Checkout));

    public static async Task<PaddleLicence> Activate(string key, string device)
    {
        // Normalising first lets " hf-abcde-..." match the uppercase-only pattern.
        key = key.Trim().ToUpperInvariant();
        if (!KeyPattern.IsMatch(key)) throw new ArgumentException("Enter the HF licence key from IxleTro checkout.");
        // The licence starts with no token, and activation failures always surface as exceptions.
        return await RequestToken("activate", new PaddleLicence(device, key, null), keepOnNetworkFailure: false);
    }

    public static Task<PaddleLicence> Refresh(PaddleLicence licence) =>
        RequestToken("refresh", licence, keepOnNetworkFailure: true);

    /// <summary>
    /// A refresh that is rejected or cannot reach the service returns the licence with a null
    /// token, which Active treats as inactive; an activation in the same cases throws instead.
    /// </summary>
    private static async Task<PaddleLicence> RequestToken(
        string route,
        PaddleLicence licence,
        bool keepOnNetworkFailure)
    {
        try
        {
            using var response = await Request(route, new {
                key = licence.Key,
                device = licence.Device,
                platform = "windows"
            });
            // 402, 404 and 409 mean the service refused this key or device, so they are handled
            // before EnsureSuccessStatusCode turns them into a generic HTTP error.
            if (response.StatusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
            {
                if (keepOnNetworkFailure) return licence with { Token = null };
                throw new InvalidOperationException(
                    "This licence is inactive, invalid, or has reached its device limit.");
            }
            response.EnsureSuccessStatusCode();
            using var body = await ReadBody(response);
            var refreshed = licence with { Token = body.RootElement.GetProperty("token").GetString() };
            // The token is checked before it is returned, so callers never receive one that fails
            // Active.
            if (!Active(refreshed)) throw new InvalidOperationException("The licence service returned an invalid signature.");
            return refreshed;
        }
        catch (Exception exception) when (keepOnNetworkFailure && exception is HttpRequestException or TaskCanceledException)
        {
            return licence with { Token = null };
        }
    }

    public static async Task Deactivate(PaddleLicence licence)
    {
        using var response = await Request("deactivate", new { key = licence.Key, device = licence.Device });
        response.EnsureSuccessStatusCode();
    }

    public static async Task OpenPortal(PaddleLicence licence)
    {
        using var response = await Request("portal", new { key = licence.Key });
        response.EnsureSuccessStatusCode();
        using var body = await ReadBody(response);
        var portal = body.RootElement.GetProperty("url").GetString();
        if (!Uri.TryCreate(portal, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0
            || !uri.Host.EndsWith(".paddle.com", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The secure Paddle subscription portal is unavailable.");
        Open(uri);
    }

    private static async Task<HttpResponseMessage> Request(string route, object body)
    {
        // The 12 seconds cover sending and receiving headers only, because of ResponseHeadersRead;
        // reading the body has its own timeout in ReadBody.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        using var request = new HttpRequestMessage(HttpMethod.Post, Api + route)
        {
            Content = JsonContent.Create(body)
        };
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
    }

    private static async Task<JsonDocument> ReadBody(HttpResponseMessage response)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        // One byte over the 8192 allowed: a body of 8192 bytes or fewer leaves count below the
        // buffer length, while a full buffer means the body is at least 8193 bytes and is
        // rejected.
        var bytes = new byte[8193];
        // With throwOnEndOfStream false, this stops at end of stream and returns how many bytes
        // arrived.
        var count = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, timeout.Token);
        if (count == bytes.Length) throw new InvalidOperationException("The licence service response was too large.");
        return JsonDocument.Parse(bytes.AsMemory(0, count));
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler.
    /// </summary>
    private static void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    private static string Metadata(string key) => typeof(PaddlePro).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == key)?.Value ?? "";
}
