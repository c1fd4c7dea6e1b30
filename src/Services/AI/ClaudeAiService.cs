/*
 * Sends prompts to the Claude Messages API and returns its text, either streamed piece by piece
 * for chat or whole for the one-shot email tasks. Every public method ends in SendAsync, which
 * first charges one call against the licence quota and then posts the model, system prompt and
 * messages. The per-email tasks share AskAboutAsync, which frames the subject, sender and body as
 * a single user message, and CompleteAsync, which joins the text blocks of the reply. Streaming
 * chat reads server-sent events line by line and yields only the text deltas.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MeridianMail.Models;
using MeridianMail.Services.License;

namespace MeridianMail.Services.AI;

/// <summary>
/// The Claude Messages API over HttpClient: POST {ANTHROPIC_BASE_URL}/v1/messages with the key from
/// ANTHROPIC_API_KEY. Every call first takes one call from the licence's quota.
/// </summary>
public sealed class ClaudeAiService : IClaudeAiService
{
    /// <summary>
    /// The model id sent with every request.
    /// </summary>
    private const string Model = "claude-sonnet-4-5";
    /// <summary>
    /// One client is shared by every call, so connections are reused.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly ILicenseService _license;

    public ClaudeAiService(ILicenseService license) => _license = license;

    public async IAsyncEnumerable<string> ChatStreamAsync(IReadOnlyList<AiChatMessage> history, string? context,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The mailbox context follows the base instruction after a blank line; a null context
        // sends the instruction alone.
        var system = "You are Meridian Mail's assistant. Answer from the user's mailbox below; be concise."
            + (context is null ? "" : "\n\n" + context);
        // Any role other than "assistant" is sent as "user", so the API only ever sees those two
        // roles.
        var messages = history.Select(m => (m.Role == "assistant" ? "assistant" : "user", m.Content));
        using var response = await SendAsync(system, messages, stream: true, ct);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        // Reading stops when the stream ends or at message_stop. Lines without "data:", such as
        // event names and blank separators, are skipped.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (!line.StartsWith("data:"))
                continue;
            // Dropping the five "data:" characters leaves JSON; for example
            // {"type":"content_block_delta","delta":{"type":"text_delta","text":"Hi"}} yields
            // "Hi".
            var data = JsonNode.Parse(line[5..].Trim());
            var type = data?["type"]?.GetValue<string>();
            if (type == "message_stop")
                yield break;
            // An error event ends the enumeration with an exception that carries the API's
            // message.
            if (type == "error")
                throw new HttpRequestException(data?["error"]?["message"]?.GetValue<string>() ?? "Claude stream error");
            if (type == "content_block_delta" && data?["delta"]?["type"]?.GetValue<string>() == "text_delta")
                yield return data["delta"]!["text"]!.GetValue<string>();
        }
    }

    public Task<string> SummarizeAsync(EmailMessage email, CancellationToken ct = default)
        => AskAboutAsync("Summarize this email in 2-3 short sentences.", email, ct);

    public Task<string> GenerateSmartRepliesAsync(EmailMessage email, CancellationToken ct = default)
        => AskAboutAsync("Write three short reply suggestions for this email, one per line, without numbering.", email, ct);

    public Task<string> AnalyzeToneAsync(EmailMessage email, CancellationToken ct = default)
        => AskAboutAsync("Describe the tone and sentiment of this email in one or two sentences.", email, ct);

    public Task<string> ExtractActionItemsAsync(EmailMessage email, CancellationToken ct = default)
        => AskAboutAsync("List the action items and deadlines in this email as short bullet points, or say there are none.", email, ct);

    public Task<string> TranslateAsync(EmailMessage email, string language, CancellationToken ct = default)
        => AskAboutAsync($"Translate this email into {language}. Give only the translation.", email, ct);

    public Task<string> GenerateDraftAsync(string prompt, string? context, CancellationToken ct = default)
        => CompleteAsync("Write the body of an email as the user asks. Give only the body text."
            + (string.IsNullOrWhiteSpace(context) ? "" : "\n\nContext:\n" + context), prompt, ct);

    private Task<string> AskAboutAsync(string instruction, EmailMessage email, CancellationToken ct)
    {
        // The same text that the assistant's memory keeps: plain text, else the HTML as text, else the snippet.
        var body = Memory.EmailIngestionWorker.SelectBodyText(email);
        // The user message is "Subject: …", "From: Name <address>", a blank line, then the body.
        return CompleteAsync(instruction,
            $"Subject: {email.Subject}\nFrom: {email.FromName} <{email.FromAddress}>\n\n{body}", ct);
    }

    /// <summary>
    /// Non-streamed: the text blocks of the reply's content array are joined and other block types
    /// are dropped. A reply with no content gives "", and the result is trimmed.
    /// </summary>
    private async Task<string> CompleteAsync(string system, string userText, CancellationToken ct)
    {
        using var response = await SendAsync(system, [("user", userText)], stream: false, ct);
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        return string.Concat(json?["content"]?.AsArray()
            .Where(block => block?["type"]?.GetValue<string>() == "text")
            .Select(block => block!["text"]!.GetValue<string>()) ?? []).Trim();
    }

    /// <summary>Takes one call from the quota (refused: InvalidOperationException, nothing sent), then posts the request.</summary>
    private async Task<HttpResponseMessage> SendAsync(string system, IEnumerable<(string Role, string Text)> messages, bool stream, CancellationToken ct)
    {
        // The quota is taken before any network work, so a request that fails afterwards has still
        // used its call.
        var quota = _license.TryConsumeAiCall();
        if (!quota.Allowed)
            throw new InvalidOperationException(quota.Message);

        // Read on every call; an unset or blank variable falls back to the public API endpoint.
        var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = "https://api.anthropic.com";
        var payload = new JsonObject
        {
            ["model"] = Model,
            ["max_tokens"] = stream ? 2048 : 1024,
            ["system"] = system,
            ["stream"] = stream,
            ["messages"] = new JsonArray(messages.Select(m => (JsonNode)new JsonObject { ["role"] = m.Role, ["content"] = m.Text }).ToArray())
        };
        // The trailing slash is trimmed, so a base URL with or without one gives the same
        // endpoint.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/v1/messages")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // An unset key variable sends an empty key header.
        request.Headers.Add("x-api-key", Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "");
        request.Headers.Add("anthropic-version", "2023-06-01");

        // ResponseHeadersRead returns once the headers arrive, so a streamed body can be read
        // while it is produced; the caller owns the returned response and disposes it.
        var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // On an error status the body is read first, then the response is disposed, and the
        // exception carries the status code and that body.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            response.Dispose();
            throw new HttpRequestException($"Claude API error {(int)response.StatusCode}: {error}");
        }
        return response;
    }
}
