/*
 * Sends the system prompt, up to twenty earlier messages of the conversation and the new question,
 * with an optional PNG screenshot, to the chat completions route, using the stored licence key as
 * the bearer token. It reads the streamed server-sent events line by line. Each content delta is
 * appended to the answer and passed to onToken as it arrives, and ParseSteps then splits the
 * finished text.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Apricot.Core.Models;
using Apricot.Data.Repositories;

namespace Apricot.Core.Services;

/// <summary>
/// Streams an answer from the OpenAI-compatible chat completions route at ServerUrl.
/// </summary>
public class LLMService
{
    private const string SystemPrompt = """
        You are Apricot, a friendly tech-support helper for people who are not experts.
        Answer plainly and briefly, without jargon. Then add a line "STEPS:" followed by
        numbered steps, one per line ("1. ...", "2. ..."), that the user can follow.
        """;

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    // The same numbered-line form that MainWindow's PopulateRichTextBox draws.
    private static readonly Regex _stepLine = new(@"^▸?\s*\d+\.\s*(.*)$");
    private readonly ConversationRepository _conversationRepo = new();

    public async Task<LLMResponse> GetResponseAsync(string userMessage, string conversationId,
        byte[]? screenshot = null, Action<string>? onToken = null)
    {
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = SystemPrompt } };

        // MainWindow stores the question before it calls, so it is taken off the history here and
        // sent once, below, with the screenshot.
        var history = _conversationRepo.GetConversationHistory(conversationId, 21);
        // Drops the last row only if it is a user message with exactly this text. Reading 21 rows
        // means 20 remain after the drop; for example, 21 stored rows ending in the question leave
        // the 20 rows before it.
        if (history.Count > 0 && history[^1].Role == "user" && history[^1].Content == userMessage)
            history.RemoveAt(history.Count - 1);
        // When no duplicate was removed, TakeLast(20) trims the oldest of the 21 rows, so at most
        // 20 history messages are sent.
        foreach (var message in history.TakeLast(20))
            messages.Add(new JsonObject { ["role"] = message.Role, ["content"] = message.Content });

        JsonNode content = userMessage;
        // With a screenshot, content becomes an array holding a text part and an image_url part,
        // which carries the PNG as a base64 data URL; without one, content stays the plain
        // question string.
        if (screenshot != null)
        {
            content = new JsonArray
            {
                new JsonObject { ["type"] = "text", ["text"] = userMessage },
                new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(screenshot) }
                }
            };
        }
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = content });

        var body = new JsonObject { ["model"] = ConfigService.GetModel(), ["stream"] = true, ["messages"] = messages };
        using var request = new HttpRequestMessage(HttpMethod.Post, ConfigService.GetServerUrl() + "/v1/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Reading the stored licence opens the database, so Initialize must have run first; with
        // no row or an empty key, the request goes out without Authorization.
        var licenseKey = LicenseService.GetStoredLicense()?.LicenseKey;
        if (!string.IsNullOrEmpty(licenseKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The message holds the status code, reason and error body, for example "404 Not
            // Found: ...", and StatusCode is also set on the exception.
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {error}", null, response.StatusCode);
        }

        var answer = new StringBuilder();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
        // ReadLineAsync returns null at the end of the stream, which ends the loop even if no
        // [DONE] line arrives.
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:"))
                continue;
            var data = line["data:".Length..].Trim();
            if (data == "[DONE]")
                break;
            // Chunks without choices[0].delta.content give null and are skipped; data that is not
            // JSON makes Parse throw.
            var token = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token))
                continue;
            answer.Append(token);
            onToken?.Invoke(token);
        }

        var text = answer.ToString();
        return new LLMResponse { Message = text, Steps = ParseSteps(text) };
    }

    /// <summary>
    /// The numbered lines after a "STEPS:" or "━━ STEPS: ━━" heading line, with an optional ▸ and
    /// the number removed; an answer with no such section gives an empty list.
    /// </summary>
    public static List<string> ParseSteps(string message)
    {
        var steps = new List<string>();
        var inSteps = false;
        foreach (var line in message.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed is "STEPS:" or "━━ STEPS: ━━")
            {
                inSteps = true;
                continue;
            }
            // The line is trimmed first, so leading spaces and a trailing CR do not stop the
            // match; for example, "▸ 2. Check" gives group 1 "Check".
            var match = _stepLine.Match(trimmed);
            if (inSteps && match.Success)
                steps.Add(match.Groups[1].Value.Trim());
        }
        return steps;
    }
}
