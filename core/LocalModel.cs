/*
 * Asks a local Ollama server, at its default loopback address, to explain the assistant's facts in
 * plain words. IsValid accepts an Ollama model name: a name with an optional namespace/ before it
 * and an optional :tag after it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxleTro.Core;

public static class LocalModel
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:11434/"), Timeout = TimeSpan.FromMinutes(2) };
    private static readonly Regex Name = new(@"\A(?:[a-z0-9][a-z0-9._-]{0,63}/)?[a-z0-9][a-z0-9._-]{0,63}(?::[a-z0-9][a-z0-9._-]{0,127})?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsValid(string name) => Name.IsMatch(name);

    /// <summary>
    /// Returns the model's reply, or null when it is empty. Failures throw HttpRequestException,
    /// OperationCanceledException, JsonException or KeyNotFoundException.
    /// </summary>
    public static async Task<string?> Explain(string model, string facts)
    {
        using var response = await Http.PostAsJsonAsync("api/generate", new
        {
            model,
            prompt = "Explain these device rules simply, in a few short sentences, for a child and a parent:\n" + facts,
            stream = false
        });
        response.EnsureSuccessStatusCode();
        using var body = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        var reply = body.RootElement.GetProperty("response").GetString()?.Trim();
        return string.IsNullOrEmpty(reply) ? null : reply;
    }
}
